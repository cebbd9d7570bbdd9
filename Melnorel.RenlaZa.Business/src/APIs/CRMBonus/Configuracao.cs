/*
 * Reads the loyalty-bonus service settings from JSON. The keys UrlCRMBonus and UrlAuth map onto
 * the base Url and Url2, and authentication is left out of serialization.
 */
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Respostas;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus
{
	public class Configuracao : APIs.Base.Configuracao
	{
		[JsonProperty("UrlCRMBonus")]
		public new string Url
		{
			get => base.Url;
			set => base.Url = value;
		}

		[JsonProperty("UrlAuth")]
		public new string Url2
		{
			get => base.Url2;
			set => base.Url2 = value;
		}

		[JsonIgnore]
		public Autenticacao Autenticacao { get; set; }
	}
}
