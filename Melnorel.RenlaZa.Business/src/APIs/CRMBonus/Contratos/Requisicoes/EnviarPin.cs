/*
 * Request body for sending a PIN to a customer: the customer record, the sale's gross value and
 * its items, which here are plain Item rather than ItemBonus.
 */
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Requisicoes
{
	public class EnviarPin
	{
		public EnviarPin()
		{
			this.Cliente = new Base.Cliente();
			ValorBruto = 0;
			this.Itens = new List<Item>();
		}

		[JsonProperty("customer")]
		public Base.Cliente Cliente { get; set; }

		[JsonProperty("gross_value")]
		public double ValorBruto { get; set; }

		[JsonProperty("items")]
		public List<Item> Itens { get; set; }
	}
}
