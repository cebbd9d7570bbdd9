/*
 * Payment groups totalled at cash closing, numbered from 0 (cash) to 6 (expense).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum FormasPagamentoFechamentoCaixa
    {
        Dinheiro = 0,
        ChequeAVista = 1,
        ChequePreDatado = 2,
        NotaPrazo = 3,
        CartaoCreditoDebito = 4,
        CartaFrete = 5,
        Despesa = 6,
        CARTAO = CartaoCreditoDebito,
        CartaoCredito = CartaoCreditoDebito,
        CartaoDebito = 9,
        Cheques = 10,
        Contabil = Despesa,
        Outros = 12
    }
}
