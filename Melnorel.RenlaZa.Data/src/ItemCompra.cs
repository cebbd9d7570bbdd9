/*
 * Holds quantities, prices and tax amounts for one line of a Compra, referencing either a Produto
 * or a Combustivel. A derived fiscal code is looked up through CacheDados for whichever reference
 * has a positive Id. Instances compare by value through reflection over public properties typed
 * primitive, string, DateTime or TimeSpan, so the references are skipped but CodigoFiscal is read.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
	public class ItemCompra
	{
		public virtual int Id { get; set; }
		public virtual Compra Compra { get; set; } 
		public virtual double Quantidade { get; set; }
		public virtual double QuantidadeTotalUnidades { get; set; }
		public virtual double ValorTotal { get; set; }
		public virtual double PrecoRetencao { get; set; }
		public virtual double ValorICMS { get; set; }
		public virtual double ValorICMSSubstituicaoTributaria { get; set; }
		public virtual double PrecoUnitario { get; set; }
		public virtual Produto Produto { get; set; }
		public virtual Combustivel Combustivel { get; set; }

		public virtual string CodigoFiscal
		{
			get
			{
				// Combustivel takes precedence when both are set. A reference with Id 0 or below
				// is passed over, so a Combustivel with Id 0 falls through to Produto.
				if (this.Combustivel != null && this.Combustivel.Id > 0)
					return CacheDados.ObterCodigoFiscalItem(Data.Enum.TiposEntidadeItemVenda.AbastecimentoAutomacao, this.Combustivel);
				else if (this.Produto != null && this.Produto.Id > 0)
					return CacheDados.ObterCodigoFiscalItem(Data.Enum.TiposEntidadeItemVenda.Produto, this.Produto);

				// Returned when neither reference is set with a positive Id.
				return string.Empty;
			}
		}

		#region Equals / GetHashCode
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj))
				return true;

			// Runtime types must match exactly.
			if (obj == null || obj.GetType() != this.GetType())
				return false;

			// CodigoFiscal is a string property, so every Equals and GetHashCode call runs its
			// getter and the CacheDados lookup.
			var properties = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
				 .Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)));

			foreach (var p in properties)
			{
				var thisValue = p.GetValue(this, null);
				var objValue = p.GetValue(obj, null);
				// Two nulls count as equal; one null fails.
				if (thisValue != null && objValue != null)
				{
					if (thisValue.Equals(objValue))
						continue;
					else
						return false;
				}
				else if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
					return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			// Sorted by name, CodigoFiscal is placeholder {0}, followed by Id and the numeric
			// fields.
			var properties = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
				.Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
				.OrderBy(p => p.Name);
			string formatString = string.Empty;

			var arrProps = new object[properties.Count()];
			short i = 0;
			foreach (var p in properties)
			{
				formatString += "{" + i + "}|";
				arrProps[i] = p.GetValue(this, null);
				i += 1;
			}

			// Hashes the joined text; empty CodigoFiscal formats as nothing before its separator.
			return string.Format(formatString, arrProps).GetHashCode();
		}
		#endregion
	}
}
