/*
 * Operation of a card (Cartao.TipoOperacao): credit, debit or other. The versions of the till name
 * them differently (CartaoCredito/CreditoVista/Parcelado for credit, OutrosCastoes for other, Nulo
 * for unknown; a back-office card without a type comes as Ambos or Nenhum), so each has one number.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCartao
    {
        Nenhum = 0,
        Ambos = Nenhum,
        CartaoCredito = Credito,
        CartaoDebito = Debito,
        Credito = 4,
        CreditoVista = Credito,
        Debito = 6,
        Desconhecido = 7,
        Nulo = Desconhecido,
        OUTROS = 9,
        OutrosCastoes = OUTROS,
        Parcelado = Credito
    }
}
