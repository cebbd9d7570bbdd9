/*
 * Records an expense cash movement tied to a third-level expense category, extending
 * MovimentoCaixa. Equality and hashing look only at the simple-valued public properties, inherited
 * ones included, which are read by reflection on each call. The category reference is left out of
 * both.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class Despesa : MovimentoCaixa
    {
        public virtual DespesaNivel3 DespesaNivel3 { get; set; }
        /// <summary>
        /// Both ints here take part in Equals and GetHashCode, unlike the DespesaNivel3 reference
        /// above them.
        /// </summary>
        public virtual int IdCentroCusto { get; set; }
        public virtual int HashCodePAFECF { get; set; }

        public override bool Equals(object obj)
        {
            // The same reference returns true before any reflection work.
            if (this == obj) return true;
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
                    // Returns at the first property whose values differ; the order in which
                    // properties are tried does not change the result.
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
                // Each property adds a numbered placeholder, so with three properties the format
                // becomes "{0}|{1}|{2}|" and the values fill it in name order.
                s += "{" + i + "}|";
                values[i] = property.GetValue(this, null);
                i++;
            }
            // string.Format writes the values using the current culture before the resulting text
            // is hashed.
            return string.Format(s, values).GetHashCode();
        }
    }
}
