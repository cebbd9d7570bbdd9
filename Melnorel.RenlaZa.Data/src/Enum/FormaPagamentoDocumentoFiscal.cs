/*
 * Payment method codes written on fiscal documents. The numbers are the codes of the standard
 * cited below, so they must not be renumbered; the leading zeros in 01 to 05 are only notation.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Formas de pagamento de acordo com meio de pagamento conciliável NT2016.002 item 4
    /// </summary>
    public enum FormaPagamentoDocumentoFiscal
    {
        Dinheiro = 01,
        Cheque = 02,

        [Description("Cartão de Crédito")]
        CartaoCredito = 03,

        [Description("Cartão de Débito")]
        CartaoDebito = 04,

        /// <summary>
        /// Crédito Loja é o valor relativo a programas de fidelidade.
        /// </summary>
        [Description("Crédito Loja")]
        CreditoLoja = 05,

        [Description("Vale Alimentação")]
        ValeAlimentacao = 10,

        [Description("Vale Refeição")]
        ValeRefeicao = 11,

        [Description("Vale Presente")]
        ValePresente = 12,

        [Description("Vale Combustível")]
        ValeCombustivel = 13,

        [Description("Boleto Bancário")]
        BoletoBancario = 15,

        [Description("Pagamento Instantâneo (PIX)")]
        PagamentoInstantaneo = 17,

        [Description("Transferência bancária, Carteira Digital")]
        CarteiraDigital = 18,

        /// <summary>
        /// 90 and 99 sit apart from the range 1 to 18, and 6 to 9, 14 and 16 have no member.
        /// </summary>
        [Description("Sem pagamento")]
        SemPagamento = 90,

        Outros = 99,

        [Description("Boleto Bancário")]
        Boleto = BoletoBancario,

        [Description("Cartão de Crédito")]
        CartaoCreditoOperadora = CartaoCredito,

        [Description("Cartão de Débito")]
        CartaoDebitoOperadora = CartaoDebito,
        ChequeAVista = Cheque,

        [Description("Transferência bancária, Carteira Digital")]
        DigitalWallet = CarteiraDigital,
        DinheiroEspecie = Dinheiro,

        [Description("Pagamento Instantâneo (PIX)")]
        Pix = PagamentoInstantaneo,
        Prazo = 107
    }
}
