/*
 * TEF operations the terminal can start: opening the transaction or administrative menus, direct
 * cancellation, banking correspondent and PAA payments. Values are implicit, from 0 to 6.
 * The callers and the TEF drivers name the same operations differently: a sale (Venda,
 * CartaoGenerico, PagamentoCartao, Desconhecida) opens the transaction menu (0), an administrative
 * operation (Administrativa, Adminstrativa) the administrative menu (1), a cancellation (Cancelamento,
 * CancelamentoDireto, SiTef_Cancelamento, CancelamentoPagamentoCartao) is 2, and the PAA credit,
 * debit and store-credit payments (PagamentoCreditoPre/CartaoCredito, PagamentoDebito/CartaoDebito,
 * PagamentoCreditoLoja) are 4 to 6; the Auttar driver tests these numbers.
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
        AutorizarPagamentoVenda = 7,
        Adminstrativa = AbrirMenuOperacoesAdministrativas,
        Cancelamento = CancelamentoTransacaoDireto,
        CancelamentoDireto = CancelamentoTransacaoDireto,
        CancelamentoPagamentoCartao = CancelamentoTransacaoDireto,
        CartaoCredito = PagamentoPaaCredito,
        CartaoDebito = PagamentoPaaDebito,
        CartaoGenerico = AbrirMenuTransacoesFinanceiras,
        Desconhecida = AbrirMenuTransacoesFinanceiras,
        PagamentoCartao = AbrirMenuTransacoesFinanceiras,
        PagamentoCreditoLoja = PagamentoPaaCreditoLoja,
        PagamentoCreditoPre = PagamentoPaaCredito,
        PagamentoDebito = PagamentoPaaDebito,
        Venda = AbrirMenuTransacoesFinanceiras,
        SiTef_SaldoVoucher = 21,
        SiTef_Cancelamento = CancelamentoTransacaoDireto,
        SiTef_AdministrativoDesligarPOS = 23,
        Administrativa = AbrirMenuOperacoesAdministrativas,
        Financiado = 25,
        RealizarTransacaoTEFCredito = 26,
        RealizarTransacaoTEFDebito = 27
    }
}
