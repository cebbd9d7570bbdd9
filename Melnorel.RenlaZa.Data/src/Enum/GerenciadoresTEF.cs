/*
 * Ids of GerenciadorTEF rows (DetalhePagamentoCartao.GerenciadorId). The QR Beltaro manager is
 * the one the payment and cancellation paths recognise by GerenciadorId 19.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum GerenciadoresTEF
    {
        CliSiTefTickCar = 1,
        CliSiTefValeCard = 2,
        QRBeltaro = 19
    }
}
