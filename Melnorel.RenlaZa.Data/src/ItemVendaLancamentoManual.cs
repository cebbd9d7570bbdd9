/*
 * Models one item of a manually entered sale, holding references to the product, service, nozzle,
 * fuel or automated fueling it came from, plus its quantity, price, total and tax data. Its fiscal
 * code, description and unit are read from whichever linked entity is filled, in a fixed priority
 * order. Equality is computed by reflection over every property of primitive, string, DateTime
 * or TimeSpan type, so these derived properties take part as well; hashing uses the writable ones
 * except Id.
 */
using System;
using System.Linq;
using System.Reflection;
using NHibernate.Criterion;
using NHibernate.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data {
	public class ItemVendaLancamentoManual {
		#region Propriedades

		public virtual int Id { get; set; }
		public virtual int NumeroItem { get; set; }
		public virtual Produto Produto { get; set; }
		public virtual Servico Servico { get; set; }
		public virtual Bico Bico { get; set; }
		public virtual Combustivel Combustivel { get; set; }
		public virtual AbastecimentoAutomacao Abastecimento { get; set; }
		public virtual AbastecimentoPendente AbastecimentoPendente { get; set; }
		public virtual double Quantidade { get; set; }
		public virtual double PrecoUnitario { get; set; }
		public virtual double ValorTotal { get; set; }
		public virtual VendaLancamentoManual VendaLancamentoManual { get; set; }
		public virtual TiposTributacaoItemVenda TipoTributacao { get; set; }
		/// <summary>
		/// Exposes the tax enum as a short, casting in both directions, so the same value can be
		/// read or written numerically.
		/// </summary>
		public virtual short TipoTributacaoNumerico {
			get { return (short) TipoTributacao; }
			set { TipoTributacao = (TiposTributacaoItemVenda) value; }
		}

		public virtual double PercentualImposto { get; set; }
		public virtual int HashCodePAFECF { get; set; }

		/// <summary>
		/// Falls back to DateTime.MinValue when the item is not yet attached to a sale, so reading
		/// it never throws.
		/// </summary>
		public virtual DateTime DataEmissao {
			get { return this.VendaLancamentoManual == null ? DateTime.MinValue : this.VendaLancamentoManual.DataEmissao; }
		}

		#endregion

		public ItemVendaLancamentoManual () {
		}

		/// <summary>
		/// Priority is product, then service, then manual fuel, then automated fueling. An Id above
		/// zero marks a filled entity. A fueling counts only when its ValorTotal is above zero, and
		/// then the code of its fuel is looked up. An item with none of these yields an empty
		/// string.
		/// </summary>
		public virtual string CodigoFiscal {
			get {
				if ((this.Produto != null) && (this.Produto.Id > 0))
					return CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Produto, this.Produto);
				else if ((this.Servico != null) && (this.Servico.Id > 0))
					return CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Servico, this.Servico);
				else if ((this.Combustivel != null) && (this.Combustivel.Id > 0))
					return CacheDados.ObterCodigoFiscalItem (TiposEntidadeItemVenda.AbastecimentoManual, this.Combustivel);
				else if ((Abastecimento != null) && (Abastecimento.ValorTotal > 0))
					return CacheDados.ObterCodigoFiscalItem (TiposEntidadeItemVenda.AbastecimentoAutomacao, Abastecimento.Combustivel);
				else
					return string.Empty;
			}
		}

		/// <summary>
		/// Follows the same priority order and the same conditions as CodigoFiscal, so the
		/// description always belongs to the entity whose fiscal code is returned.
		/// </summary>
		public virtual string Descricao {
			get {
				if ((this.Produto != null) && (this.Produto.Id > 0))
					return this.Produto.Descricao;
				else if ((this.Servico != null) && (this.Servico.Id > 0))
					return this.Servico.Descricao;
				else if ((this.Combustivel != null) && (this.Combustivel.Id > 0))
					return this.Combustivel.Descricao;
				else if ((Abastecimento != null) && (Abastecimento.ValorTotal > 0))
					return Abastecimento.Combustivel.Descricao;
				else
					return string.Empty;
			}
		}

		/// <summary>
		/// Checks fuel first, unlike the other lookups. A fuel with no Tipo defaults to "LT".
		/// Automated fueling is not consulted here, so an item with only a fueling returns an empty
		/// string.
		/// </summary>
		public virtual string SiglaUnidadeMedida {
			get { 
				if (this.Combustivel != null && this.Combustivel.Id > 0)
				    return this.Combustivel.Tipo != null ? this.Combustivel.Tipo.SiglaUnidadeMedida : "LT";
				else if ((this.Produto != null) && (this.Produto.Id > 0))
					return this.Produto.SiglaUnidadeMedida;
				else if ((this.Servico != null) && (this.Servico.Id > 0))
					return this.Servico.SiglaUnidadeMedida;
				else
					return string.Empty;
			}
		}

		/// <summary>
		/// False unless both the product and its ProdutoNivel1 are present and that level is
		/// flagged.
		/// </summary>
		public virtual bool AditivoReagente {
			get { return this.Produto != null && this.Produto.ProdutoNivel1 != null && this.Produto.ProdutoNivel1.AditivoReagente; }
		}

		public override bool Equals (object obj) {
			if (this == obj)
				return true;

			if (obj == null || obj.GetType () != GetType ())
				return false;

			// The filter keeps doubles, ints, shorts, bools, strings and dates, including computed
			// ones such as Descricao. Enum and entity references are left out, so TipoTributacao
			// is compared only through TipoTributacaoNumerico.
			var propriedades = GetType ().GetProperties ().Cast<PropertyInfo> ().Where (p => p.PropertyType.IsPrimitive || new Type[] { typeof (string), typeof (DateTime), typeof (TimeSpan) }.Contains (p.PropertyType));

			foreach (var propriedade in propriedades) {
				var valorInstancia = propriedade.GetValue (this, null);
				var valorObj = propriedade.GetValue (obj, null);

				// The else branch is reached only when this value is null, and it then fails if
				// the other value is not null.
				if (valorInstancia != null) {
					if (!valorInstancia.Equals(valorObj))
						return false;
				} else if (valorInstancia == null && valorObj != null || valorInstancia != null && valorObj == null)
					return false;
			}

			return true;
		}

		public override int GetHashCode () {
			// Properties are sorted by name so the composite string is built in a stable order.
			// For example, three properties give the format "{0}|{1}|{2}|". Null values format as
			// empty text, and doubles and dates follow the current culture. Id and the read-only
			// getters that read related entities are left out, so saving the item or editing a
			// product's description does not change the hash.
			var propriedades = GetType ().GetProperties ().Cast<PropertyInfo> ().Where (p => p.PropertyType.IsPrimitive || new Type[] { typeof (string), typeof (DateTime), typeof (TimeSpan) }.Contains (p.PropertyType)).Where (p => p.CanWrite && p.Name != "Id").OrderBy (p => p.Name);
			var format = string.Empty;
			var args = new object[propriedades.Count ()];

			var invariavel = 0;
			foreach (var propriedade in propriedades) {
				format += "{" + invariavel.ToString () + "}" + "|";
				args [invariavel] = propriedade.GetValue (this, null);

				invariavel++;
			}
				
			return string.Format (format, args).GetHashCode();
		}
	}
}
