/*
 * Records a partner-app discount applied to a Venda, with its code, order id and movement time,
 * and compares records by value using reflection. Equals and GetHashCode both look only at public
 * instance properties of primitive, string, DateTime or TimeSpan type. Here those are Id, Codigo,
 * OrderId and DataHoraMovimento, so the Venda reference plays no part.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class DescontoApp99
    {
        #region Propriedades

        public virtual int Id { get; set; }
        public virtual string Codigo { get; set; }

        public virtual string OrderId { get; set; }

        public virtual Venda Venda { get; set; }

        public virtual DateTime DataHoraMovimento { get; set; }

        #endregion Propriedades

        #region Implementação de métodos

        public override bool Equals(object obj)
        {
            // The same reference is equal at once. Otherwise the runtime type must match exactly
            // before any property values are compared.
            if (this == obj)
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var property in properties.Cast<PropertyInfo>().Where(p =>
                p.PropertyType.IsPrimitive
                || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan), }.Contains(p.PropertyType)))
            {
                var value = property.GetValue(this, null);
                var outro = property.GetValue(obj, null);
                // Two nulls count as equal and a null against a value counts as different.
                // Otherwise the values are compared with their own Equals.
                if (value != null && outro != null)
                {
                    if (!value.Equals(outro))
                        return false;
                }
                else if ((value == null && outro != null) || (value != null && outro == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorting by name fixes the field order, so equal objects build the same text. For
            // example, Codigo "C1", Id 7 and OrderId "X" give "C1|<DataHoraMovimento>|7|X|", where
            // a null formats as empty. Changing any of these properties changes the hash.
            var properties = from p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan), }.Contains(p.PropertyType)
                             orderby p.Name
                             select p;

            var format = string.Empty;
            var list = new object[properties.Count()];
            var index = 0;
            foreach (var property in properties)
            {
                format += $"{{{index}}}|";
                list[index] = property.GetValue(this, null);
                index++;
            }

            return string.Format(format, list).GetHashCode();
        }

        #endregion Implementação de métodos
    }
}
