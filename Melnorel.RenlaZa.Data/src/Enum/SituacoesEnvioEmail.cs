/*
 * Uses five distinct values, 0, 1, 4, 7 and 9, and the other names alias these; for example
 * FinalizadoComSucesso equals Processado (9), and ToString may print either.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesEnvioEmail
    {
        AguardandoConfirmacaoAutorizacaoDocumentoFiscal = 0,
        Cancelado = 1,
        CancelamentoNotaFiscal = Cancelado,
        EnvioPendente = ParaProcessar,
        ErroProcessamento = 4,
        FinalizadoComErro = ErroProcessamento,
        FinalizadoComSucesso = Processado,
        ParaProcessar = 7,
        PendenciaAutorizacao = AguardandoConfirmacaoAutorizacaoDocumentoFiscal,
        Processado = 9,
        Sucesso = ParaProcessar
    }
}
