namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposSaidaRelatorioCaixa
    {
        Nenhuma = 0,
        ApresentarNaImpressora = 1,
        ApresentarNaTela = 2,
        ApresentarNaTelaEImprimir = 3,
        ApresentarTela = 4,
        ApresentarTelaImprimir = 5,
        Impressao = 6,
        Impressora = 7,
        NaoApresentarImpressao = 8,
        Visualizar = 9
    }
}
