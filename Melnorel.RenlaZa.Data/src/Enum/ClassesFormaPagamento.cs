/*
 * Payment method classes. After Cheque = 2 the rest are implicit, so CartaoTEF is 3, CartaoPOS is
 * 4, and so on up to the QR code class at 8. The self-service (PAA) card payment (OUTROS), which
 * PDV.RealizarPagamento charges in its TEF branch, and the payment made in an integrated system
 * (SistemaIntegrado), recorded with its card detail, are the TEF class. The fiscal payment code
 * (Fiscal.ObterCodigoFormaPagamentoParaDocumentoFiscal) names cash MoedasNacionais and the TEF card
 * CCCD (credit/debit card), so these are the Dinheiro and TEF classes too.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ClassesFormaPagamento
    {
        Dinheiro = 1,
        Cheque = 2,

        [Description("TEF")]
        CartaoTEF,

        [Description("POS")]
        CartaoPOS,

        [Description("Nota a Prazo")]
        NotaPrazo,

        [Description("Carta Frete")]
        CartaFrete,

        [Description("Crediário")]
        Crediario,
        [Description("Qr Abastece Aí")]
        QrCodeAbasteceAi,
        AssinaturaDoCliente = 9,
        CARTAO_DELIVERY = 10,
        CCCD = CartaoTEF,
        Cartao = CartaoTEF,
        CartaoCredito = CartaoTEF,
        CartaoCreditoDebito = CartaoTEF,
        CartaoCreditoRedeAdministradora = 15,
        CartaoCreditoVendaAVista = 16,
        CartaoDebito = CartaoPOS,
        CartaoFrete = CartaFrete,
        CashBack = 19,
        ChequeTerceiros = 20,
        Convenio = 21,
        ConveniosCartoesCredito = 22,
        ConveniosFidelidade = 23,
        ConveniosPacoteCuponagem = 24,
        Credito = 25,
        DepartamentoPessoal = 26,
        FichaPresente = 27,
        FidelidadeVelvanex = 28,
        FormaPagamentoEspecificoDevolucaoOrcamento = 29,
        FormaPagamentoEspecificoDevolucaoVenda = 30,
        FormaPagamentoEspecificoEfetivacaoOrcamento = 31,
        InstituicaoPagamentoInstantaneo = 32,
        MoedasNacionais = Dinheiro,
        NOTA_A_PRAZO = NotaPrazo,
        Nenhuma = 35,
        Prazo = 36,
        PrazoCrediado = 37,
        QR_COB_AGORA = QrCodeAbasteceAi,
        RecebaNoCartaoConveniada = 39,
        TEFCredito = CartaoTEF,
        TEFDebito = CartaoTEF,
        Tef = CartaoTEF,
        ValorEmDinheiro = Dinheiro,
        CLASSE_CARTAO = Cartao,
        DTEF = CartaoTEF,
        DinheiroOutros = 44,
        CupomNaoFiscal = 45,
        CreditoPrazo = 46,
        OUTROS = Tef,
        SistemaIntegrado = Tef
    }
}
