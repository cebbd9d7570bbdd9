/*
 * Holds a stock quantity, its reserved part and a derived available amount, and compares instances
 * by value through reflection. Equals and GetHashCode both read each public property typed
 * primitive, string, DateTime or TimeSpan, so Produto never takes part while the computed
 * QuantidadeRealDisponivel does.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class EstoqueProduto
    {
        public virtual int Id { get; set; }
        public virtual Produto Produto { get; set; }
        public virtual double Quantidade { get; set; }
        public virtual double QuantidadeReservada { get; set; }
        /// <summary>
        /// The subtraction is rounded to three decimals; Quantidade 10 and QuantidadeReservada 2.5
        /// give 7.5.
        /// </summary>
        public virtual double QuantidadeRealDisponivel { get { return Math.Round(this.Quantidade - this.QuantidadeReservada, 3); } }
        public virtual DateTime DataHoraUltimaAlteracao { get; set; }
        public virtual int HashCodePAFECF { get; set; }

        #region Equals / GetHashCode
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            // Runtime types must match exactly, so an instance of a derived type never equals one
            // of this type.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            var properties = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
                 .Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)));

            foreach (var p in properties)
            {
                var thisValue = p.GetValue(this, null);
                var objValue = p.GetValue(obj, null);
                // Two nulls count as equal and the loop moves on; a null against a value is a
                // mismatch.
                if (thisValue != null && objValue != null)
                {
                    if (thisValue.Equals(objValue))
                        continue;
                    else
                        return false;
                }
                else if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // GetProperties guarantees no order, so sorting by name makes equal objects format
            // their values in the same sequence.
            var properties = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
                .Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                .OrderBy(p => p.Name);
            string formatString = string.Empty;

            var arrProps = new object[properties.Count()];
            short i = 0;
            foreach (var p in properties)
            {
                formatString += "{" + i + "}|";
                arrProps[i] = p.GetValue(this, null);
                i += 1;
            }

            // Nulls format as empty text and numbers and dates use the current culture; values 3
            // and "x" give "3|x|".
            return string.Format(formatString, arrProps).GetHashCode();
        }
        #endregion
    }
}
