/*
 * Compares and hashes PDV instances by value through reflection. The public properties typed
 * primitive, string, DateTime or TimeSpan are Id, Descricao, Ativo, DataHoraUltimaVenda and
 * ResponsavelFechamentoEncerrantes, and Cobertura is left out of both methods. Equality needs the
 * same runtime type plus equal values in each of those five.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class PDV
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual bool Ativo { get; set; }
        public virtual Cobertura Cobertura { get; set; }
        public virtual DateTime DataHoraUltimaVenda { get; set; }
        public virtual bool ResponsavelFechamentoEncerrantes { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj is null)
                return false;

            if (obj.GetType() != GetType())
                return false;

            // The order returned by GetProperties does not matter here, because each property is
            // compared on its own.
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
               .Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
               new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in properties)
            {
                var value1 = property.GetValue(this, null);
                var value2 = property.GetValue(obj, null);

                // The values come back boxed, so Equals compares by value: a DateTime by its ticks
                // and a string by its characters.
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
                // With the five properties in name order, the format becomes
                // "{0}|{1}|{2}|{3}|{4}|". Ativo=true yields "True" first, and DataHoraUltimaVenda
                // is written in the current culture, because no format provider is passed.
                strHash += "{" + i.ToString() + "}|";
                oPropValue[i] = oProp.GetValue(this);
                i++;
            }

            // The hash changes whenever any of these properties changes, so an instance should not
            // be modified while it is a key in a hashed collection.
            return String.Format(strHash, oPropValue).GetHashCode();
        }
    }
}
