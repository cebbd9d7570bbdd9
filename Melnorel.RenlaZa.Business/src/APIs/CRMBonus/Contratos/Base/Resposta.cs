/*
 * Base response with a status flag and a message; until JSON fills it, a new instance reads false
 * with an empty message.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base
{
	public class Resposta
	{
		public Resposta()
		{
			Status = false;
			Mensagem = string.Empty;
		}

		[JsonProperty("status")]
		public bool Status { get; set; }

		[JsonProperty("message")]
		public string Mensagem { get; set; }
	}
}
