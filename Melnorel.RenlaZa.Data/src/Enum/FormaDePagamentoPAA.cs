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
        /// <summary>
        /// FROTISTA and PeixeVivo continue at 9 and 10. The aliases below add no codes, so
        /// CreditCard converts to 2.
        /// </summary>
        FROTISTA = 9,
        PeixeVivo = 10,
        CartaoCreditoLoja = CreditoLoja,
        CartaoCreditoVista = Credito,
        CreditCard = Credito,
        DebitCard = Debito,
        QRBeltaroWallet = QRBeltaro
    }
}
