/*
 * Session renewal request body; Token is written to JSON as refresh_token and starts as an empty
 * string.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Requisicoes
{
	public class RenovarAutenticacao
	{
		[JsonProperty("refresh_token")]
		public string Token { get; set; }

		public RenovarAutenticacao()
		{
			Token = string.Empty;
		}
	}
}
