/*
 * Holds a Valor string tied to a PerfilGenerico, a PDV and a PDA. It defines equality and hashing
 * over the public properties typed primitive, string, DateTime or TimeSpan, which here reduces to
 * Id and Valor. Both methods ignore the PerfilGenerico, PDV and PDA links, so PDV's own value
 * equality plays no part here.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ValorPerfil
    {
        public virtual int Id { get; set; }
        public virtual string Valor { get; set; }
        public virtual PerfilGenerico PerfilGenerico { get; set; }
        public virtual PDV PDV { get; set; }
        public virtual PDA PDA { get; set; }

        public override bool Equals(object obj)
        {
            // The same reference is equal at once, which also skips the reflection below.
            if (ReferenceEquals(this, obj))
                return true;

            if (obj is null)
                return false;

            if (obj.GetType() != GetType())
                return false;

            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
               .Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
               new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in properties)
            {
                var value1 = property.GetValue(this, null);
                var value2 = property.GetValue(obj, null);

                // The comparison stops at the first differing property. The scan order does not
                // affect the result.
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
            // The array has one slot per selected property, two here, filled in name order: Id,
            // then Valor.
            var oPropValue = new object[properties.Count()];
            var i = 0;
            foreach (var oProp in properties)
            {
                strHash += "{" + i.ToString() + "}|";
                oPropValue[i] = oProp.GetValue(this);
                i++;
            }

            return String.Format(strHash, oPropValue).GetHashCode();
        }
    }
}
