/*
 * Holds a description, a column count, a warning message, an active flag and a queue type. It
 * compares instances by value through reflection, and Equals and GetHashCode read only public
 * properties typed primitive, string, DateTime or TimeSpan.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
	public class FilaImpressao
	{
		public virtual int Id { get; set; }
		public virtual string Descricao { get; set; }
		public virtual int NumeroColunasImpressao { get; set; }
		public virtual string MensagemAvisoErro { get; set; }
		public virtual bool Ativa { get; set; }
		public virtual TiposFilaImpressao TipoFila { get; set; }
		/// <summary>
		/// Maps TipoFila to and from a short; any short is accepted on write, named
		/// TiposFilaImpressao member or not.
		/// </summary>
		public virtual short TipoFilaNumerico { get { return (short)this.TipoFila; } set { this.TipoFila = (TiposFilaImpressao)value; } }

		#region Equals / GetHashCode
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj))
				return true;

			// Runtime types must match exactly.
			if (obj == null || obj.GetType() != this.GetType())
				return false;

			// TipoFila is an enum and not primitive, so it is skipped, while TipoFilaNumerico and
			// the bool Ativa are compared.
			var properties = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
				 .Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)));

			foreach (var p in properties)
			{
				var thisValue = p.GetValue(this, null);
				var objValue = p.GetValue(obj, null);
				// Null against null passes; null against a value fails.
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
			// Sorted by name, Ativa is placeholder {0} and TipoFilaNumerico the last.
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

			return string.Format(formatString, arrProps).GetHashCode();
		}
		#endregion
	}
}
