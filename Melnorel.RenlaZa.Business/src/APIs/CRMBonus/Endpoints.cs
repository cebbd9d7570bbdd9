/*
 * Endpoints of the CRM Bonus API (base resource and action; the description is the URL segment)
 * the payment methods sent with a sale, numbered by the fiscal-document payment codes, and the
 * texts of the customer document type, the sale type and the request headers.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus
{
    public enum BaseEndpoint
    {
        [Description("auth")]
        Auth = 1,
        [Description("pin")]
        Pin,
        [Description("bonus")]
        Bonus,
        [Description("sales")]
        Sales
    }

    /// <summary>
    /// Zero means no action segment.
    /// </summary>
    public enum ActionEndpoint
    {
        Nenhuma = 0,
        [Description("refresh")]
        Refresh,
        [Description("send")]
        Send,
        [Description("validate")]
        Validate,
        [Description("resend")]
        Resend,
        [Description("available")]
        Available,
        [Description("campaigns")]
        Campaigns,
        [Description("submit")]
        Submit,
        [Description("total")]
        Total,
        [Description("cancel")]
        Cancel
    }

    public enum MetodosPagamento
    {
        [Description("Dinheiro")]
        Dinheiro = 1,
        [Description("Cheque")]
        Cheque = 2,
        [Description("Cartão de Crédito")]
        CartaoDeCredito = 3,
        [Description("Cartão de Débito")]
        CartaoDeDebito = 4,
        [Description("Crédito Loja")]
        CreditoLoja = 5,
        [Description("Vale Alimentação/Refeição")]
        VAVR = 10,
        [Description("Cartão Presente")]
        CartaoPresente = 12,
        [Description("Vale Combustível")]
        ValeCombustivel = 13,
        [Description("Boleto Bancário")]
        BoletoBancario = 15,
        [Description("Pix")]
        Pix = 17,
        [Description("Carteira Digital")]
        CarteiraDigital = 18,
        [Description("Outros")]
        PagamentoEletronicoNaoEspecificado = 99
    }

    public enum TipoDocumento
    {
        [Description("cpf")]
        CPF,
        [Description("cnpj")]
        CNPJ
    }

    public enum TipoVenda
    {
        [Description("store")]
        EmLoja
    }

    /// <summary>
    /// Request headers; the description is the header name.
    /// </summary>
    public enum Cabecalho
    {
        [Description("User-Agent")]
        AgenteUsuario,
        [Description("X-System-Name")]
        NomeSistema,
        [Description("Accept")]
        TipoDeResposta,
        [Description("Authorization")]
        TokenAutenticacao
    }
}
