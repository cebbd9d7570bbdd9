/*
 * Copies the total and the discount/surcharge fields of an ItemVenda into settable properties.
 * Changing these copies does not alter the item itself, while the item stays reachable through
 * ItemVenda.
 */
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;
using NHibernate.Linq;

namespace Melnorel.RenlaZa.Data
{
	public class ItemVendaSimulado
	{
		#region Propriedades

		public ItemVenda ItemVenda { get; set; }
		
		public double ValorRateadoDescontoAcrescimoSubtotal { get; set; }

		public double ValorDescontoAcrescimo { get; set; }

		public TiposDescontoAcrescimo TipoDescontoAcrescimo { get; set; }
		
		public double ValorTotal { get; set; }

		#endregion

		public ItemVendaSimulado (ItemVenda itemVenda)
		{
			this.ItemVenda = itemVenda;
			this.ValorRateadoDescontoAcrescimoSubtotal = itemVenda.ValorRateadoDescontoAcrescimoSubtotal;
			this.ValorDescontoAcrescimo = itemVenda.ValorDescontoAcrescimo;
			this.TipoDescontoAcrescimo = itemVenda.TipoDescontoAcrescimo;
			this.ValorTotal = itemVenda.ValorTotal;
		}
	}
}
