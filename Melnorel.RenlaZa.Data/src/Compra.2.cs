/*
 * Records a set of ItemCompra for one movement date and shift. No constructor initialises Itens,
 * so it is null until assigned. Equality and hash come from reflection and cover only Id,
 * DataMovimento and TurnoMovimento. The item set is ignored, so two purchases with the same header
 * but different items compare equal.
 */
using Iesi.Collections.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Compra
    {
        public virtual int Id { get; set; }
        public virtual DateTime DataMovimento { get; set; }
        public virtual short TurnoMovimento { get; set; }
        public virtual Iesi.Collections.Generic.ISet<ItemCompra> Itens { get; set; }

        #region Equals e GetHashCode
        /// <summary>
        /// Implementação do método Equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (Object.ReferenceEquals(this, obj))
            {
                return true;
            }

            // Runtime types must match exactly, so a derived-type instance is never equal to an
            // instance of this type.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            // DataMovimento compares through DateTime.Equals, which looks only at ticks. So a date
            // with a time part differs from the same date at midnight, while Kind is not
            // considered.
            foreach (var property in GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object ownValue = property.GetValue(this, null);
                object otherValue = property.GetValue(obj, null);

                if (ownValue != null && otherValue != null)
                {
                    // TurnoMovimento is a short and compares by value after boxing.
                    if (!ownValue.Equals(otherValue))
                        return false;

                    continue;
                }

                if ((ownValue == null && otherValue != null) || (ownValue != null && otherValue == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Implementação do método GetHashCode()
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Names sort as DataMovimento, Id, TurnoMovimento, which gives the order of values in
            // the hashed text.
            var properties = GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            String format = String.Empty;

            var args = new object[properties.Count()];
            int i = 0;
            foreach (var property in properties)
            {
                format += "{" + i + "}|";
                args[i] = property.GetValue(this, null);
                i++;
            }

            // DataMovimento enters the text through the current culture's default date and time
            // format. For example, Id 5 and TurnoMovimento 2 put "5|2|" after the date text.
            return String.Format(format, args).GetHashCode();
        }

        #endregion

    }
}
