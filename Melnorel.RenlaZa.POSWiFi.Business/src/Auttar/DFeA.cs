/*
 * Defines the JSON shapes for a detailed fiscal receipt with nested item and payment lists, a
 * shorter fiscal document record with header, footer and URL, and a card payment result. Every
 * property is bound to a fixed snake_case key through JsonProperty, so renaming a C# property
 * leaves the wire format unchanged, while editing an attribute string changes it. The Items and
 * Payments lists are never created here, so they stay null until assigned or filled from JSON that
 * carries those keys. All money values are doubles, and counts, series and number fields are ints.
 */
namespace Melnorel.RenlaZa.POSWiFi.Business.Auttar
{
    using Newtonsoft.Json;
    using System.Collections.Generic;

    #region NFC-e e SAT-e
    /// <summary>
    /// Classe que controla as informações do DF-e segundo a AUTTAR
    /// </summary>
    public class ComprovanteDocumentoFiscalAuttarV1
    {
        /// <summary>
        /// Data/Hora do comprovante
        /// </summary>
        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }

        /// <summary>
        /// Número do DF-e
        /// </summary>
        [JsonProperty("document_number")]
        public int DocumentNumber { get; set; }

        /// <summary>
        /// Série do DF-e
        /// </summary>
        [JsonProperty("document_series")]
        public int DocumentSeries { get; set; }

        /// <summary>
        /// CNPJ da loja
        /// </summary>
        [JsonProperty("store_cnpj")]
        public string StoreCnpj { get; set; }

        /// <summary>
        /// Inscrição Estadual da Loja
        /// </summary>
        [JsonProperty("state_registration")]
        public string StateRegistration { get; set; }

        /// <summary>
        /// Nome da Loja
        /// </summary>
        [JsonProperty("store_name")]
        public string StoreName { get; set; }

        /// <summary>
        /// Endereço da Loja
        /// </summary>
        [JsonProperty("store_address")]
        public string StoreAddress { get; set; }

        /// <summary>
        /// Quantidade de Items Comprados
        /// </summary>
        [JsonProperty("items_count")]
        public int ItemsCount { get; set; }

        /// <summary>
        /// Valor total da compra
        /// </summary>
        [JsonProperty("total_amount")]
        public double TotalAmount { get; set; }

        /// <summary>
        /// Valor dos descontos
        /// </summary>
        [JsonProperty("discount")]
        public double Discount { get; set; }

        /// <summary>
        /// Valor que será pago
        /// </summary>
        [JsonProperty("payable_amount")]
        public double PayableAmount { get; set; }

        /// <summary>
        /// Chave do QRCODE
        /// </summary>
        [JsonProperty("access_key")]
        public string AccessKey { get; set; }

        /// <summary>
        /// URL do QRCODE
        /// </summary>
        [JsonProperty("access_url")]
        public string AccessUrl { get; set; }

        /// <summary>
        /// URL do website
        /// </summary>
        [JsonProperty("website_url")]
        public string WebsiteUrl { get; set; }

        /// <summary>
        /// CPF do Cliente
        /// </summary>
        [JsonProperty("consumer_identification")]
        public string ConsumerIdentification { get; set; }

        /// <summary>
        /// Protocolo de Autorização
        /// </summary>
        [JsonProperty("authorization_protocol")]
        public string AuthorizationProtocol { get; set; }

        /// <summary>
        /// Data/Hora da Autorização
        /// </summary>
        [JsonProperty("authorization_timestamp")]
        public string AuthorizationTimestamp { get; set; }

        /// <summary>
        /// Flag de Contigencia
        /// </summary>
        [JsonProperty("contingency")]
        public bool Contingency { get; set; }

        /// <summary>
        /// Informações Adicionais
        /// </summary>
        [JsonProperty("aditional_information")]
        public string AditionalInformation { get; set; }

        /// <summary>
        /// Items da Nota
        /// </summary>
        [JsonProperty("items")]
        public IList<Item> Items { get; set; }

