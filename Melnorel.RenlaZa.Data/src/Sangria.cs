/*
 * Holds a cash withdrawal that extends MovimentoCaixa with a withdrawal type, a collection link,
 * an origin receipt id and a sangria kind. Equality and hashing use reflection over every public
 * property of primitive, string, DateTime or TimeSpan type, including inherited ones.
 */
using System;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
	public class Sangria : MovimentoCaixa
	{
		/// <summary>
		/// References to TipoRetirada and ColetaSangria are not compared, so two withdrawals that
		/// differ only in these still count as equal.
		/// </summary>
		public virtual TipoRetirada TipoRetirada { get; set; }
		public virtual ColetaSangria ColetaSangria { get; set; }
		public virtual int IdReciboQuitacaoOrigem { get; set; }
		public virtual int HashCodePAFECF { get; set; }

		public virtual TipoSangria TipoSangria { get; set; }

		/// <summary>
		/// Short mirror of TipoSangria, and the means by which that enum takes part in Equals and
		/// GetHashCode. Casting back to the enum does not check that the value is defined.
		/// </summary>
		public virtual short TipoSangriaNumerico
		{
			get { return (short)TipoSangria; }
			set { TipoSangria = (TipoSangria)value; }
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;
			if ((obj == null) || (obj.GetType() != GetType()))
				return false;
			PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
			foreach (PropertyInfo p in (from p in properties.Cast<PropertyInfo>()
										where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
										select p))
			{
				object val1 = p.GetValue(this, null);
				object val2 = p.GetValue(obj, null);

				if (val1 != null && val2 != null)
				{
					if (!val1.Equals(val2))
						return false;
				}
				else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
					return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			var fields = from p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
						 where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
						 orderby p.Name
						 select p;

			string identifierPattern = string.Empty;

			object[] objs = new object[fields.Count()];

			int indexProp = 0;
			foreach (var prop in fields)
			{
				// The properties are sorted by name, so the order is HashCodePAFECF,
				// IdReciboQuitacaoOrigem, TipoSangriaNumerico and the inherited names mixed in
				// alphabetically.
				identifierPattern += "{" + indexProp + "}" + "|";
				objs[indexProp] = prop.GetValue(this, null);

				indexProp++;
			}

			return string.Format(identifierPattern, objs).GetHashCode();
		}

	}
}
