/*
 * Records that a Usuario may perform one operation, named by a TiposOperacaoPermissaoUsuario type
 * and an integer identifier, and compares records by value through reflection. Only primitive,
 * string, DateTime and TimeSpan properties take part, which leaves Id, TipoOperacaoNumerico and
 * IdentificadorOperacao.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
	//----------------------------------------------------------------------------
	public class PermissaoUsuarioOperacao
	{
		//------------------------------------------------------------------------
		public virtual int Id { get; set; }
		/// <summary>
		/// Usuario is neither compared nor hashed. Two records for different users with the same
		/// Id, type and identifier are therefore equal.
		/// </summary>
		public virtual Usuario Usuario { get; set; }
		public virtual Melnorel.RenlaZa.Data.Enum.TiposOperacaoPermissaoUsuario TipoOperacao { get; set; }
		/// <summary>
		/// Casts the enum to short and back, and the setter accepts any short, including one with
		/// no named member. An enum type is not primitive, so this property is the only way
		/// TipoOperacao enters equality and hashing.
		/// </summary>
		public virtual short TipoOperacaoNumerico 
		{
			get { return (short)TipoOperacao; } 
			set { TipoOperacao = (Melnorel.RenlaZa.Data.Enum.TiposOperacaoPermissaoUsuario)value; } 
		}

		
		public virtual int IdentificadorOperacao { get; set; }
		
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
			// Name order gives Id, IdentificadorOperacao, TipoOperacaoNumerico. With Id 1,
			// identifier 40 and type 2, the hashed string is "1|40|2|".
			var oPropriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
				.Cast<PropertyInfo>()
				.Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
				.OrderBy(p => p.Name);

			var oFormatoObjeto = string.Empty;
			var oValores = new object[oPropriedades.Count()];
			int iIndice = 0;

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
