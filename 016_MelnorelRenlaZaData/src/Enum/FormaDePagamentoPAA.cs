/*
 * PAA payment kinds with fixed, non-contiguous codes: 2, 3, 6, 7 and 8.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum FormaDePagamentoPAA
    {
        Credito = 2,
        Debito = 3,
        Voucher = 6,
        QRBeltaro = 7,
        CreditoLoja = 8,
        FROTISTA = 9,
        PeixeVivo = 10,
        CartaoCreditoLoja = 11,
        CartaoCreditoVista = 12,
        CreditCard = 13,
        DebitCard = 14,
        QRBeltaroWallet = 15
    }
}
