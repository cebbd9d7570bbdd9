/*
 * Stores a fiscal document's identification number and CPU closing time. Equality and hashing are
 * computed by reflection over Id, NumeroIdentificacaoDocumento and DataHoraCPUEncerramento, the
 * only properties of the chosen types.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class DocumentoFiscal
    {
        public DocumentoFiscal()
        {
        }

        public virtual int Id { get; set; }
        public virtual long NumeroIdentificacaoDocumento { get; set; }
        public virtual DateTime DataHoraCPUEncerramento { get; set; }

        /// <summary>
        /// DateTime equality compares ticks, so two closing times one millisecond apart make the
        /// documents unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p =>
                    p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (PropertyInfo property in properties)
            {
                var val1 = property.GetValue(this, null);
                var val2 = property.GetValue(obj, null);
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                        return false;
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// By name the slots hold DataHoraCPUEncerramento, Id and NumeroIdentificacaoDocumento;
        /// with Id 5 and number 42, the formatted date is followed by "|5|42|". Default DateTime
        /// formatting drops milliseconds, so such near-equal times share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            var props = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p =>
                    p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var hash = string.Empty;
            var values = new object[props.Count()];
            var i = 0;
            foreach (var prop in props)
            {
                hash += "{" + i + "}|";
                values[i++] = prop.GetValue(this, null);
            }

            return string.Format(hash, values).GetHashCode();
        }

    }
}
