/*
 * Carries a user_id, a request_pin flag and a text_pin string; a new instance has the flag off and
 * both strings empty.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base
{
	public class DadosPin
	{
		public DadosPin()
		{
			IdUsuario = string.Empty;
			SolicitarPin = false;
			TextoPin = string.Empty;
		}

		[JsonProperty("user_id")]
		public string IdUsuario { get; set; }

		[JsonProperty("request_pin")]
		public bool SolicitarPin { get; set; }

		[JsonProperty("text_pin")]
		public string TextoPin { get; set; }
	}
}
