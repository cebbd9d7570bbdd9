/*
 * Gives a record of Id and Descricao value equality by reflection. Equals and GetHashCode use
 * every public property typed as primitive, string, DateTime or TimeSpan, which here means both
 * properties.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class SubtipoPrazo
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            // This requires the exact runtime type, so a derived-type instance never equals a base
            // instance with the same values.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            PropertyInfo[] properties = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo thisProperty in properties.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object thisValue = thisProperty.GetValue(this, null);
                object objValue = thisProperty.GetValue(obj, null);

                if ((thisValue != null && objValue != null))
                {
                    if (!thisValue.Equals(objValue))
                    {
                        return false;
                    }
                }
                else if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
                {
                    // If exactly one side is null the records are unequal; if both are null, the
                    // loop falls through and counts it as a match for that property.
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var format = String.Empty;
            var values = new object[properties.Count()];
            var i = 0;

            foreach (var property in properties)
            {
                format += "{" + i + "}|";
                values[i] = property.GetValue(this, null);
                i++;
            }

            // Sorting by name puts Descricao before Id, so the format is "{0}|{1}|". Descricao
            // "Prazo" with Id 3 hashes the text "Prazo|3|", and a null Descricao gives "|3|".
            return String.Format(format, values).GetHashCode();
        }
    }
}
