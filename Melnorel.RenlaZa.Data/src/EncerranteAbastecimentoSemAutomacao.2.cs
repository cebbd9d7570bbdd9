/*
 * Pairs an EncerranteFinal reading with an ItemVenda, and compares and hashes instances by
 * reflection. The reflection filter admits only primitive, string, DateTime and TimeSpan
 * properties, so Id and EncerranteFinal decide both Equals and GetHashCode, and ItemVenda decides
 * neither.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class EncerranteAbastecimentoSemAutomacao
    {
        public virtual int Id
        {
            get;
            set;
        }


        public virtual double EncerranteFinal
        {
            get;
            set;
        }



        public virtual ItemVenda ItemVenda
        {
            get;
            set;
        }



        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            if (obj == null || obj.GetType() != this.GetType()) return false;

            // GetType is the runtime type, so properties a subclass adds are compared too. Doubles
            // go through Equals, so 10.0 and 10.0000001 differ, while NaN equals NaN.
            foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] {
                typeof(string),
                typeof(DateTime), 
                typeof(TimeSpan)}.Contains(p.PropertyType)))
            {
                var valueThis = property.GetValue(this, null);
                var valueOther = property.GetValue(obj, null);

                // Boxed primitives are never null, so only string properties reach the null
                // branch. Two nulls count as equal.
                if (valueThis != null && valueOther != null)
                {
                    if (valueThis.Equals(valueOther))
                        continue;
                    else
                        return false;
                }
                else
                {
                    if ((valueThis == null && valueOther != null) || (valueThis != null && valueOther == null))
                        return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorting by name fixes the slot order (EncerranteFinal, then Id), so equal objects
            // produce equal text.
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] {
                typeof(string),
                typeof(DateTime), 
                typeof(TimeSpan)}.Contains(p.PropertyType)).OrderBy(p => p.Name);

            var format = String.Empty;
            var parms = new Object[properties.Count()];

            var i = 0;

            foreach (var prop in properties)
            {
                // With two properties the format becomes "{0}|{1}|". EncerranteFinal 1234.5 and Id
                // 7 then give "1234.5|7|", with the current culture's decimal separator, before
                // hashing.
                format += "{" + i + "}|";
                parms[i] = prop.GetValue(this, null);

                i += 1;
            }

            return String.Format(format, parms).GetHashCode();
        }
    }
}
