/*
 * Associates a Caixa with a Funcionario and an entry time, and defines value equality through
 * reflection. Equals and GetHashCode look only at public instance properties of primitive, string,
 * DateTime or TimeSpan type. Among the members shown these are Id and DataHoraEntradaCPU, so the
 * Caixa and Funcionario references never take part.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class CaixaResponsavel
    {
        public virtual int Id { get; set; }

        public virtual Caixa Caixa { get; set; }

        public virtual Funcionario Funcionario { get; set; }

        public virtual DateTime DataHoraEntradaCPU { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires exactly the same runtime type, so an instance of a derived type never
            // equals a base instance.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            // Properties come from the runtime type, so qualifying properties added by a derived
            // class are compared too.
            foreach (PropertyInfo propertyInfoObj in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                                              .Cast<PropertyInfo>()
                                                              .Where(p => p.PropertyType.IsPrimitive ||
                                                                          new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object obj1 = propertyInfoObj.GetValue(this, null);
                object obj2 = propertyInfoObj.GetValue(obj, null);

                if (obj1 != null && obj2 != null)
                {
                    if (obj1.Equals(obj2))
                    {
                        continue;
                    }

                    return false;
                }

                // Both sides null counts as a match and moves on to the next property; only one
                // side null is a mismatch.
                if (obj1 == null && obj2 != null || obj1 != null && obj2 == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a format string such as {0}|{1}| over the same qualifying properties sorted by
        /// name (DataHoraEntradaCPU, then Id), formats their values and hashes the text, so objects
        /// that are Equals give the same hash. Example: Id 7 yields text ending in |7|.
        /// </summary>
        public override int GetHashCode()
        {
            var props = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                 .Cast<PropertyInfo>()
                                 .Where(p => p.PropertyType.IsPrimitive ||
                                             new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                 .OrderBy(p => p.Name);

            var rootFormatText = string.Empty;
            var formatText = new object[props.Count<PropertyInfo>()];

            var index = 0;

            foreach (PropertyInfo propertyInfoObj in props)
            {
                rootFormatText += "{" + index + "}|";
                formatText[index] = propertyInfoObj.GetValue(this, null);

                index += 1;
            }

            return string.Format(rootFormatText, formatText).GetHashCode();
        }
    }
}
