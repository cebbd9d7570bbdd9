/*
 * Customer record sent with a PIN request, holding contact, birth, gender, document and custom
 * category data. Every string starts empty and the nested custom data object is created up front,
 * so on a new instance custom_data is an object rather than null.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base
{
	public class Cliente
	{
		public Cliente()
		{
			CodigoPais = 0;
			Nome = string.Empty;
			Telefone = string.Empty;
			Email = string.Empty;
			DataNascimento = string.Empty;
			Genero = string.Empty;
			TipoDocumento = string.Empty;
			NumeroDocumento = string.Empty;
			CategoriaPersonalizada = string.Empty;
			this.DadosPersonalizados = new DadosPersonalizados();
		}

		[JsonProperty("country_code")]
		public int CodigoPais { get; set; }

		[JsonProperty("name")]
		public string Nome { get; set; }

		[JsonProperty("phone")]
		public string Telefone { get; set; }

		[JsonProperty("email")]
		public string Email { get; set; }

		/// <summary>
		/// The birth date is a plain string; no format is enforced here.
		/// </summary>
		[JsonProperty("birth")]
		public string DataNascimento { get; set; }

		[JsonProperty("gender")]
		public string Genero { get; set; }

		[JsonProperty("document_type")]
		public string TipoDocumento { get; set; }

		[JsonProperty("document_number")]
		public string NumeroDocumento { get; set; }

		[JsonProperty("category_custom")]
		public string CategoriaPersonalizada { get; set; }

		[JsonProperty("custom_data")]
		public DadosPersonalizados DadosPersonalizados{ get; set; }
	}
}
