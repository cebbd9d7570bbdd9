/*
 * Holds a manually entered sale: its number, series, emission date, customer document, total,
 * shift, point-of-sale number and item set. It uses the same reflective value equality as the
 * other entities here. Pagamento reads its emission date when no other document is linked.
 */
using System;
using System.Linq;
using System.Reflection;
using Iesi.Collections.Generic;

namespace Melnorel.RenlaZa.Data {
	public class VendaLancamentoManual {
		/// <summary>
		/// Itens starts as an empty, insertion-ordered set, so items can be added without a null
		/// check. Equals and GetHashCode never look at it.
		/// </summary>
		public VendaLancamentoManual() {
			Itens = new OrderedSet<ItemVendaLancamentoManual>();
		}

		public virtual int Id { get; set; }
		public virtual int Numero { get; set; }
		public virtual string Serie { get; set; }
		public virtual string SubSerie { get; set; }
		public virtual DateTime DataEmissao { get; set; }
		public virtual string CPF_CNPJ { get; set; }
		public virtual double ValorTotal { get; set; }
		public virtual short Turno { get; set; }
		public virtual short NumeroPDV { get; set; }
		public virtual ISet<ItemVendaLancamentoManual> Itens { get; set; }

		public virtual int HashCodePAFECF { get; set; }

		#region Sobrescrita de Métodos
		/// <summary>
		/// The compared fields are Id, Numero, Serie, SubSerie, DataEmissao, CPF_CNPJ, ValorTotal,
		/// Turno, NumeroPDV and HashCodePAFECF. Two sales that differ only in their items are
		/// equal.
		/// </summary>
		public override bool Equals(Object obj) {
			if (this == obj) {
				return true;
			}
			if (obj == null || obj.GetType() != this.GetType()) {
				return false;
			}

			var properties = this.GetType()
				.GetProperties(BindingFlags.Instance | BindingFlags.Public)
				.Cast<PropertyInfo>()
				.Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));


			foreach (var item in properties) {
				var value1 = item.GetValue(this, null);
				var value2 = item.GetValue(obj, null);

				if (value1 != null && value2 != null) {
					if (!value1.Equals(value2)) {
						return false;
					}
				} else {
					if ((value1 == null && value2 != null) || (value1 != null && value2 == null)) {
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// The hash text follows the property-name order: CPF_CNPJ first, then DataEmissao,
		/// HashCodePAFECF, Id and so on.
		/// </summary>
		public override int GetHashCode() {
			var properties = this.GetType()
				  .GetProperties(BindingFlags.Instance | BindingFlags.Public)
				  .Cast<PropertyInfo>()
				  .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
				  .OrderBy(p => p.Name);

			string items = string.Empty;
			object[] objArray = new object[properties.Count()];
			int i = 0;
			foreach (var item in properties) {
				items += "{" + i.ToString() + "}|";
				objArray[i] = item.GetValue(this, null);
				i++;
			}

			return string.Format(items, objArray).GetHashCode();
		}
		#endregion
	}
}
