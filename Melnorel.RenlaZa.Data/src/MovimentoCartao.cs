/*
 * Records one card movement: several dates, integer and text fields and an amount, plus references
 * to a Cartao and a Venda. Equals and GetHashCode reflect over the public instance properties and
 * use only those of primitive, string, DateTime or TimeSpan type, so the Cartao and Venda links
 * never affect either result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Iesi.Collections.Generic;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data
{
    public class MovimentoCartao
    {
        #region "Propriedades"

        /// <summary>Obtém ou define no valor do Id.</summary>
        public virtual Int32 Id { get; set; }

        /// <summary>Obtém ou define no valor do DataMovimento.</summary>
        public virtual DateTime DataMovimento { get; set; }

        /// <summary>Obtém ou define no valor do Turno.</summary>
        public virtual Int32 Turno { get; set; }

        /// <summary>Obtém ou define no valor do PDV.</summary>
        public virtual Int32 PDV { get; set; }

        /// <summary>Obtém ou define no valor do Observacao.</summary>
        public virtual string Observacao { get; set; }

        /// <summary>Obtém ou define no valor do NSU.</summary>
        public virtual string NSU { get; set; }

        /// <summary>Obtém ou define no valor do DataDeposito.</summary>
        public virtual DateTime DataDeposito { get; set; }

        /// <summary>Obtém ou define no valor do ValorCartao.</summary>
        public virtual Double ValorCartao { get; set; }

        /// <summary>Obtém ou define no valor do DataInclusao.</summary>
        public virtual DateTime DataInclusao { get; set; }

        /// <summary>Obtém ou define no valor do Cartao.</summary>
        public virtual Cartao Cartao { get; set; }

        /// <summary>Obtém ou define no valor do Venda.</summary>
        public virtual Venda Venda { get; set; }

        #endregion "Propriedades"

        #region Overrides / Sobrescritas

        /// <summary>
        /// Two instances are equal only when all nine simple properties match, Id included. A
        /// difference in the linked Cartao or Venda alone leaves them equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool equals;

            if (ReferenceEquals(this, obj)) equals = true;
            else if (ReferenceEquals(null, obj) || obj.GetType() != GetType()) equals = false;
            else
            {
                PropertyInfo[] fields = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

                foreach (PropertyInfo field in fields.Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))))
                {
                    Object thisFieldValue = field.GetValue(this, null);
                    Object otherFieldValue = field.GetValue(obj, null);

                    // DateTime values compare by ticks only, so dates with the same ticks but a
                    // different DateTimeKind still match.
                    if (thisFieldValue != null && otherFieldValue != null)
                    {
                        // ValorCartao is compared exactly as a double, so a stored 0.1 + 0.2 does
                        // not equal 0.3.
                        if (!thisFieldValue.Equals(otherFieldValue))
                        {
                            return false;
                        }
                    }
                    else if (thisFieldValue != null && otherFieldValue == null || thisFieldValue == null && otherFieldValue != null)
                    {
                        return false;
                    }

                }
                equals = true;
            }

            return equals;
        }

        public override int GetHashCode()
        {
            // Sorting by name fixes the order DataDeposito, DataInclusao, DataMovimento, Id, NSU,
            // Observacao, PDV, Turno, ValorCartao, whatever order reflection returns.
            IEnumerable<PropertyInfo> fields = GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>()
                .Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                .OrderBy(p => p.Name);

            String formatString = String.Empty;
            // Count() runs the query a second time. It yields the same nine properties the loop
            // then walks, so the array fits exactly.
            Object[] fieldValues = new Object[fields.Count()];

            int i = 0;
            foreach (PropertyInfo field in fields)
            {
                formatString += "{" + i++ + "}|";
                fieldValues[i - 1] = field.GetValue(this, null);
            }

            // The nine values are joined as "{0}|" through "{8}|" in the current culture, so date
            // and double text, and the hash with it, can differ between cultures. Changing any of
            // these properties while the instance is in a hashed set or dictionary changes its
            // hash code.
            int hashCode = String.Format(formatString, fieldValues).GetHashCode();

            return hashCode;
        }

        #endregion Overrides / Sobrescritas
    }
}
