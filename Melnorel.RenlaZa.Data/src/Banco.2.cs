/*
 * Represents a bank by Id and name, with equality and hashing built by reflection from its public
 * primitive, string, DateTime or TimeSpan properties, here Id and NomeBanco. Equals walks those
 * properties in pairs and GetHashCode hashes a delimited string of the same values, so instances
 * that are equal by Equals produce the same hash.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class Banco
    {
        public virtual int Id { get; set; }
        public virtual string NomeBanco { get; set; }

        public override bool Equals(object obj)
        {
            // The == here compares references, since the class defines no operator of its own.
            if (this == obj)
                return (true);
            else if (obj == null || obj.GetType() != GetType())
                return (false);

            var instanceProps = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var prop in instanceProps)
            {
                object obj1Value = prop.GetValue(this, null);
                object obj2Value = prop.GetValue(obj, null);

                // A mismatch, including null against non-null, returns false at once; null against
                // null counts as a match.
                if (obj1Value != null && obj2Value != null)
                {
                    if (!obj1Value.Equals(obj2Value))
                        return false;
                    else
                        continue;
                }
                else if (obj1Value == null && obj2Value != null)
                {
                    return false;
                }
                else if (obj1Value != null && obj2Value == null)
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string format = string.Empty;

            object[] values = new Object[properties.Count()];

            int counter = 0;

            foreach (var prop in properties)
            {
                // With Id 12 and NomeBanco "Central" the built string is "12|Central|".
                format += "{" + counter.ToString() + "}|";
                values[counter] = prop.GetValue(this, null);
                counter++;
            }

            return string.Format(format, values).GetHashCode();
        }
    }
}
