/*
 * Pagamento equals FormaPagamento (1), and the default 0 has no name.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposOperacaoPermissaoUsuario
    {
        FormaPagamento = 1,
        Pagamento = FormaPagamento
    }
}
