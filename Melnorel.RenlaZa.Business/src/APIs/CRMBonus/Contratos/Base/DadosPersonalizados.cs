/*
 * Holds one free-form custom parameter, nested under the customer's custom_data; it starts as an
 * empty string.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base
{
	public class DadosPersonalizados
	{
		public DadosPersonalizados()
		{
			ParametroPersonalizado = string.Empty;
		}

		[JsonProperty("custom_parameter")]
		public string ParametroPersonalizado { get; set; }
	}
}
