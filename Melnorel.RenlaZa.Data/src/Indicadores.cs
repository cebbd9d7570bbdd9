/*
 * Defines parameter values that are read from and written to JSON: per-UF activation dates,
 * integration credentials and endpoint addresses, user messages, NFCe cancellation time limits and
 * fuel decimal-place periods. The classes hold data only, so every date, time limit and period
 * stays a raw string for the caller to parse. Classes without JsonProperty attributes depend on
 * Newtonsoft's default name matching. The attributed ones pin their JSON field names, so renaming
 * a C# property leaves the wire format unchanged.
 */
namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// This class and the next five share the same two untagged string properties. Their JSON
    /// fields must therefore be named UF and DataAtivacao, matched case-insensitively on read, and
    /// a missing field leaves the property null.
    /// </summary>
    public class ValorParametroDataAtivacaoNFCeNT2025002v120
    {
        public string UF { get; set; }
        public string DataAtivacao { get; set; }
    }

    public class ValorParametroDataAtivacaoNFCeNT2020006v120 : IParametroDataAtivacaoPorUF
    {
        public string UF { get; set; }
        public string DataAtivacao { get; set; }
    }

    public class ValorParametroDataAtivacaoNFCeNT2023001
    {
        public string UF { get; set; }
        public string DataAtivacao { get; set; }
    }

    public class ValorParametroDataAtivacaoCFEv22805 : IParametroDataAtivacaoPorUF
    {
        public string UF { get; set; }
        public string DataAtivacao { get; set; }
    }

    public class ValorParametroDataAtivacaoNFECNPJ
    {
        public string UF { get; set; }
        public string DataAtivacao { get; set; }
    }

    public class ValorParametroDataAtivacaoBloqueioNFEAcobertamento
    {
        public string UF { get; set; }
        public string DataAtivacao { get; set; }
    }

    public class ValorParametroIntegracaoQrBeltaro
    {
        [Newtonsoft.Json.JsonProperty("Channel")]
        public string Channel { get; set; }
        [Newtonsoft.Json.JsonProperty("ChaveAssinatura")]
        public string ChaveAssinatura { get; set; }
    }

    public class ValorParametroIntegracaoHubPostosBeltaro
    {
        [Newtonsoft.Json.JsonProperty("Usuario")]
        public string Usuario { get; set; }
        [Newtonsoft.Json.JsonProperty("Senha")]
        public string Senha { get; set; }
    }

    public class ValorParametroMonitoriaVeloe
    {
        [Newtonsoft.Json.JsonProperty("Autorization")]
        public string Autorization { get; set; }
        /// <summary>
        /// This is the only lowercase JSON name in the class, so serialized output writes "scope"
        /// next to capitalized siblings.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("scope")]
        public string Scope { get; set; }
        /// <summary>
        /// This is an int, so an absent field leaves 0 and a non-numeric value makes
        /// deserialization fail.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("TempoEmMinutosEnvioPing")]
        public int TempoEmMinutosEnvioPing { get; set; }
    }

    public class ValorParametroIntegracaoKmv
    {
        [Newtonsoft.Json.JsonProperty("BaseUrlToken")]
        public string BaseUrlToken { get; set; }
        [Newtonsoft.Json.JsonProperty("ClientId")]
        public string ClientId { get; set; }
        [Newtonsoft.Json.JsonProperty("ClientSecret")]
        public string ClientSecret { get; set; }
        [Newtonsoft.Json.JsonProperty("BaseUrlCheckIn")]
        public string BaseUrlCheckIn { get; set; }
        [Newtonsoft.Json.JsonProperty("BaseUrlCheckOut")]
        public string BaseUrlCheckOut { get; set; }
        [Newtonsoft.Json.JsonProperty("BaseUrlCancel")]
        public string BaseUrlCancel { get; set; }
        [Newtonsoft.Json.JsonProperty("BaseUrlSignup")]
        public string BaseUrlSignup { get; set; }
    }

    public class ValorParametroIntegracaoAbasteceAi
    {
        [Newtonsoft.Json.JsonProperty("BaseUrlToken")]
        public string BaseUrlToken { get; set; }
        [Newtonsoft.Json.JsonProperty("BaseUrlAbasteceAi")]
        public string BaseUrlAbasteceAi { get; set; }
        [Newtonsoft.Json.JsonProperty("BaseUrlSignup")]
        public string BaseUrlSignup { get; set; }
        [Newtonsoft.Json.JsonProperty("ClientId")]
        public string ClientId { get; set; }
        [Newtonsoft.Json.JsonProperty("ClientSecret")]
        public string ClientSecret { get; set; }
    }

    /// <summary>
    /// Parceiros stays null when the JSON omits the field, so loops over it need a null check as
    /// well as handling for an empty list.
    /// </summary>
    public class ValorParametroIntegracaoSmartPOS
    {
        [Newtonsoft.Json.JsonProperty("Parceiros")]
        public System.Collections.Generic.List<ParceirosSmartPOS> Parceiros { get; set; }
    }

    public class ParceirosSmartPOS
    {
        [Newtonsoft.Json.JsonProperty("Usuario")]
        public string Usuario { get; set; }
        [Newtonsoft.Json.JsonProperty("Senha")]
        public string Senha { get; set; }
    }

    /// <summary>
    /// The JSON and C# names differ: Id reads "MensagemId", Texto reads "mensagem" and UrlMaisInfo
    /// reads "link". Match any payload change against the attribute strings, not the property
    /// names.
    /// </summary>
    public class Mensagem
    {
        [Newtonsoft.Json.JsonProperty("MensagemId")]
        public int Id { get; set; }
        [Newtonsoft.Json.JsonProperty("assunto")]
        public string Assunto { get; set; }
        [Newtonsoft.Json.JsonProperty("mensagem")]
        public string Texto { get; set; }
        [Newtonsoft.Json.JsonProperty("link")]
        public string UrlMaisInfo { get; set; }
    }

    public class PrazoLimiteCancelamentoNFCe
    {
        [Newtonsoft.Json.JsonProperty("UF")]
        public string UF { get; set; }
        [Newtonsoft.Json.JsonProperty("TempoLimite")]
        public string TempoLimite { get; set; }
    }

    /// <summary>
    /// Nothing here checks that DataInicio comes before DataFim or that NumCasas falls in any
    /// range; the values are kept as sent.
    /// </summary>
    public class NumeroCasasDecimaisCombustivel
    {
        [Newtonsoft.Json.JsonProperty("NumCasas")]
        public int NumCasas { get; set; }
        [Newtonsoft.Json.JsonProperty("DataInicio")]
        public string DataInicio { get; set; }
        [Newtonsoft.Json.JsonProperty("DataFim")]
        public string DataFim { get; set; }
    }

    /// <summary>
    /// This has the same UF/DataAtivacao shape as the untagged classes above, but with pinned JSON
    /// names and the IParametroDataAtivacaoPorUF interface, so code written against that interface
    /// can accept it.
    /// </summary>
    public class ValorParametroDataAtivacaoPorUF : IParametroDataAtivacaoPorUF
    {
        [Newtonsoft.Json.JsonProperty("UF")]
        public string UF { get; set; }
        [Newtonsoft.Json.JsonProperty("DataAtivacao")]
        public string DataAtivacao { get; set; }
    }
}
