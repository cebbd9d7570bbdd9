/*
 * Links a Pagamento to a Requisicao and a SubtipoPrazo, with reflection-based equality and hashing
 * over properties typed primitive, string, DateTime or TimeSpan. Only Id qualifies, so the three
 * navigation properties never affect either method.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class DetalhePagamentoNotaPrazo
    {
        public virtual int Id { get; set; }
        public virtual Pagamento Pagamento { get; set; }
        public virtual Requisicao Requisicao { get; set; }
        public virtual SubtipoPrazo SubTipoPrazo { get; set; }

        /// <summary>
        /// There is no Id check here, so any two instances of the same type with the same Id
        /// compare equal, including two with Id 0, whatever their Pagamento, Requisicao or
        /// SubTipoPrazo.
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
        /// Hashes the text of Id followed by "|", for example "12|" for Id 12, which matches Equals
        /// because Id is the only compared property.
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
