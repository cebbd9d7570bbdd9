/*
 * Holds one customer record: name, document numbers, tax flag, address fields, two phones, e-mail
 * and a flag computed from NumeroRGIE. Equals and GetHashCode both use reflection over the public
 * properties whose type is primitive, string, DateTime or TimeSpan. Cidade and Pais therefore
 * never take part, while the computed IsProdutorRural and the stored HashCodePAFECF do. Both
 * methods select the same property set, so two instances that Equals accepts also get the same
 * hash when they are hashed under the same culture.
 */
using System;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class ClienteAvulso
    {
        public virtual int Id { get; set; }
        public virtual string Nome { get; set; }
        public virtual string TipoPessoa { get; set; }
        public virtual string NumeroCPFCNPJ { get; set; }
        public virtual string NumeroRGIE { get; set; }
        public virtual bool ContribuinteICMS { get; set; }
        public virtual string Logradouro { get; set; }
        public virtual string Bairro { get; set; }
        public virtual int CEP { get; set; }
        public virtual string TipoEndereco { get; set; }
        public virtual string Numero { get; set; }
        public virtual string Complemento { get; set; }
        public virtual Cidade Cidade { get; set; }
        public virtual Pais Pais { get; set; }
        public virtual Int32 TipoTelefone1 { get; set; }
        public virtual string NumeroTelefone1 { get; set; }
        public virtual Int32 TipoTelefone2 { get; set; }
        public virtual string NumeroTelefone2 { get; set; }
        public virtual string Email { get; set; }
        /// <summary>
        /// True only when Util.IsNullOrEmpty(NumeroRGIE) is false and NumeroRGIE begins with "P".
        /// The check is evaluated first, so StartsWith is not called when that check returns true.
        /// For example, "P123" gives true if the check passes, and "123" gives false. Being a bool,
        /// this restated view of NumeroRGIE also counts in Equals and GetHashCode.
        /// </summary>
        public virtual bool IsProdutorRural { get => !Util.IsNullOrEmpty(NumeroRGIE) && NumeroRGIE.StartsWith("P"); }

        /// <summary>
        /// Being an int, this value counts in Equals and GetHashCode like any other stored field.
        /// </summary>
        public virtual int HashCodePAFECF { get; set; }

        #region Equals e GetHashCode

        /// <summary>
        /// Implementação do método Equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // The same reference is equal without reading any property.
            if (Object.ReferenceEquals(this, obj))
            {
                return true;
            }

            // Runtime types must match exactly, so an instance of a derived type is never equal to
            // one of this type, even with the same values.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            // Only primitive, string, DateTime and TimeSpan properties pass this filter, so the
            // Cidade and Pais references are skipped. The order in which properties come back does
            // not matter here.
            foreach (var property in GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object ownValue = property.GetValue(this, null);
                object otherValue = property.GetValue(obj, null);

                // When both values are set, they are compared with the boxed value's Equals. So
                // CEP 12345 equals 12345, and "abc" equals only "abc" with the same case.
                if (ownValue != null && otherValue != null)
                {
                    if (!ownValue.Equals(otherValue))
                        return false;

                    continue;
                }

                // Exactly one null is a mismatch. Both null falls through and counts as equal.
                if ((ownValue == null && otherValue != null) || (ownValue != null && otherValue == null))
                {
                    return false;
                }
            }

            // Reached only when every selected property matched.
            return true;
        }

        /// <summary>
        /// Implementação do método GetHashCode()
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Uses the same filter as Equals, so the hash stays consistent with it. Sorting by
            // name fixes the order of the values in the text built below.
            var properties = GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            String format = String.Empty;

            var args = new object[properties.Count()];
            int i = 0;
            foreach (var property in properties)
            {
                // Builds "{0}|{1}|...", one slot per property. Bairro sorts first and CEP second,
                // so Bairro "Centro" and CEP 12345 start the text as "Centro|12345|".
                format += "{" + i + "}|";
                args[i] = property.GetValue(this, null);
                i++;
            }

            // Null values format as empty text, so null and "" give the same string; Equals still
            // tells them apart. Any change to a selected property changes the hash, so an instance
            // should not be altered while it sits in a hash-based set or dictionary.
            return String.Format(format, args).GetHashCode();
        }
        #endregion
    }
}
