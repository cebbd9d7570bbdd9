/*
 * Login request body that sends the username and password under those JSON names; a new instance
 * holds empty strings, not nulls.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Requisicoes
{
	public class Autenticacao
	{
		[JsonProperty("username")]
		public string Usuario { get; set; }

		[JsonProperty("password")]
		public string Senha { get; set; }

		public Autenticacao()
		{
			this.Usuario = string.Empty;
			this.Senha = string.Empty;
		}
	}
}
