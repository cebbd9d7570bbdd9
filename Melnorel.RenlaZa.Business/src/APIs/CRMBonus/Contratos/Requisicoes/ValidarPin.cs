/*
 * Request body that sends a typed PIN together with the user_id it is checked for; both start as
 * empty strings, not null.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Requisicoes
{
	public class ValidarPin
	{
		public ValidarPin()
		{
			Pin = string.Empty;
			IdUsuario = string.Empty;
		}

		[JsonProperty("pin")]
		public string Pin { get; set; }

		[JsonProperty("user_id")]
		public string IdUsuario { get; set; }
	}
}
