/*
 * Records how many card payments, and for what total, a register took for one card, and gives
 * these records value equality by reflection. Equals and GetHashCode use only properties typed
 * primitive, string, DateTime or TimeSpan, so both ignore the Cartao and Caixa references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class TotalPagamentosCartaoTurno
    {
        public virtual int Id { get; set; }
        public virtual Cartao Cartao { get; set; }
        public virtual Caixa Caixa { get; set; }
        public virtual int QuantidadePagamentos { get; set; }
        public virtual double ValorTotalPagamentos { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            // Only Id, QuantidadePagamentos and ValorTotalPagamentos are compared. Two rows for
            // different cards or registers count as equal when those three values match.
            foreach (PropertyInfo prop in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p =>
                    p.PropertyType.IsPrimitive ||
                    new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object value1 = prop.GetValue(this, null);
                object value2 = prop.GetValue(obj, null);

                // All three compared values are boxed value types and are never null, so every
                // pass goes through Equals.
                if (value1 != null && value2 != null)
                {
                    if (!value1.Equals(value2))
                        return false;
                    else
                        continue;
                }
                else if (value1 == null && value2 != null || value1 != null && value2 == null)
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // The key order is Id, QuantidadePagamentos, ValorTotalPagamentos. For example, 7, 3
            // and 45.5 give "7|3|45.5|" under a culture that uses a point as the decimal
            // separator.
            IEnumerable<PropertyInfo> props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p =>
                     p.PropertyType.IsPrimitive ||
                     new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            string stringFormat = string.Empty;
            object[] stringObjects = new object[props.Count()];

            int i = 0;
            foreach (PropertyInfo prop in props)
            {
                stringFormat += "{" + i.ToString() + "}|";
                stringObjects[i] = prop.GetValue(this, null);
                i++;
            }

            int hash = string.Format(stringFormat, stringObjects).GetHashCode();
            return hash;
        }

    }
}
