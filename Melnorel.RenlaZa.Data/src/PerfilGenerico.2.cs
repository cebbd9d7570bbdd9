/*
 * Extends PerfilLogico with a set of ValorPerfil values. Equality and hashing reflect over the
 * runtime type's public properties, so scalar properties inherited from PerfilLogico are compared
 * as well. The Valores set is ignored because it is not a primitive, string, DateTime or TimeSpan,
 * so two profiles with the same scalars but different values are equal.
 */
using Iesi.Collections.Generic;

using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class PerfilGenerico : PerfilLogico
    {
        public virtual ISet<ValorPerfil> Valores { get; set; }

        #region Sobrescrita de Métodos

        /// <summary>
        /// Only the exact runtime type matches, so a PerfilLogico and a PerfilGenerico holding the
        /// same data are never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(ReferenceEquals(this, obj))
                return true;
            if(obj == null || obj.GetType() != GetType())
                return false;

            foreach(var propertyInfo in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object a = propertyInfo.GetValue(this, null);
                object b = propertyInfo.GetValue(obj, null);

                if(a != null && b != null)
                {
                    if(a.Equals(b))
                        continue;
                    return false;
                }

                if((a == null && b != null) || (a != null && b == null))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Hashes the same property set as Equals, formatted in name order into one string.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string formatString = string.Empty;
            var values            = new object[properties.Count()];

            int i = 0;
            foreach(var pi in properties)
            {
                formatString += "{" + i + "}|";
                values[i]     = pi.GetValue(this, null);
                i++;
            }
            return string.Format(formatString, values).GetHashCode();
        }

        #endregion
    }
}
