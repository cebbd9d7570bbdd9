/*
 * Defines the response envelopes returned to callers. ResponseAuttar carries a code, a status and
 * a message. ResponseDadosAuttar adds a data payload plus two ints that are read from and written
 * to the JSON keys "offset" (Page) and "limit" (Total). ResponsePagamentoAuttar extends that with
 * a transaction id and a URL. Each constructor fills in its own defaults, so the chosen overload
 * decides what an unset envelope looks like.
 */
namespace Melnorel.RenlaZa.POSWiFi.Business.Auttar
{
    using Newtonsoft.Json;
    
	
    #region Specific Auttar
	
	/// <summary>
    /// Define a Resposta do Pagamento do AUTTAR
    /// </summary>
    public class ResponseAuttar
    {
        /// <summary>
        /// Status da Resposta
        /// Sendo: 0 - Usuário passa o cartão
        ///        1 - Mostra o menu para selecionar o tipo do Pagamento
        ///        2 - Pagamento finalizado
        ///        3 - Nenhum cartão conectado
        ///        4 - Seleção do Produto (referente ao Status 1)
        ///        5 - Seleção de Parcelas (referente ao Status 1)
        ///        6 - Data de Vencimento do Pagamento (referente ao Status 1)
        /// </summary>
        [JsonProperty("code")]
        public int Code { get; set; }

        /// <summary>
        /// Status da Resposta
        /// </summary>
        [JsonProperty("status")]
        public int Status { get; set; }

        /// <summary>
        /// Mensagem da Resposta
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Construtor Padrão
        /// </summary>
        public ResponseAuttar()
        {
            // A parameterless instance is a success envelope with status 200, code 0 and message
            // OK. Newtonsoft uses this public parameterless constructor when deserializing, so any
            // key missing from the JSON keeps these values.
            this.Status = 200;
            this.Code = 0;
            this.Message = "OK";
        }

        /// <summary>
        /// Contrutor para Menssagem de Erro
        /// </summary>
        /// <param name="status">Status</param>
        /// <param name="message">Mensagem</param>
        public ResponseAuttar(int status, string message) : this(status, message, 2)
        {
        }

        /// <summary>
        /// Contruror para Informar os Elementos de Resposta
        /// </summary>
        /// <param name="status">Status da Resposta</param>
        /// <param name="message">Mensagem da Resposta</param>
        /// <param name="code">Código da Resposta</param>
        public ResponseAuttar(int status, string message, int code)
        {
            // The two-argument overload chains here with code 2. For example, new
            // ResponseAuttar(500, "x") yields Status 500, Code 2 and Message x.
            this.Status = status;
            this.Code = code;
            this.Message = message;
        }
    }
	
	/// <summary>
    /// Define a Resposta do Pagamento do AUTTAR
    /// </summary>
    public class ResponseDadosAuttar
    {
        /// <summary>
        /// Status da Resposta
        /// Sendo: 0 - Usuário passa o cartão
        ///        1 - Mostra o menu para selecionar o tipo do Pagamento
        ///        2 - Pagamento finalizado
        ///        3 - Nenhum cartão conectado
        ///        4 - Seleção do Produto (referente ao Status 1)
        ///        5 - Seleção de Parcelas (referente ao Status 1)
        ///        6 - Data de Vencimento do Pagamento (referente ao Status 1)
        /// </summary>
        [JsonProperty("code")]
        public int Code { get; set; }

        /// <summary>
        /// Status da Resposta
        /// </summary>
        [JsonProperty("status")]
        public int Status { get; set; }

        /// <summary>
        /// Mensagem da Resposta
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Página
        /// </summary>
        [JsonProperty("offset")]
        public int Page { get; set; }

        /// <summary>
        /// Total de Registro
        /// </summary>
        [JsonProperty("limit")]
        public int Total { get; set; }

        /// <summary>
        /// Dados de Retorno
        /// </summary>
        [JsonProperty("data")]
        public object Data { get; set; }

        /// <summary>
        /// Construtor Padrão
        /// </summary>
        public ResponseDadosAuttar(int status = 200, string message = "", int code = 0, object value = null, int page = 0, int total = 0)
        {
            // When every argument is omitted, as in ResponsePagamentoAuttar's base() call, the
            // result is status 200, code 0, an empty message, null data, and page and total 0.
            // Unlike ResponseAuttar's default, the message here is empty rather than OK.
            this.Code = code;
            this.Status = status;
            this.Message = message;
            this.Data = value;
            this.Page = page;
            this.Total = total;
        }

        /// <summary>
        /// Contrutor para Informar os Dados de Retorno
        /// </summary>
        /// <param name="value">Dados de Retorno</param>
        public ResponseDadosAuttar(object value)
        {
            // Passing null skips the block entirely, leaving every field at its type default:
            // status 0, code 0, and null message and data. Page and Total are never set by this
            // overload, so they are 0 in both branches.
            if (value != null)
            {
                // A non-null value produces the same success triple as ResponseAuttar's default
                // constructor: status 200, code 0, message OK.
                this.Status = 200;
                this.Code = 0;
                this.Message = "OK";
                this.Data = value;
            }
        }
    }
	
    /// <summary>
    /// Define a Resposta do Pagamento do AUTTAR
    /// </summary>
    public class ResponsePagamentoAuttar : ResponseDadosAuttar
    {
        /// <summary>
        /// Número da Transação
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Caminho da Imagem do QRCODE
        /// </summary>
        [JsonProperty("url")]
        public string Url { get; set; }

        /// <summary>
        /// Construtor Padrão
        /// </summary>
        public ResponsePagamentoAuttar() : base()
        {
        }
    }
    #endregion
}
