/*
 * Ways a nozzle movement line is created; AbrirTurno, FLUXO_CAIXA and RebicarInicial share 0,
 * ENCERRANTE shares 2, and REPLICACA shares 7.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCriacaoLinhaMovimentoBico
    {
        Abertura_DataObjeto = 0,
        AbrirTurno = Abertura_DataObjeto,
        EncerramentoTurno = 2,
        ENCERRANTE = EncerramentoTurno,
        FLUXO_CAIXA = Abertura_DataObjeto,
        RebicarInicial = Abertura_DataObjeto,
        REPLICACA = Replicacao,
        Replicacao = 7
    }
}
