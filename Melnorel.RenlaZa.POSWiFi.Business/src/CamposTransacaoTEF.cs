/*
 * Names numeric TEF transaction field codes; members without a value follow the previous one, so
 * CodigoAutorizacao is 54 and NumeroParcelas 60.
 */
namespace Melnorel.RenlaZa.POSWiFi.Business
{
    internal enum CamposTransacaoTEF
    {
        Mensagem = 50,
        NSUHost = 53,
        CodigoAutorizacao,
        DataHoraTransacao,
        ValorFinalOperacao = 56,
        TipoCartao = 58,
        TipoFinanciamento,
        NumeroParcelas,
        NomeCartao = 62,
        RedeAdquirente = 66,
        ValorTroco = 68,
        CodigoErro = 100
    }
}
