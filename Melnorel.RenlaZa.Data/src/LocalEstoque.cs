/*
 * Persisted stock location whose equality and hash are derived by reflection from its Id and
 * Descricao. The Cobertura reference is neither a primitive nor a string, so it plays no part in
 * either.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class LocalEstoque
    {
        public virtual int Id { get; set; }
        public virtual Cobertura Cobertura { get; set; }
        public virtual string Descricao { get; set; }

        /// <summary>
        /// Equal only for the exact same runtime type with matching Id and Descricao, where null
        /// equals null. Two locations under different Cobertura objects can therefore be equal.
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
        /// Joins the selected values in name order, Descricao then Id, as "{0}|{1}|". So Descricao
        /// "Tanque 1" with Id 2 hashes the text "Tanque 1|2|", and objects that are equal under
        /// Equals produce the same text.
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
