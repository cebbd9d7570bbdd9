/*
 * Records a fuel quantity bought into a tank on a given date and shift. Equality and hashing are
 * computed by reflection over properties typed primitive, string, DateTime or TimeSpan, so Tanque
 * and Combustivel are not compared.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class DistribuicaoCompraTanqueCombustivel
    {
        public virtual int Id { get; set; }
        public virtual Tanque Tanque { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual DateTime DataCompra { get; set; }
        public virtual short Turno { get; set; }
        public virtual double Quantidade { get; set; }

        /// <summary>
        /// Compares Id, DataCompra, Turno and Quantidade. Quantidade uses double equality, so
        /// amounts that differ in the last bit compare unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p =>
                    p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (PropertyInfo property in properties)
            {
                var val1 = property.GetValue(this, null);
                var val2 = property.GetValue(obj, null);
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                        return false;
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Name order gives DataCompra, Id, Quantidade, Turno. With Id 3, Quantidade 1500.5 and
        /// Turno 2 under a decimal-comma culture, the formatted date is followed by "|3|1500,5|2|".
        /// </summary>
        public override int GetHashCode()
        {
            var props = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p =>
                    p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var hash = string.Empty;
            var values = new object[props.Count()];
            var i = 0;
            foreach (var prop in props)
            {
                hash += "{" + i + "}|";
                values[i++] = prop.GetValue(this, null);
            }

            return string.Format(hash, values).GetHashCode();
        }
    }
}