        /// <summary>
        /// Pagamentos da Nota
        /// </summary>
        [JsonProperty("payments")]
        public IList<Payment> Payments { get; set; }

        /// <summary>
        /// Tipo do DF-e
        /// </summary>
        [JsonProperty("type")]
        public short Type
        {
            // Serializing writes Tipo's numeric value under the "type" key, not the enum member's
            // name, because Tipo itself is JsonIgnore. Type has no storage of its own, so Type and
            // Tipo always agree.
            get { return (short)this.Tipo; }
            // Newtonsoft calls this setter with the JSON number when deserializing. Casting to an
            // enum does not validate the value, so a number with no matching named member is still
            // stored in Tipo as it is.
            set { this.Tipo = (TiposDocumentoFiscalPOSAuttar)value; }
        }

        /// <summary>
        /// Tributos da Nota
        /// </summary>
        [JsonProperty("tributes")]
        public string Tributes { get; set; }

        /// <summary>
        /// Tipo do DF-e
        /// </summary>
        [JsonIgnore]
        public TiposDocumentoFiscalPOSAuttar Tipo { get; set; }
    }

    /// <summary>
    /// Informações sobre Items da nota
    /// </summary>
    public class Item
    {
        /// <summary>
        /// Númeor do Item
        /// </summary>
        [JsonProperty("number")]
        public string Number { get; set; }

        /// <summary>
        /// Código do Item
        /// </summary>
        [JsonProperty("code")]
        public string Code { get; set; }

        /// <summary>
        /// Descrição
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Preço Unitário
        /// </summary>
        [JsonProperty("unit_price")]
        public double UnitPrice { get; set; }

        /// <summary>
        /// Quantidade
        /// </summary>
        [JsonProperty("quantity")]
        public double Quantity { get; set; }

        /// <summary>
        /// Unidade de Medida
        /// </summary>
        [JsonProperty("unit")]
        public string Unit { get; set; }

        /// <summary>
        /// Valor Total do Item
        /// </summary>
        [JsonProperty("total_amount")]
        public double TotalAmount { get; set; }

        /// <summary>
        /// Tributos do Item
        /// </summary>
        [JsonProperty("tribute")]
        public double Tribute { get; set; }
    }

    /// <summary>
    /// Informações sobre Pagamentos da nota
    /// </summary>
    public class Payment
    {
        /// <summary>
        /// Método de Pagamento
        /// </summary>
        [JsonProperty("method")]
        public string Method { get; set; }

        /// <summary>
        /// Valor Pago
        /// </summary>
        [JsonProperty("amount")]
        public double Amount { get; set; }
    }
    #endregion

    #region Classes Específicas AUTTAR
    /// <summary>
    /// Classe que controla as informações do Docmento Fiscal Emitido pelo Auttar
    /// </summary>
    public class ComprovanteDocumentoFiscalAuttar
    {
        /// <summary>
        /// Chave do Documento Fiscal
        /// </summary>
        [JsonProperty("access_key")]
        public string AccessKey { get; set; }

        /// <summary>
        /// Status do Contigencia
        /// </summary>
        [JsonProperty("contingency")]
        public bool Contingency { get; set; }

        /// <summary>
        /// Tipo do Documento Fiscal
        /// </summary>
        [JsonProperty("type")]
        public int Type { get; set; }

        /// <summary>
        /// URL do Comprovante
        /// </summary>
        [JsonProperty("url")]
        public string Url { get; set; }

        /// <summary>
        /// Cabeçalho do Comprovante
        /// </summary>
        [JsonProperty("header")]
        public string Header { get; set; }

        /// <summary>
        /// Rodapé do Comprovante
        /// </summary>
        [JsonProperty("footer")]
        public string Footer { get; set; }
    }
    #endregion

    #region Specific Auttar
    /// <summary>
    /// Define o Pagamento do AUTTAR
    /// </summary>
    public class PagamentoAuttar
    {
        /// <summary>
        /// Checkout do Pagamento
        /// </summary>
        [JsonProperty("checkout_id")]
        public string CheckoutId { get; set; }

        /// <summary>
        /// Código da Empresa
        /// </summary>
        [JsonProperty("company_code")]
        public string CompanyCode { get; set; }

        /// <summary>
        /// Código da Loja
        /// </summary>
        [JsonProperty("store_code")]
        public string StoreCode { get; set; }

        /// <summary>
        /// Código do POS
        /// </summary>
        [JsonProperty("pos_code")]
        public string PosCode { get; set; }

        /// <summary>
        /// Valor do Pagamento
        /// </summary>
        [JsonProperty("amount")]
        public double Amount { get; set; }

        /// <summary>
        /// NSU do CTF
        /// </summary>
        [JsonProperty("nsu_ctf")]
        public string NsuCtf { get; set; }

        /// <summary>
        /// NSU do Autorizador
        /// </summary>
        [JsonProperty("nsu_authorizer")]
        public string NsuAuthorizer { get; set; }

        /// <summary>
        /// Código de Aprovação
        /// </summary>
        [JsonProperty("approval_code")]
        public string ApprovalCode { get; set; }

        /// <summary>
        /// Resposta do Autorizador
        /// </summary>
        [JsonProperty("response_code_authorizer")]
        public string ResponseCodeAuthorizer { get; set; }

        /// <summary>
        /// Indica se o comprovante foi impresso
        /// </summary>
        [JsonProperty("receipt_printed")]
        public bool ReceiptPrinted { get; set; }

        /// <summary>
        /// Adquirente
        /// </summary>
        [JsonProperty("acquirer")]
        public string Acquirer { get; set; }

        /// <summary>
        /// Autorizador
        /// </summary>
        [JsonProperty("authorizer")]
        public string Authorizer { get; set; }

        /// <summary>
        /// Bandeira do Cartão
        /// </summary>
        [JsonProperty("card_brand")]
        public string CardBrand { get; set; }

        /// <summary>
        /// Código do Produto
        /// </summary>
        [JsonProperty("product_code")]
        public string ProductCode { get; set; }

        /// <summary>
        /// Data Agendado
        /// </summary>
        [JsonProperty("scheduled_date")]
        public string ScheduledDate { get; set; }

        /// <summary>
        /// Parcelas
        /// </summary>
        [JsonProperty("installments")]
        public string Installments { get; set; }

        /// <summary>
        /// Recibo do Cliente
        /// </summary>
        [JsonProperty("consumer_receipt")]
        public string ConsumerReceipt { get; set; }

        /// <summary>
        /// Recibo do Lojista
        /// </summary>
        [JsonProperty("company_receipt")]
        public string CompanyReceipt { get; set; }

        /// <summary>
        /// Modo de Integração
        /// </summary>
        [JsonProperty("integration_mode")]
        public int IntegrationMode { get; set; }

        /// <summary>
        /// Nicho
        /// </summary>
        [JsonProperty("niche")]
        public int Niche { get; set; }

        /// <summary>
        /// Id do Serviço
        /// </summary>
        [JsonProperty("service_id")]
        public string ServiceId { get; set; }

        /// <summary>
        /// Identificação do Cliente
        /// </summary>
        [JsonProperty("consumer_identification")]
        public string ConsumerIdentification { get; set; }

        /// <summary>
        /// Id do Funcionario
        /// </summary>
        [JsonProperty("id_employee")]
        public string IdEmployee { get; set; }

        /// <summary>
        /// Id da Transação
        /// </summary>
        [JsonProperty("business_transaction_id")]
        public string BusinessTransactionId { get; set; }

        /// <summary>
        /// Número do Terminal
        /// </summary>
        [JsonProperty("terminal_number")]
        public string TerminalNumber { get; set; }

        /// <summary>
        /// Forma de Pagamento
        /// </summary>
        [JsonProperty("payment_method")]
        public string PaymentMethod { get; set; }

        /// <summary>
        /// Número da Transação
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

    }
    #endregion
}
