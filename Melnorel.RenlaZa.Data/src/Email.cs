/*
 * Holds an e-mail address with its owner Pessoa, a note and four flags that mark which documents
 * are sent to it. Equality and hash code are computed by reflection over its simple values.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
	public class Email
	{
		#region Members

		public virtual Int32 Id
		{ get; set; }

		public virtual String EnderecoEmail
		{ get; set; }

		public virtual Pessoa Pessoa
		{ get; set; }
		
		public virtual String Observacao
		{ get; set; }

		public virtual Boolean EmailUsadoParaEnvioNFe
		{ get; set; }

		public virtual Boolean EmailUsadoParaEnvioBoleto
		{ get; set; }

		public virtual Boolean EmailUsadoParaEnvioFechamento
		{ get; set; }

		public virtual Boolean EmailUsadoParaEnvioCupomFiscal
		{ get; set; } 

		#endregion

		#region Equals / GetHashCode

		public override bool Equals(object obj)
		{
			#region Igualdade baseando em todas as propriedades usando Reflectioon
			if (this == obj)
				return true;

			if (obj == null || obj.GetType() != this.GetType())
				return false;

			PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

			// The address, the note, the Id and all four boolean flags are compared. The Pessoa
			// reference is skipped, so the same values under different owners compare equal.
			foreach (PropertyInfo prop in props.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
			{
				object thisValue = prop.GetValue(this, null);
				object thatValue = prop.GetValue(obj, null);

				// Two null values, for example two missing Observacao notes, count as equal. A
				// null on only one side makes the records unequal.
				if (thisValue != null && thatValue != null)
				{
					if (!thisValue.Equals(thatValue))
						return false;
				}
				else if (!(thisValue == null && thatValue == null) && (thisValue != null || thatValue != null))
					return false;
			}
			#endregion

			return true;
		}

		public override int GetHashCode()
		{
			#region HashCode baseando em todas as propriedades usando Reflectioon
			PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
			// Sorting by name makes the seven values always appear in the same order in the
			// formatted string.
			var filtered = from p in props.Cast<PropertyInfo>()
						   where p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
						   orderby p.Name
						   select p;

			String results = String.Empty;
			Object[] objs = new Object[filtered.Count()];

			int i = 0;

			foreach (PropertyInfo prop in filtered)
			{
				results += "{" + i + "}|";
				objs[i] = prop.GetValue(this, null);
				i++;
			}

			// Booleans are formatted as True or False and nulls as empty text. Toggling any flag
			// therefore changes the hash.
			int hc = String.Format(results, objs).GetHashCode();

			return hc;
			#endregion
		}
		#endregion
	}
}
