/*
 * Till report output. NaoApresentarImpressao is Nenhuma (0); ApresentarNaImpressora and Impressao
 * are Impressora (7); ApresentarNaTela and Visualizar are ApresentarTela (4);
 * ApresentarNaTelaEImprimir is 5.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposSaidaRelatorioCaixa
    {
        Nenhuma = 0,
        ApresentarNaImpressora = Impressora,
        ApresentarNaTela = ApresentarTela,
        ApresentarNaTelaEImprimir = ApresentarTelaImprimir,
        ApresentarTela = 4,
        ApresentarTelaImprimir = 5,
        Impressao = Impressora,
        Impressora = 7,
        NaoApresentarImpressao = Nenhuma,
        Visualizar = ApresentarTela
    }
}
