/*
 * Holds terminal settings: a store name, a description of the automation endpoint (URL, provider,
 * name and version), and integrator timeouts. The constructors create the nested objects in
 * advance, so a new SettingsAuttar can be followed down to Integrator.TimeOuts.GetTaxReceipt
 * without null checks. This also means a section missing from the JSON stays an empty object
 * rather than null.
 */
namespace Melnorel.RenlaZa.POSWiFi.Business.Auttar
{
    using Newtonsoft.Json;

    #region NFC-e e SAT-e
    /// <summary>
    /// Reponsável pelas configurações do Auttar
    /// </summary>
    public class SettingsAuttar
    {
        /// <summary>
        /// Nome da Loja
        /// </summary>
        [JsonProperty("store_name")]
        public string StoreName { get; set; }

        /// <summary>
        /// Configurações de Automação
        /// </summary>
        [JsonProperty("automation")]
        public Automation Automation { get; set; }

		/// <summary>
        /// Configurações de Integração
        /// </summary>
        [JsonProperty("integrator")]
        public Integrator Integrator { get; set; }

        /// <summary>
        /// Seta os valores padrões
        /// </summary>
        public SettingsAuttar()
        {
            // Both nested objects exist before any properties are assigned. Code that reads
            // Automation.Url or Integrator.TimeOuts on fresh settings therefore gets a null string
            // or a default value, not a NullReferenceException.
            this.Automation = new Automation();
			this.Integrator = new Integrator();
        }
    }

	/// <summary>
    /// Reponsável pelas configurações da automação
    /// </summary>
    public class Automation
    {
        /// <summary>
        /// URL do Automação
        /// </summary>
        [JsonProperty("url")]
        public string Url { get; set; }

		/// <summary>
        /// Informações do Provider
        /// </summary>
        [JsonProperty("provider")]
        public string Provider { get; set; }

		/// <summary>
        /// Informações do Name
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

		/// <summary>
        /// Informações da Versão
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }
    }
	
	/// <summary>
    /// Classe que controla assuntos pertinentes a integração do Caixa Fácil com o Auttar
    /// </summary>
    public class Integrator
    {
        /// <summary>
        /// Tempo de Resposta de Timeouts do Auttar
        /// </summary>
        [JsonProperty("timeouts")]
        public TimeOuts TimeOuts { get; set; }

        /// <summary>
        /// Seta os valores default
        /// </summary>
        public Integrator()
        {
            // TimeOuts is created here as well, so GetTaxReceipt reads 0 until it is assigned or
            // filled from the "get_tax_receipt" key.
            this.TimeOuts = new TimeOuts();
        }
    }

    /// <summary>
    /// Informa sobre os Timeouts do Auttar
    /// </summary>
    public class TimeOuts
    {
        /// <summary>
        /// Quantidades de Segundos até o timeout de DFE
        /// </summary>
        [JsonProperty("get_tax_receipt")]
        public int GetTaxReceipt { get; set; }
    }
    #endregion
}
