/*
 * Payment forms counted at cash closing, numbered from 0 to 6. Dinheiro is 0 here but 1 in
 * ClassesFormaPagamento, so the two enums do not share values.
 */
using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Formas de Pagamento Passíveis de Fechamento pelo usuário durante o Fechamento de Caixa
    /// </summary>
    public enum FormasPagamentoFechamentoCaixa
    {
        Dinheiro = 0,
        ChequeAVista = 1,
        ChequePreDatado = 2,
        NotaPrazo = 3,
        CartaoCreditoDebito = 4,
        CartaFrete = 5,
        Despesa = 6,
    }
}
