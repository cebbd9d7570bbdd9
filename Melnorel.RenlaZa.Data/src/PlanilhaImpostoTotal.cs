/*
 * Describes a tax rate sheet by Chave, Versao, Fonte, UF and a validity period from
 * DataVigenciaInicio to DataVigenciaFim. It gives the sheet value equality over all of these plus
 * Id, each of which is a string, int or DateTime. Equals stops at the first property that differs.
 * GetHashCode formats every property into one pipe-separated string and hashes that.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
	//----------------------------------------------------------------------------
	public class PlanilhaImpostoTotal
	{
		//------------------------------------------------------------------------

		public virtual int			Id						{ get; set; }
		public virtual string		Chave					{ get; set; }
		public virtual string		Versao					{ get; set; }
		public virtual string		Fonte					{ get; set; }
		/// <summary>
		/// The class accepts any pair of dates, including a start later than the end. When unset,
		/// both dates are DateTime.MinValue.
		/// </summary>
		public virtual DateTime		DataVigenciaInicio		{ get; set; }
		public virtual DateTime		DataVigenciaFim			{ get; set; }
		public virtual string		UF						{ get; set; }

		//------------------------------------------------------------------------
		public override bool Equals(object obj)
		{
			PropertyInfo[] oPropriedades;

			if (ReferenceEquals(this, obj))
				return true;

			if ((obj == null) || (obj.GetType() != GetType()))
				return false;

			oPropriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
			foreach (PropertyInfo oPropriedade in oPropriedades.Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))))
			{
				object oPropriedadeValorThis = oPropriedade.GetValue(this, null);
				object oPropriedadeValorObj = oPropriedade.GetValue(obj, null);

				if (oPropriedadeValorThis != null && oPropriedadeValorObj != null)
				{
					// DateTime.Equals compares ticks only. Two dates with the same ticks but a
					// different DateTimeKind therefore count as equal.
					if (!oPropriedadeValorThis.Equals(oPropriedadeValorObj))
						return false;
				}
				else if ((oPropriedadeValorThis == null && oPropriedadeValorObj != null) || (oPropriedadeValorThis != null && oPropriedadeValorObj == null))
					return false;
			}

			return true;
		}

		//------------------------------------------------------------------------
		public override int GetHashCode()
		{
			var oPropriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
				.Cast<PropertyInfo>()
				.Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
				.OrderBy(p => p.Name);

			var oFormatoObjeto = string.Empty;
			var oValores = new object[oPropriedades.Count()];
			int iIndice = 0;

			// Dates are formatted with the current culture's default pattern, which drops
			// fractions of a second. Dates that differ only in milliseconds hash alike, while
			// Equals still tells them apart.
			foreach (var oPropriedade in oPropriedades)
			{
				oFormatoObjeto += "{" + iIndice + "}" + "|";
				oValores[iIndice] = oPropriedade.GetValue(this, null);
				iIndice++;
			}

			return string.Format(oFormatoObjeto, oValores).GetHashCode();
		}
		//------------------------------------------------------------------------
	}
	//----------------------------------------------------------------------------
}
