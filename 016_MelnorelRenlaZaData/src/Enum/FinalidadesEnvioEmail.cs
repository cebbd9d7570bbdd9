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
        AvisoGerencialMedicaoFisica
    }
}
