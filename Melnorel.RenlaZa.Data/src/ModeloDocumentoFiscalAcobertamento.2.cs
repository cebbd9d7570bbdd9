/*
 * Pairs an id with a fiscal document model code and gives it value equality. Equals and
 * GetHashCode both use reflection to pick the public properties whose type is primitive, String,
 * DateTime or TimeSpan, which here are only Id and ModeloDocumentoFiscal. Two instances are equal
 * only when both match, and a null code equals only another null.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ModeloDocumentoFiscalAcobertamento
    {
        public virtual int Id { get; set; }
        public virtual String ModeloDocumentoFiscal { get; set; }

        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }

            // The exact runtime type check means a subclass instance never equals a base instance,
            // even with the same values.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            var properties = from p in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || (new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
                             select p;

            foreach (PropertyInfo property in properties)
            {
                var val1 = property.GetValue(this, null);

                var val2 = property.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    if (!object.Equals(val1, val2))
                    {
                        return false;
                    }
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                {
                    return false;
                }
            }
            return true;
        }
        public override int GetHashCode()
        {
            var properties = from p in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || (new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
                             orderby p.Name ascending
                             select p;
            // With Id 7 and a null code the mask is "{0}|{1}|" and the text is "7||", and that
            // string's hash becomes the result.
            var mask = string.Empty;
            var values = new object[properties.Count()];
            int index = 0;
            foreach (PropertyInfo property in properties)
            {
                mask += "{" + index + "}|";
                values[index] = property.GetValue(this, null);
                index++;
            }
            return string.Format(mask, values).GetHashCode();
        }
    }
}
