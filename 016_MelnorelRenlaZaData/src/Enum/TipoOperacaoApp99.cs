namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoOperacaoApp99
    {
        AjustePrecosEmLote = 0,
        AplicarDescontoCupom = 1,
        AtualizarPrecos = 2,
        Cancelar = 3,
        ConsultarSaldoApp99Pay = 4,
        ConsultarTransacoesApp99Pay = 5,
        EnviarPedido = 6,
        EnvioCancelamento = 7,
        EnvioDesconto = 8,
        EnvioPagamento = 9,
        FinalizarVenda = 10,
        PriceUpdate = 11,
        RecuperarEnviarPrecos = 12,
        ReEnvioOperacao = 13,
        RemoverDescontoCupom = 14,
        StationLookup = 15,
        StatusApi = 16,
        TratarPendencias = 17
    }
}
