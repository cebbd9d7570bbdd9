/*
 * Holds a field name and value pair tied to a Computador, with value equality computed by
 * reflection. Equals and GetHashCode both look only at public properties whose type is primitive,
 * string, DateTime or TimeSpan, so Campo and Valor take part and the Computador reference does
 * not.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class AspectoComputador
    {
        public virtual string Campo { get; set; }
        public virtual string Valor { get; set; }
        public virtual Computador Computador { get; set; }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return (true);
            else if (obj == null || obj.GetType() != GetType())
                return (false);

            // The property set is read from the runtime type on every call, so properties added in
            // a subclass also take part.
            var instanceProps = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var prop in instanceProps)
            {
                object obj1Value = prop.GetValue(this, null);
                object obj2Value = prop.GetValue(obj, null);

                // A property that is null on both sides matches none of the branches and is
                // treated as equal.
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
            // Ordering by name fixes each value's position in the string, since GetProperties
            // returns properties in no guaranteed order.
            var properties = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string format = string.Empty;

            object[] values = new Object[properties.Count()];

            int counter = 0;

            foreach (var prop in properties)
            {
                // For two properties the format becomes "{0}|{1}|"; with Campo "cor" and Valor
                // null the hashed string is "cor||", as string.Format writes null as empty text.
                format += "{" + counter.ToString() + "}|";
                values[counter] = prop.GetValue(this, null);
                counter++;
            }

            return string.Format(format, values).GetHashCode();
        }     
    }
}
