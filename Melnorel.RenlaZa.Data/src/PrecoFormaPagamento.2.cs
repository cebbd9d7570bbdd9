/*
 * Holds a sale price for a fuel, product or service and defines equality by reflection over its
 * public instance properties of primitive, string, DateTime or TimeSpan type, which here are only
 * Id and PrecoVenda; the three references are never compared.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data {
    /// <summary>
    /// Classe de PrecoFormaPagamento
    /// </summary>
    public class PrecoFormaPagamento {
        //Propriedades ------------------------------
        public virtual int Id { get; set; }
        /// <summary>
        /// A plain double, so it takes part in Equals and GetHashCode and is compared exactly, with
        /// no tolerance.
        /// </summary>
        public virtual double PrecoVenda { get; set; }

        public virtual Combustivel Combustivel { get; set; }
        public virtual Produto Produto { get; set; }
        public virtual Servico Servico { get; set; }

        public override bool Equals(object obj) {
            if (this == obj)
                return true;
            if (obj == null || obj.GetType() != this.GetType()) {
                return false;
            }
            foreach (PropertyInfo prop in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))) {
                object value1 = prop.GetValue(this, null);
                object value2 = prop.GetValue(obj, null);

                if (value1 != null && value2 != null) {
                    if (!value1.Equals(value2)) {
                        return false;
                    }
                } else if((value1 == null && value2 != null) || (value1 != null && value2 == null)) {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode() {
            var props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            int j = 0;
            object[] obj = new object[props.Count()];
            string str = string.Empty;
            // With the properties sorted by name, the text holds Id then PrecoVenda, e.g. Id 3 and
            // price 4.5 give "3|4.5|" under a dot-separator culture, and that string is hashed.
            foreach (var prop in props) {
                str = str + "{" + j.ToString() + "}|";
                obj[j] = prop.GetValue(this, null);
                j++;
            }
            return string.Format(str, obj).GetHashCode();
        }
    }
}
