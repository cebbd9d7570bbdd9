/*
 * Persisted record with an id, a code and a description. Its equality and hash are computed by
 * reflection over its public primitive, string, DateTime and TimeSpan properties.
 */
using System;
using System.Reflection;
using System.Linq;


namespace Melnorel.RenlaZa.Data
{
    public class ListaServicos
    {
        public virtual int Id { get; set; }
        public virtual string Codigo { get; set; }
        public virtual string Descricao { get; set; }

        /// <summary>
        /// Two objects are equal only when they share the exact runtime type and every such
        /// property matches, Id included; a property that is null on both sides counts as a match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo property in properties.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object thisValue = property.GetValue(this, null);
                object thatValue = property.GetValue(obj, null);

                if (thisValue != null && thatValue != null)
                {
                    if (!thisValue.Equals(thatValue))
                        return false;
                }
                else if (thisValue == null && thatValue == null)
                {
                    // OK, both values are null.
                }
                else
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Builds one string from the property values in name order and hashes it. Example: Codigo
        /// "01", Descricao "Lavagem" and Id 5 give the format "{0}|{1}|{2}|" and the text
        /// "01|Lavagem|5|"; a null value becomes empty text.
        /// </summary>
        public override int GetHashCode()
        {
            var keys = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            string format = string.Empty;
            object[] values = new object[keys.Count()];
            int i = 0;
            foreach (var k in keys)
            {
                format += "{" + i + "}|";
                values[i] = k.GetValue(this, null);
                i++;
            }

            var hashCode = string.Format(format, values).GetHashCode();
            return hashCode;
        }
    }
}
