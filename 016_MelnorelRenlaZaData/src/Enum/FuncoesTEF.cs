/*
 * TEF operations the terminal can start: opening the transaction or administrative menus, direct
 * cancellation, banking correspondent and PAA payments. Values are implicit, from 0 to 6.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum FuncoesTEF
    {
        /// <summary>
        /// Abrir Menu de Transações Financeiras MTF
        /// </summary>
        AbrirMenuTransacoesFinanceiras,
        /// <summary>
        /// Abrir Menu de Operações Administrativas (MOA)
        /// </summary>
        AbrirMenuOperacoesAdministrativas,
        /// <summary>
        /// Cencelamento da transação em aberto
        /// </summary>
        CancelamentoTransacaoDireto,
        /// <summary>
        /// Operações de Saque, Depósito e Pagamentos
        /// </summary>
        CorrespondenteBancario,
        /// <summary>
        /// Transação PAA para cartão de Crédito
        /// </summary>
        PagamentoPaaCredito,
        /// <summary>
        /// Transação PAA para cartão de Débito
        /// </summary>
        PagamentoPaaDebito,

        /// <summary>
        /// Value 6: a PAA payment drawing on store credit, alongside the credit and debit PAA
        /// entries at 4 and 5.
        /// </summary>
        PagamentoPaaCreditoLoja,

        /// <summary>
        /// Value 7: autorização do pagamento de uma venda.
        /// </summary>
        AutorizarPagamentoVenda,
        Adminstrativa,
        Cancelamento,
        CancelamentoDireto,
        CancelamentoPagamentoCartao,
        CartaoCredito,
        CartaoDebito,
        CartaoGenerico,
        Desconhecida,
        PagamentoCartao,
        PagamentoCreditoLoja,
        PagamentoCreditoPre,
        PagamentoDebito,
        Venda,
        SiTef_SaldoVoucher,
        SiTef_Cancelamento,
        SiTef_AdministrativoDesligarPOS,
        Administrativa,
        Financiado,
        RealizarTransacaoTEFCredito,
        RealizarTransacaoTEFDebito
    }
}
