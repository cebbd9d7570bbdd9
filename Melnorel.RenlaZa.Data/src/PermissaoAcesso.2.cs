/*
 * Holds one access permission: a code and a description shown read-only in property grids, and an
 * editable Ativo flag. Equals and GetHashCode compare by reflection, and all three properties
 * qualify, so two permissions are equal only when code, description and flag all match.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class PermissaoAcesso
    {
        [ReadOnly(true)]
        public virtual string Codigo { get; set; }
        [ReadOnly(true)]
        public virtual string Descricao { get; set; }

        public virtual bool Ativo { get; set; }

        #region Sobrescrita de Métodos

        /// <summary>
        /// Strings are compared ordinally and case-sensitively, and a null Codigo equals only
        /// another null Codigo.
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
        /// The properties sort as Ativo, Codigo, Descricao, giving the format "{0}|{1}|{2}|". So
        /// Ativo true, Codigo "A1" and a null Descricao hash the string "True|A1||".
        /// </summary>
        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string formatString = string.Empty;
            var values = new object[properties.Count()];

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
