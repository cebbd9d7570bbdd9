/*
 * Email holds an e-mail address tied to a Pessoa, a note and four flags for the kinds of message
 * it is used for. It compares and hashes instances by their public primitive, string, DateTime and
 * TimeSpan property values, read by reflection on each call. The Pessoa reference is outside that
 * filter, so it never affects Equals or GetHashCode.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Email
    {
        public virtual int Id { get; set; }
        public virtual string EnderecoEmail { get; set; }
        public virtual Pessoa Pessoa { get; set; }
        public virtual string Observacao { get; set; }
        public virtual bool EmailUsadoParaEnvioNFe { get; set; }
        public virtual bool EmailUsadoParaEnvioBoleto { get; set; }
        public virtual bool EmailUsadoParaEnvioFechamento { get; set; }
        public virtual bool EmailUsadoParaEnvioCupomFiscal { get; set; }

        #region Sobre sobreposição de hashcode/equals
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            // Id, EnderecoEmail, Observacao and the four bool flags are compared, so two records
            // that differ only in Id are unequal.
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in properties)
            {
                var val1 = property.GetValue(this, null);
                var val2 = property.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    if (val1.Equals(val2))
                        continue;
                    else
                        return false;
                }

                // Reached only when some value is null, which here can happen only for the
                // strings; both null counts as a match, and one null counts as a mismatch.
                if (val1 == null && val2 != null || val1 != null && val2 == null)
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            var props = this.GetType()
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);
            string format = string.Empty;

            object[] values = new object[props.Count()];
            int idx = 0;
            foreach (var prop in props)
            {
                // Sorted by name, the flags come first (Boleto, CupomFiscal, Fechamento, NFe),
                // then EnderecoEmail, Id and Observacao; bools format as "True" or "False", so
                // with a null Observacao the text reads like "False|True|False|False|addr|5||".
                format += "{" + idx + "}|";
                values[idx] = prop.GetValue(this, null);
                ++idx;
            }

            return (string.Format(format, values).GetHashCode());
        }
        #endregion
    }
}
