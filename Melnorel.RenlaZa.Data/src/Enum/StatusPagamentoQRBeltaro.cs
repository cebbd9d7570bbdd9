/*
 * Payment status ids of the QR Beltaro API (PaymentStatus.Id). The code reads 6 as a payment still in
 * execution and 7 as a transacted payment (it carries the end-to-end id), so Transacionado is 7.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum StatusPagamentoQRBeltaro
    {
        Cancelado_Ou_Estornado = 0,
        Nao_Iniciado = 1,
        Transacionado = 7
    }
}
