/*
 * Reasons for sending e-mail. They start at 1, so 0 matches none, and the managerial alerts and
 * customer notices are numbered in declaration order up to 9.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum FinalidadesEnvioEmail
    {
        AvisoGerencialAfericao = 1,
        AvisoGerencialSangria,
        AvisoGerencialCancelamentoVenda,
        AvisoGerencialFechamentoCaixa,
        EnvioComprovanteVendaParaCliente,
        EnvioAvisoCancelamentoVendaParaCliente,
        AvisoGerencialVendaPrazo,
        AvisoGerencialCancelamentoVendaPrazo,
        AvisoGerencialMedicaoFisica,
        AVISO_VENDA_PRAZO_CARTA_FRETE = 10,
        AvisoMedicaoFisicaTanque = 11,
        CancelamentoVenda = 12,
        ComprovanteCancelamentoVenda = 13,
        ComprovanteDevolucaoParaGerencial = 14,
        ComprovanteVenda = 15,
        EmailNotificacaoVendaAPrazo = 16,
        NFCeAutorizada = 17,
        RelatorioFechamentoCaixa = 18,
        RelatorioGerencial = 19,
        Sangria = 20,
        VendaAPrazo = 21,
        VendaComCfSAT_CF_NFCe = 22,
        VendaPrazo = 23
    }
}
