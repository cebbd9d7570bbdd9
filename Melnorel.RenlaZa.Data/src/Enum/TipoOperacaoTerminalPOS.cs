/*
 * Compared with Cartao.TipoOperacaoNumerico, the number of TiposCartao.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoOperacaoTerminalPOS
    {
        Credito = (int)TiposCartao.Credito,
        Debito = (int)TiposCartao.Debito
    }
}
