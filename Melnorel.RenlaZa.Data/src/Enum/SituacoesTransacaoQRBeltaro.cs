/*
 * Two transaction situations: Aberta is 0, the default, and Pendente is 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesTransacaoQRBeltaro
    {
        Aberta = 0,
        Pendente = 1
    }
}
