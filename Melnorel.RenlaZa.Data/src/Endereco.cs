/*
 * Holds an address with its city, country and owning Pessoa, and compares addresses by their text
 * and number fields. Ten simple properties take part and the three references do not, so two
 * addresses with the same values but a different city or owner are equal and hash alike.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class Endereco
    {
        public virtual int Id { get; set; }
        public virtual string Logradouro { get; set; }
        public virtual string Bairro { get; set; }
        /// <summary>
        /// An int, so it compares by number and is written in the hash text as plain digits.
        /// </summary>
        public virtual int CEP { get; set; }
        public virtual string CaixaPostal { get; set; }
        public virtual string EMail { get; set; }
        public virtual string TipoEndereco { get; set; }
        public virtual string Contato { get; set; }
        /// <summary>
        /// A string, so "10" and "010" are different numbers here.
        /// </summary>
        public virtual string Numero { get; set; }
        public virtual string Complemento { get; set; }
        public virtual Cidade Cidade { get; set; }
        public virtual Pais Pais { get; set; }
        public virtual Pessoa Pessoa { get; set; }

        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            // A null argument, or one of any other runtime type, is never equal.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            var selProperties =
                from p in properties.Cast<System.Reflection.PropertyInfo>()
                where p.PropertyType.IsPrimitive || new[]
                {
                    typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)
                }.Contains(p.PropertyType)
                select p;

            foreach (var propertyInfo in selProperties)
            {
                var value = propertyInfo.GetValue(this, null);
                var objValue = propertyInfo.GetValue(obj, null);
                if (value != null &&
                    objValue != null)
                {
                    // The first differing field, say EMail, returns false without checking the
                    // rest.
                    if (!value.Equals(objValue))
                        return false;
                }
                else if (((value == null) && (objValue != null)) ||
                         ((value != null) && (objValue == null))
                )
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            var selProperties =
               from p in properties.Cast<System.Reflection.PropertyInfo>()
               where p.PropertyType.IsPrimitive || new[]
               {
                    typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)
               }.Contains(p.PropertyType)
               orderby p.Name
               select p;
            string s = string.Empty;
            var values = new object[selProperties.Count()];
            int i = 0;
            foreach (var property in selProperties)
            {
                // Each slot ends with a bar, so a null Complemento leaves an empty slot ("||")
                // rather than shifting the later values.
                s += "{" + i + "}|";
                values[i] = property.GetValue(this, null);
                i++;
            }
            // Equal addresses yield the same joined text of ten slots, so their hashes match, as
            // hash-based sets and dictionaries require.
            return string.Format(s, values).GetHashCode();
        }
    }
}
