/*
 * Represents a card brand with a description and its SEFAZ brand code. ToString returns the
 * description for display, and value equality by reflection covers Id, Descricao and
 * Cod_Bandeira_Sefaz.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class BandeiraCartao
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual int Cod_Bandeira_Sefaz { get; set; }



        /// <summary>
        /// Returns null when Descricao is unset.
        /// </summary>
        public override string ToString()
        {
            return Descricao;
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            // All three properties must match. Descricao is compared through string.Equals, which
            // is ordinal and case-sensitive, so descriptions that differ only in case make two
            // brands unequal.
            foreach (var property in properties.Cast<PropertyInfo>().Where(p =>
                p.PropertyType.IsPrimitive
                || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan), }.Contains(p.PropertyType)))
            {
                var value = property.GetValue(this, null);
                var outro = property.GetValue(obj, null);
                if (value != null && outro != null)
                {
                    if (!value.Equals(outro))
                        return false;
                }
                else if ((value == null && outro != null) || (value != null && outro == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Ordered by name, the hash text is Cod_Bandeira_Sefaz, Descricao and Id, each
            // followed by a bar, so code 3, "Credito" and Id 10 give "3|Credito|10|". A null
            // Descricao formats as empty.
            var properties = from p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan), }.Contains(p.PropertyType)
                             orderby p.Name
                             select p;

            var format = string.Empty;
            var list = new object[properties.Count()];
            var index = 0;
            foreach (var property in properties)
            {
                format += $"{{{index}}}|";
                list[index] = property.GetValue(this, null);
                index++;
            }

            return string.Format(format, list).GetHashCode();
        }
    }
}
