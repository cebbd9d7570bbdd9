/*
 * Links a Valor string to a PerfilBico and a Bico, and gives the type value semantics over Id and
 * Valor. The two reference properties fail the primitive, string, DateTime or TimeSpan filter and
 * are ignored. Equals and GetHashCode apply the same filter, so instances that Equals accepts
 * always produce one formatted string and one hash.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ValorPerfilBico
    {
        public virtual int Id { get; set; }
        public virtual string Valor { get; set; }
        public virtual PerfilBico PerfilBico { get; set; }
        public virtual Bico Bico { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj is null)
                return false;

            // The runtime types must match exactly: an object of a derived type fails even when
            // its values match.
            if (obj.GetType() != GetType())
                return false;

            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
               .Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
               new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in properties)
            {
                var value1 = property.GetValue(this, null);
                var value2 = property.GetValue(obj, null);

                if (value1 != null && value2 != null)
                {
                    if (!value1.Equals(value2))
                        return false;
                    else
                        continue;
                }

                // One side null and the other not means unequal. For example, Valor=null against
                // Valor="" returns false here.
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
                strHash += "{" + i.ToString() + "}|";
                oPropValue[i] = oProp.GetValue(this);
                i++;
            }

            // Id=2 with Valor="x" formats as "2|x|", and that string's own GetHashCode becomes the
            // result.
            return String.Format(strHash, oPropValue).GetHashCode();
        }
    }
}
