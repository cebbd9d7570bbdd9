/*
 * Ties a Valor string to a PerfilCombustivel and a Combustivel, and compares instances by Id and
 * Valor alone. Reflection chooses these as the public properties typed primitive, string, DateTime
 * or TimeSpan. Equals walks them in any order and stops at the first mismatch. GetHashCode sorts
 * them by name, formats their values into one string and hashes that string.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ValorPerfilCombustivel
    {
        public virtual int Id { get; set; }
        public virtual string Valor { get; set; }
        public virtual PerfilCombustivel PerfilCombustivel { get; set; }
        public virtual Combustivel Combustivel { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj is null)
                return false;

            if (obj.GetType() != GetType())
                return false;

            // Reflection is redone on every call, and the array of accepted types is rebuilt for
            // each property tested.
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
               .Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
               new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in properties)
            {
                var value1 = property.GetValue(this, null);
                var value2 = property.GetValue(obj, null);

                // The values come back boxed, so an int Id is compared by value, not by reference.
                if (value1 != null && value2 != null)
                {
                    if (!value1.Equals(value2))
                        return false;
                    else
                        continue;
                }

                if (value1 == null && value2 != null || value1 != null && value2 == null)
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            string strHash = String.Empty;
            var oPropValue = new object[properties.Count()];
            var i = 0;
            foreach (var oProp in properties)
            {
                // Each pass appends one placeholder, such as "{1}|" on the second pass, which
                // matches oPropValue[1].
                strHash += "{" + i.ToString() + "}|";
                oPropValue[i] = oProp.GetValue(this);
                i++;
            }

            // The hash follows Id and Valor, so changing either while the instance is a HashSet
            // member or a dictionary key leaves it filed under its old hash.
            return String.Format(strHash, oPropValue).GetHashCode();
        }
    }
}
