/*
 * Three refund kinds for QR Beltaro payments, numbered 0 to 2.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoEstornoPagamentoQrBeltaro
    {
        Refund = 0,
        RefundSaleBeforeFinan = 1,
        RefundStatusCode = 2
    }
}
