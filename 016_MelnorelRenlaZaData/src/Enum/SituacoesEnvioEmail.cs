namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesEnvioEmail
    {
        AguardandoConfirmacaoAutorizacaoDocumentoFiscal = 0,
        Cancelado = 1,
        CancelamentoNotaFiscal = 2,
        EnvioPendente = 3,
        ErroProcessamento = 4,
        FinalizadoComErro = 5,
        FinalizadoComSucesso = 6,
        ParaProcessar = 7,
        PendenciaAutorizacao = 8,
        Processado = 9,
        Sucesso = 10
    }
}
