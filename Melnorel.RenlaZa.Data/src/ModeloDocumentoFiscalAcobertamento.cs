/*
 * Stores a fiscal document model with its id and gives it value equality over both, read by
 * reflection in Equals and GetHashCode.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class ModeloDocumentoFiscalAcobertamento
    {
        public virtual int Id { get; set; }

        public virtual string ModeloDocumentoFiscal { get; set; }

        /// <summary>
        /// Only objects of the exact same runtime type can match. After that, Id and
        /// ModeloDocumentoFiscal must each be equal; two null strings match, but one null string
        /// does not.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;
            else
            {
                // Properties are read on every call, so a later public property of primitive,
                // string, DateTime or TimeSpan type joins the comparison without further change.
                var propertyInfos = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                foreach (var item in propertyInfos.Cast<System.Reflection.PropertyInfo>()
                    .Where(p => p.PropertyType.IsPrimitive ||
                    new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                {
                    var valualeThis = item.GetValue(this, null);
                    var valueObj = item.GetValue(obj, null);
                    if (valualeThis != null && valueObj != null)
                    {
                        if (!(valualeThis.Equals(valueObj)))
                            return false;
                    }
                    else
                    {
                        if (!(valualeThis == null && valueObj == null) && ((valualeThis == null && valueObj != null) || (valualeThis != null && valueObj == null)))
                            return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Id sorts before ModeloDocumentoFiscal, so Id 3 with "AB" hashes "3|AB|" and a null model
        /// gives "3||". Sorting fixes each slot whatever order reflection returns.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Cast<System.Reflection.PropertyInfo>()
                    .Where(p => (p.PropertyType.IsPrimitive ||
                    new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                    .OrderBy(p => p.Name);

            var format = string.Empty;
            var values = new object[properties.Count()];

            int i = 0;
            foreach (var item in properties)
            {
                format += "{" + i.ToString() + "}|";
                values[i] = item.GetValue(this, null);
                i += 1;
            }

            return string.Format(format, values).GetHashCode();
        }
    }
}
