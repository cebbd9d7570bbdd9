/*
 * Stores a Valor string linked to a ParametroAtributoLogico and a Veiculo, and compares and hashes
 * instances by Id and Valor only. Reflection keeps the public properties typed primitive, string,
 * DateTime or TimeSpan, and the two reference properties are neither. Two instances pointing at
 * different Veiculo objects are therefore equal whenever Id and Valor match.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ValorParametroVeiculo
    {
        public virtual int Id { get; set; }
        public virtual string Valor { get; set; }
        public virtual ParametroAtributoLogico ParametroAtributoLogico { get; set; }
        public virtual Veiculo Veiculo { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj is null)
                return false;

            // The runtime types must be identical before any property is read.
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

                if (value1 == null && value2 != null || value1 != null && value2 == null)
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorted by name this gives Id then Valor. So Id=7 with Valor="ABC" turns "{0}|{1}|"
            // into "7|ABC|", and that string is hashed.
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

            // Equal instances produce the same string and so the same hash. Valor=null and
            // Valor="" both produce "7||" as well.
            return String.Format(strHash, oPropValue).GetHashCode();
        }
    }
}
