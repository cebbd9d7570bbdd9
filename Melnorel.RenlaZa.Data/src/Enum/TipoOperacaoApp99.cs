/*
 * Operations of the 99 app integration (App99.ExecutarOperacao, stored in STATUS_APP_99 and
 * FALHA_OPERACAO_APP_99). The screens ask for them under other names: the price push
 * (AtualizarPrecos, PriceUpdate) is AjustePrecosEmLote, the check that comes before it (StationLookup,
 * RecuperarEnviarPrecos) StatusApi, applying a coupon EnvioDesconto, the check that the 99 answers which
 * follows it (EnviarPedido) StatusApi, removing the coupon and cancelling a sale EnvioCancelamento,
 * finishing a sale EnvioPagamento and the start-up pendencies ReEnvioOperacao.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoOperacaoApp99
    {
        AjustePrecosEmLote = 0,
        AplicarDescontoCupom = EnvioDesconto,
        AtualizarPrecos = AjustePrecosEmLote,
        Cancelar = EnvioCancelamento,
        ConsultarSaldoApp99Pay = 4,
        ConsultarTransacoesApp99Pay = 5,
        EnviarPedido = StatusApi,
        EnvioCancelamento = 7,
        EnvioDesconto = 8,
        EnvioPagamento = 9,
        FinalizarVenda = EnvioPagamento,
        PriceUpdate = AjustePrecosEmLote,
        RecuperarEnviarPrecos = StatusApi,
        ReEnvioOperacao = 13,
        RemoverDescontoCupom = EnvioCancelamento,
        StationLookup = StatusApi,
        StatusApi = 16,
        TratarPendencias = ReEnvioOperacao
    }
}
