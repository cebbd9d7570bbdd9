/*
 * Numbers parameter ids 1 to 5: four payment authorisations and PadraoSistema, and 0 is unnamed.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ParametrosLogicosPAA
    {
        AutorizarPagamentoCartaoCredito = 1,
        AutorizarPagamentoCartaoDebito = 2,
        AutorizarPagamentoCartaoLojaParcelado = 3,
        AutorizarPagamentoQRBeltaro = 4,
        PadraoSistema = 5
    }
}
