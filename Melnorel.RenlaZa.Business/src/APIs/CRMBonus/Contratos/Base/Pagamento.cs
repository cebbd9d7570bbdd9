/*
 * One payment line of a sale, written into the payments array of a bonus request.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base
{
	public class Pagamento
	{
		public Pagamento()
		{
			Id = string.Empty;
			IdSistema = string.Empty;
			NomeSistema = string.Empty;
			Tipo = string.Empty;
			Valor = 0;
			Parcelas = 0;
		}

		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("system_id")]
		public string IdSistema { get; set; }

		[JsonProperty("system_name")]
		public string NomeSistema { get; set; }

		[JsonProperty("type")]
		public string Tipo { get; set; }

		/// <summary>
		/// Value is a double, so amounts summed across payments can carry binary rounding; for
		/// example, 0.1 + 0.2 gives 0.30000000000000004.
		/// </summary>
		[JsonProperty("value")]
		public double Valor { get; set; }

		[JsonProperty("installments")]
		public int Parcelas { get; set; }
	}
}
