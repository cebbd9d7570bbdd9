/*
 * Models the JSON exchanged with the grocery marketplace API: event feed entries, a full order
 * with its nested store, customer, address, coupon, items and payments, and the client-credentials
 * token request and reply. Newtonsoft.Json binds each property through its JsonProperty key, so C#
 * names can change freely but the key strings must match the API exactly. Nested objects and lists
 * stay null when their key is absent from the payload, and value types keep their defaults. Only
 * Endereco carries behaviour, building a one-line text from its filled parts.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data.IFoodMercado_Json_Classes
{
    //Retorno da consulta de eventos da API de Mercado
    public class EventosResponse
    {
        /// <summary>
        /// One event feed entry; it carries an order code and a store id, the same kinds of fields
        /// PedidoIFood holds as Codigo and IdLoja, and Status stays the raw string sent.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("codigoPedido")]
        public string CodigoPedido { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("idLoja")]
        public int IdLoja { get; set; }
    }

    //************************************
    public class PedidoIFood
    {
        /// <summary>
        /// Root of a grocery order; the store is identified both by the numeric IdLoja and by the
        /// string CodigoLoja.
        /// </summary>
        [JsonProperty("idLoja")]
        public int IdLoja { get; set; }

        [JsonProperty("codigo")]
        public string Codigo { get; set; }

        [JsonProperty("codigoLoja")]
        public string CodigoLoja { get; set; }

        /// <summary>
        /// Date and time come both split (Data plus Hora as text) and combined in DataHora; a JSON
        /// null cannot go into a non-nullable DateTime, so the default serializer raises an error
        /// for it.
        /// </summary>
        [JsonProperty("data")]
        public DateTime Data { get; set; }

        [JsonProperty("hora")]
        public string Hora { get; set; }

        [JsonProperty("dataHora")]
        public DateTime DataHora { get; set; }

        /// <summary>
        /// The scheduling window also pairs a DateTime with separate hour text for start and end;
        /// when these keys are absent the dates stay DateTime.MinValue.
        /// </summary>
        [JsonProperty("agendamentoDataInicio")]
        public DateTime AgendamentoDataInicio { get; set; }

        [JsonProperty("agendamentoHoraInicio")]
        public string AgendamentoHoraInicio { get; set; }

        [JsonProperty("agendamentoDataFim")]
        public DateTime AgendamentoDataFim { get; set; }

        [JsonProperty("agendamentoHoraFim")]
        public string AgendamentoHoraFim { get; set; }

        /// <summary>
        /// This Entrega is a boolean flag and shares only its name with the Entrega class declared
        /// below.
        /// </summary>
        [JsonProperty("entrega")]
        public bool Entrega { get; set; }

        [JsonProperty("cpfNaNota")]
        public bool CpfNaNota { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("statusDescricao")]
        public string StatusDescricao { get; set; }

        [JsonProperty("pessoaAutorizadaRecebimento")]
        public string PessoaAutorizadaRecebimento { get; set; }

        [JsonProperty("quantidadeItemUnico")]
        public double QuantidadeItemUnico { get; set; }

        /// <summary>
        /// ValorMercado, ValorConveniencia, ValorEntrega, ValorRetirada, ValorTroco, ValorDesconto,
        /// ValorTotal and ValorCorrigido are each read as sent; nothing in this class recomputes a
        /// total from the other amounts.
        /// </summary>
        [JsonProperty("valorMercado")]
        public double ValorMercado { get; set; }

        [JsonProperty("valorConveniencia")]
        public double ValorConveniencia { get; set; }

        [JsonProperty("valorEntrega")]
        public double ValorEntrega { get; set; }

        [JsonProperty("valorRetirada")]
        public double ValorRetirada { get; set; }

        [JsonProperty("valorTroco")]
        public double ValorTroco { get; set; }

        [JsonProperty("valorDesconto")]
        public double ValorDesconto { get; set; }

        [JsonProperty("valorTotal")]
        public double ValorTotal { get; set; }

        [JsonProperty("valorCorrigido")]
        public double ValorCorrigido { get; set; }

        /// <summary>
        /// The nested objects below deserialize into classes of this namespace; each is null when
        /// its key is missing or null.
        /// </summary>
        [JsonProperty("parceiro")]
        public Parceiro Parceiro { get; set; }

        [JsonProperty("plataforma")]
        public string Plataforma { get; set; }

        [JsonProperty("enderecoEntrega")]
        public Endereco EnderecoEntrega { get; set; }

        [JsonProperty("cupom")]
        public Cupom Cupom { get; set; }

        [JsonProperty("loja")]
        public Loja Loja { get; set; }

        [JsonProperty("cliente")]
        public Cliente Cliente { get; set; }

        /// <summary>
        /// Newtonsoft fills an IList&lt;T&gt; property with a List&lt;T&gt;; an absent key leaves
        /// Items null rather than empty, so code iterating it has to check for null first.
        /// </summary>
        [JsonProperty("items")]
        public IList<ItemPedidoIFood> Items { get; set; }

        [JsonProperty("pagamentos")]
        public IList<Pagamento> Pagamentos { get; set; }
    }
    //************************************
    public class Parceiro
    {
        /// <summary>
        /// Two partner codes, one for the delivery and one for the order, both kept as strings.
        /// </summary>
        [JsonProperty("codigoEntrega")]
        public string CodigoEntrega { get; set; }

        [JsonProperty("codigoPedido")]
        public string CodigoPedido { get; set; }
    }

    //************************************
    public class Endereco
    {
        /// <summary>
        /// Postal address shared by the order, the store and the customer's address list.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("logradouro")]
        public string Logradouro { get; set; }

        [JsonProperty("numero")]
        public string Numero { get; set; }

        [JsonProperty("complemento")]
        public string Complemento { get; set; }

        [JsonProperty("bairro")]
        public string Bairro { get; set; }

        [JsonProperty("cidade")]
        public string Cidade { get; set; }

        [JsonProperty("uf")]
        public string Uf { get; set; }

        [JsonProperty("estado")]
        public string Estado { get; set; }

        [JsonProperty("cep")]
        public string Cep { get; set; }

        /// <summary>
        /// Latitude and Longitude are doubles and do not take part in ToString.
        /// </summary>
        [JsonProperty("latitude")]
        public double Latitude { get; set; }

        [JsonProperty("longitude")]
        public double Longitude { get; set; }

        /// <summary>
        /// Builds a comma-separated line from Logradouro, Numero, Complemento, Bairro, Cidade, Uf
        /// and Cep, in that order, skipping each part Util.IsNullOrTrimEmpty flags; Id, Estado and
        /// the coordinates are left out.
        /// </summary>
        public override string ToString()
        {
            // Example: with only Logradouro "Rua A", Numero "10" and Bairro "Centro" filled, the
            // parts are added one by one and the result is "Rua A, 10, Centro"; with every part
            // blank the empty string is returned.
            string endereco = string.Empty;

            // The first part is added without a separator; every later part is prefixed with ", ".
            if (!Util.IsNullOrTrimEmpty(this.Logradouro))
                endereco += this.Logradouro;
            
            if (!Util.IsNullOrTrimEmpty(this.Numero))
                endereco += ", " + this.Numero;

            if (!Util.IsNullOrTrimEmpty(this.Complemento))
                endereco += ", " + this.Complemento;

            if (!Util.IsNullOrTrimEmpty(this.Bairro))
                endereco += ", " + this.Bairro;

            if (!Util.IsNullOrTrimEmpty(this.Cidade))
                endereco += ", " + this.Cidade;
            
            if (!Util.IsNullOrTrimEmpty(this.Uf))
                endereco += ", " + this.Uf;

            if (!Util.IsNullOrTrimEmpty(this.Cep))
                endereco += ", " + this.Cep;

            return Util.IsNullOrTrimEmpty(this.Logradouro) && endereco.Length > 0 ? endereco.Substring(2) : endereco;
        }
    }

    //************************************
    public class Entrega
    {
        /// <summary>
        /// Pairs Id with IdLojaEntrega; LojaEntrega groups a list of these under one store id.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("idLojaEntrega")]
        public int IdLojaEntrega { get; set; }
    }

    //************************************
    public class LojaEntrega
    {
        /// <summary>
        /// Entregas stays null when the key is absent, as with the other lists here.
        /// </summary>
        [JsonProperty("idLoja")]
        public int IdLoja { get; set; }

        [JsonProperty("entregas")]
        public IList<Entrega> Entregas { get; set; }
    }

    //************************************
    public class Cupom
    {
        /// <summary>
        /// Coupon attached to an order, with its validity window, limits, restrictions and
        /// benefits.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("codigo")]
        public string Codigo { get; set; }

        /// <summary>
        /// DataInicio, DataFinal and DataDesativacao are non-nullable, so a coupon sent without a
        /// deactivation date shows DateTime.MinValue here.
        /// </summary>
        [JsonProperty("dataInicio")]
        public DateTime DataInicio { get; set; }

        [JsonProperty("dataFinal")]
        public DateTime DataFinal { get; set; }

        [JsonProperty("valorPedidoMinimo")]
        public double ValorPedidoMinimo { get; set; }

        [JsonProperty("entrega")]
        public bool Entrega { get; set; }

        [JsonProperty("retirada")]
        public bool Retirada { get; set; }

        [JsonProperty("dataDesativacao")]
        public DateTime DataDesativacao { get; set; }

        [JsonProperty("autoAplicar")]
        public bool AutoAplicar { get; set; }

        [JsonProperty("divulgaTopo")]
        public bool DivulgaTopo { get; set; }

        [JsonProperty("valorMaximoDesconto")]
        public double ValorMaximoDesconto { get; set; }

        [JsonProperty("valorLimite")]
        public double ValorLimite { get; set; }

        /// <summary>
        /// The restriction fields are kept exactly as received; nothing in this class checks an
        /// order against them.
        /// </summary>
        [JsonProperty("restricaoQuantidadePedidos")]
        public int RestricaoQuantidadePedidos { get; set; }

        [JsonProperty("restricaoDiasPedidos")]
        public int RestricaoDiasPedidos { get; set; }

        [JsonProperty("restricaoAvaliacao")]
        public int RestricaoAvaliacao { get; set; }

        [JsonProperty("restricaoPedidoUnico")]
        public bool RestricaoPedidoUnico { get; set; }

        /// <summary>
        /// Benefits come in mixed forms: two boolean flags for the service and delivery fees, a
        /// percentage and a fixed value as doubles, and free text in BeneficioBrinde.
        /// </summary>
        [JsonProperty("beneficioTaxaServico")]
        public bool BeneficioTaxaServico { get; set; }

        [JsonProperty("beneficioTaxaEntrega")]
        public bool BeneficioTaxaEntrega { get; set; }

        [JsonProperty("beneficioPercentualDesconto")]
        public double BeneficioPercentualDesconto { get; set; }

        [JsonProperty("beneficioValorDesconto")]
        public double BeneficioValorDesconto { get; set; }

        [JsonProperty("beneficioBrinde")]
        public string BeneficioBrinde { get; set; }

        /// <summary>
        /// A coupon can nest full Loja objects, and each of those can in turn nest its own Endereco
        /// and Rede.
        /// </summary>
        [JsonProperty("lojas")]
        public IList<Loja> Lojas { get; set; }

        /// <summary>
        /// Plataformas and RestricaoEmails are plain string lists and stay null when absent.
        /// </summary>
        [JsonProperty("plataformas")]
        public IList<string> Plataformas { get; set; }

        [JsonProperty("restricaoEmails")]
        public IList<string> RestricaoEmails { get; set; }

        [JsonProperty("tipoConsumo")]
        public string TipoConsumo { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }

    //************************************
    public class Rede
    {
        /// <summary>
        /// Network record referenced from Loja.Rede.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("nome")]
        public string Nome { get; set; }
    }

    //************************************
    public class Loja
    {
        /// <summary>
        /// Store record nested both in the order and in a coupon's Lojas list.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("nome")]
        public string Nome { get; set; }

        [JsonProperty("cnpj")]
        public string Cnpj { get; set; }

        [JsonProperty("teste")]
        public bool Teste { get; set; }

        [JsonProperty("endereco")]
        public Endereco Endereco { get; set; }

        [JsonProperty("rede")]
        public Rede Rede { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }

    //************************************
    public class Cliente
    {
        /// <summary>
        /// Customer data; Cpf, Cnpj, Rg and Ie are strings, so leading zeros and punctuation pass
        /// through unchanged.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("nome")]
        public string Nome { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("cpf")]
        public string Cpf { get; set; }

        [JsonProperty("cnpj")]
        public string Cnpj { get; set; }

        [JsonProperty("rg")]
        public string Rg { get; set; }

        [JsonProperty("ie")]
        public string Ie { get; set; }

        [JsonProperty("tipo")]
        public string Tipo { get; set; }

        [JsonProperty("publicidadeEmail")]
        public bool PublicidadeEmail { get; set; }

        [JsonProperty("publicidadeSms")]
        public bool PublicidadeSms { get; set; }

        /// <summary>
        /// DataNascimento is non-nullable, so a missing birth date appears as DateTime.MinValue.
        /// </summary>
        [JsonProperty("dataNascimento")]
        public DateTime DataNascimento { get; set; }

        [JsonProperty("genero")]
        public string Genero { get; set; }

        [JsonProperty("telefoneCelular")]
        public string TelefoneCelular { get; set; }

        [JsonProperty("telefoneFixo")]
        public string TelefoneFixo { get; set; }

        /// <summary>
        /// The customer's addresses use the same Endereco type as the order's delivery address.
        /// </summary>
        [JsonProperty("enderecos")]
        public IList<Endereco> Enderecos { get; set; }
    }

    //************************************
    public class ItemPedidoIFood
    {
        /// <summary>
        /// One order line; Id, Index, Codigo and CodigoLoja all identify the line or its product
        /// and are all kept.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("index")]
        public int Index { get; set; }

        [JsonProperty("codigo")]
        public string Codigo { get; set; }

        [JsonProperty("codigoLoja")]
        public string CodigoLoja { get; set; }

        /// <summary>
        /// CodigoBarra and Plu are strings, so leading zeros survive deserialization.
        /// </summary>
        [JsonProperty("pesoVariavel")]
        public bool PesoVariavel { get; set; }

        [JsonProperty("codigoBarra")]
        public string CodigoBarra { get; set; }

        [JsonProperty("plu")]
        public string Plu { get; set; }

        [JsonProperty("produto")]
        public string Produto { get; set; }

        [JsonProperty("observacao")]
        public string Observacao { get; set; }

        /// <summary>
        /// Quantidade and Quantidade3 are both doubles, so fractional quantities such as 0.35 pass
        /// through unchanged.
        /// </summary>
        [JsonProperty("quantidade")]
        public double Quantidade { get; set; }

        [JsonProperty("quantidade3")]
        public double Quantidade3 { get; set; }

        [JsonProperty("valor")]
        public double Valor { get; set; }

        [JsonProperty("valorTotal")]
        public double ValorTotal { get; set; }

        /// <summary>
        /// Indisponivel and Desistencia are per-item flags read as sent.
        /// </summary>
        [JsonProperty("indisponivel")]
        public bool Indisponivel { get; set; }

        [JsonProperty("desistencia")]
        public bool Desistencia { get; set; }
    }

    //************************************
    public class Transaco
    {
        /// <summary>
        /// Card transaction nested in Pagamento.Transacoes; the card number travels only as its
        /// start and end, each as a string.
        /// </summary>
        [JsonProperty("bandeira")]
        public string Bandeira { get; set; }

        [JsonProperty("inicioCartao")]
        public string InicioCartao { get; set; }

        [JsonProperty("fimCartao")]
        public string FimCartao { get; set; }

        [JsonProperty("adquirente")]
        public string Adquirente { get; set; }

        [JsonProperty("transactionCode1")]
        public string TransactionCode1 { get; set; }

        [JsonProperty("transactionCode2")]
        public string TransactionCode2 { get; set; }

        [JsonProperty("valor")]
        public double Valor { get; set; }

        /// <summary>
        /// DataHora needs a parseable date; when the key is absent it stays DateTime.MinValue.
        /// </summary>
        [JsonProperty("dataHora")]
        public DateTime DataHora { get; set; }
    }

    //************************************
    public class Pagamento
    {
        /// <summary>
        /// One payment of the order; Transacoes lists the card transactions behind it and is null
        /// when absent.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("nome")]
        public string Nome { get; set; }

        [JsonProperty("valor")]
        public double Valor { get; set; }

        [JsonProperty("tipo")]
        public string Tipo { get; set; }

        [JsonProperty("transacoes")]
        public IList<Transaco> Transacoes { get; set; }
    }

    /// <summary>
    /// Body for requesting an access token, serialized with the snake_case keys client_id and
    /// client_secret.
    /// </summary>
    public class TokenRequest
    {
        [JsonProperty("client_id")]
        public string ClientId { get; set; }

        [JsonProperty("client_secret")]
        public string ClientSecret { get; set; }
    }
    /// <summary>
    /// Reply to the token request; success and error keys map onto this one type, and keys missing
    /// from a reply leave their properties null.
    /// </summary>
    public class TokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        /// <summary>
        /// ExpiresIn is a string, so a numeric expires_in such as 3600 is read as "3600" and has to
        /// be parsed before it is used as a number.
        /// </summary>
        [JsonProperty("expires_in")]
        public string ExpiresIn { get; set; }

        [JsonProperty("user_token")]
        public string UserToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// Error and ErrorDescription are filled only when the reply includes those keys.
        /// </summary>
        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }
    }
}
