/*
 * Records one service sale line: dates, integer fields, quantity, prices, commission figures and
 * references to a Servico, a Funcionario and a Venda. Equality and hashing use reflection to take
 * the eleven public properties of primitive, string, DateTime or TimeSpan type, Id among them, and
 * skip the three references. The same figures against a different Servico or Funcionario therefore
 * still compare equal.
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
    public class MovimentoServico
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

        /// <summary>Obtém ou define no valor do Servico.</summary>
        public virtual Servico Servico { get; set; }

        /// <summary>Obtém ou define no valor do Funcionario.</summary>
        public virtual Funcionario Funcionario { get; set; }

        /// <summary>Obtém ou define no valor do Venda.</summary>
        public virtual Venda Venda { get; set; }

        #endregion "Propriedades"

        #region Overrides / Sobrescritas

        /// <summary>
        /// The method returns false at the first differing property. Properties are visited in
        /// reflection order, not by name.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool equals;

            // An argument of any other type, including a MovimentoProduto with identical figures,
            // is never equal, because the runtime types are compared first.
            if (ReferenceEquals(this, obj)) equals = true;
            else if (ReferenceEquals(null, obj) || obj.GetType() != GetType()) equals = false;
            else
            {
                PropertyInfo[] fields = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

                foreach (PropertyInfo field in fields.Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))))
                {
                    Object thisFieldValue = field.GetValue(this, null);
                    Object otherFieldValue = field.GetValue(obj, null);

                    // None of the compared properties is a string, so none can be null, and the
                    // one-sided-null branch below never fires for this class.
                    if (thisFieldValue != null && otherFieldValue != null)
                    {
                        // DateTime.Equals compares ticks and ignores Kind, so a DataMovimento
                        // stored as local time matches the same ticks marked as UTC.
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
            // The hash uses the same filter as Equals, so equal instances always produce the same
            // text and hash code.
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
                // Eleven passes build "{0}|" through "{10}|", and each value goes to the index of
                // the placeholder written just before it.
                formatString += "{" + i++ + "}|";
                fieldValues[i - 1] = field.GetValue(this, null);
            }

            // The result is String.GetHashCode of the joined text. With a PercentualComissao of 10
            // and a ValorComissao of 1.5, the text contains "10|" and, in a comma-decimal culture,
            // "1,5|", so the same data can hash differently under another culture.
            int hashCode = String.Format(formatString, fieldValues).GetHashCode();

            return hashCode;
        }

        #endregion Overrides / Sobrescritas
    }
}
