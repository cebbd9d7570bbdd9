/*
 * Records one product sale line: dates, integer fields, quantity, prices, commission figures and
 * references to a Venda, a Produto and a Funcionario. Equals and GetHashCode use reflection to
 * pick the eleven public properties of primitive, string, DateTime or TimeSpan type. The three
 * references are ignored, so two lines for different products with the same numbers count as
 * equal.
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
    public class MovimentoProduto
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

        /// <summary>Obtém ou define no valor do TipoVenda.</summary>
        public virtual Int32 TipoVenda { get; set; }

        /// <summary>Obtém ou define no valor do Quantidade.</summary>
        public virtual Double Quantidade { get; set; }

        /// <summary>Obtém ou define no valor do PrecoUnitario.</summary>
        public virtual Double PrecoUnitario { get; set; }

        /// <summary>Obtém ou define no valor do ValorTotal.</summary>
        public virtual Double ValorTotal { get; set; }

        /// <summary>Obtém ou define no valor do ValorComissao.</summary>
        public virtual Double ValorComissao { get; set; }

        /// <summary>Obtém ou define no valor do PercentualComissao.</summary>
        public virtual Double PercentualComissao { get; set; }

        /// <summary>Obtém ou define no valor do DataInclusao.</summary>
        public virtual DateTime DataInclusao { get; set; }

        /// <summary>Obtém ou define no valor do Venda.</summary>
        public virtual Venda Venda { get; set; }

        /// <summary>Obtém ou define no valor do Produto.</summary>
        public virtual Produto Produto { get; set; }

        /// <summary>Obtém ou define no valor do Funcionario.</summary>
        public virtual Funcionario Funcionario { get; set; }

        #endregion "Propriedades"

        #region Overrides / Sobrescritas

        /// <summary>
        /// Because Id is one of the compared properties, a saved line and an unsaved copy whose Id
        /// is still 0 are unequal.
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

                    // All eleven compared properties are value types, so both values are always
                    // non-null boxes and only this branch is ever taken.
                    if (thisFieldValue != null && otherFieldValue != null)
                    {
                        // Doubles compare exactly, so a ValorTotal of 0.30000000000000004 (0.1 +
                        // 0.2) differs from 0.3 even when the displayed amounts agree.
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
            // Sorted by name, PDV comes before PercentualComissao and PrecoUnitario, and
            // ValorComissao comes before ValorTotal. This gives eleven placeholders, from "{0}|"
            // to "{10}|".
            IEnumerable<PropertyInfo> fields = GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>()
                .Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                .OrderBy(p => p.Name);

            String formatString = String.Empty;
            Object[] fieldValues = new Object[fields.Count()];

            int i = 0;
            foreach (PropertyInfo field in fields)
            {
                // Because of the post-increment, the first value goes to index 0 after "{0}|" is
                // appended, and the eleventh to index 10 after "{10}|".
                formatString += "{" + i++ + "}|";
                fieldValues[i - 1] = field.GetValue(this, null);
            }

            // Doubles and dates are formatted in the current culture, so a Quantidade of 2.5
            // becomes "2,5" under a comma-decimal culture. The hash stays the same only while the
            // culture and every compared property stay unchanged.
            int hashCode = String.Format(formatString, fieldValues).GetHashCode();

            return hashCode;
        }

        #endregion Overrides / Sobrescritas
    }
}
