/*
 * Accepted ways to receive from a client; 0, SomenteCartao, is the default.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum FormasPagamentoReceberDoCliente
    {
        SomenteCartao = 0,
        SomenteCheque = 1,
        SomenteDinheiro = 2,
        Todos = 3
    }
}
