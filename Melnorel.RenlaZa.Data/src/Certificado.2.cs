/*
 * Gives Certificado value equality: two instances are equal when they share a runtime type and
 * match in every public property typed as a primitive, string, DateTime or TimeSpan, which here
 * means Id, CertificadoEmpresa and Empresa. Equals and GetHashCode select those properties by
 * reflection on each call, so equal instances always hash alike.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Certificado
    {
        public virtual int Id { get; set; }
        public virtual string CertificadoEmpresa { get; set; }
        public virtual String Empresa { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj is null)
                return false;

            // The runtime types must match exactly, so an instance of a type derived from
            // Certificado never equals a plain Certificado, even when the values match.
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

                // Two nulls count as equal and fall through to the next property. A null on only
                // one side fails.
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
                // For Id=5, CertificadoEmpresa="A" and Empresa=null, the name order is
                // CertificadoEmpresa, Empresa, Id. That gives the format "{0}|{1}|{2}|" and then
                // the text "A||5|", because a null formats as empty.
                strHash += "{" + i.ToString() + "}|";
                oPropValue[i] = oProp.GetValue(this);
                i++;
            }

            return String.Format(strHash, oPropValue).GetHashCode();
        }
    }
}
