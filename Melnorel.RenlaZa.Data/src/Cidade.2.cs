/*
 * Cidade holds a city's id, code, name, state and country, and compares and hashes instances by
 * the values of their public primitive, string, DateTime and TimeSpan properties, which it finds
 * by reflection on each call. Pais is a reference-typed property, so it takes no part in Equals or
 * GetHashCode.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Cidade
    {
        public virtual int Id { get; set; }
        public virtual int Codigo { get; set; }
        public virtual string Nome { get; set; }
        public virtual string UF { get; set; }
        public virtual Pais Pais { get; set; }

        #region Sobre sobreposição de hashcode/equals
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            // Only Id, Codigo, Nome and UF pass this filter, so two cities with equal fields but
            // different Pais compare equal.
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in properties)
            {
                var val1 = property.GetValue(this, null);
                var val2 = property.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    if (val1.Equals(val2))
                        continue;
                    else
                        return false;
                }

                // Reached only when at least one value is null; two null strings, such as both
                // Nome values null, fall through and count as equal.
                if (val1 == null && val2 != null || val1 != null && val2 == null)
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            var props = this.GetType()
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);
            string format = string.Empty;

            object[] values = new object[props.Count()];
            int idx = 0;
            foreach (var prop in props)
            {
                // For Codigo=10, Id=1, Nome="Campinas", UF="SP", sorting by name gives the format
                // "{0}|{1}|{2}|{3}|" and the text "10|1|Campinas|SP|"; a null Nome formats as an
                // empty slot.
                format += "{" + idx + "}|";
                values[idx] = prop.GetValue(this, null);
                ++idx;
            }

            return (string.Format(format, values).GetHashCode());
        } 
        #endregion
    }
}
