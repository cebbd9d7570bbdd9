/*
 * Numbers parameter ids 1 to 8, one per member, and the default 0 names no parameter.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ParametrosSmartPOS
    {
        Abastecimentos = 1,
        FormasPagtoDinheiro = 2,
        FormasPagtoPrazo = 3,
        FormasPagtoQRBeltaro = 4,
        FormasPagtoVoucher = 5,
        Produtos = 6,
        SenhaSmartPOS = 7,
        SmartPosSolicitaAtendente = 8
    }
}
