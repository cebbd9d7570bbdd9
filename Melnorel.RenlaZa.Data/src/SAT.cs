/*
 * Holds one SAT record and gives it value equality by reflection. Equals and GetHashCode read
 * every public property typed as primitive, string, DateTime or TimeSpan, which covers all eight
 * here. Two records are equal only when Id, NumeroSerie, both activation codes, PDV, the bool
 * flag, CodigoVinculacaoACSAT and Origem all match. The hash comes from these mutable values, so
 * changing one while the object sits in a HashSet, or serves as a Dictionary key, leaves it filed
 * under its old hash.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class SAT
    {
        public virtual int Id { get; set; }
        public virtual string NumeroSerie { get; set; }
        public virtual string CodigoAtivacaoCriptografado { get; set; }
        public virtual string CodigoAtivacao { get; set; }
        public virtual int PDV { get; set; }
        public virtual bool AssociadoBeltaro { get; set; }
        public virtual string CodigoVinculacaoACSAT { get; set; }
        public virtual string Origem { get; set; }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null || obj.GetType() != this.GetType())
                return false;

            PropertyInfo[] properties = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo thisProperty in properties.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object thisValue = thisProperty.GetValue(this, null);
                object objValue = thisProperty.GetValue(obj, null);

                // Boxed ints and bools are never null, so they always take this branch; only the
                // strings can reach the null checks.
                if ((thisValue != null && objValue != null))
                {
                    // Strings compare ordinally and case-sensitively, so serials that differ only
                    // in letter case are unequal.
                    if (!thisValue.Equals(objValue))
                    {
                        return false;
                    }
                }
                else if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
                {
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

            return String.Format(format, values).GetHashCode();
        }
    }
}
