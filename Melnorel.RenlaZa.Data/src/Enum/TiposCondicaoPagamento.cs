/*
 * Payment condition kinds: Cheque is 0, the default, and FormaPagamento is 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCondicaoPagamento
    {
        Cheque = 0,
        FormaPagamento = 1
    }
}
