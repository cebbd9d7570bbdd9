namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCriacaoLinhaMovimentoBico
    {
        Abertura_DataObjeto = 0,
        AbrirTurno = 1,
        EncerramentoTurno = 2,
        ENCERRANTE = 3,
        FLUXO_CAIXA = 4,
        RebicarInicial = 5,
        REPLICACA = 6,
        Replicacao = 7
    }
}
