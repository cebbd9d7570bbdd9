/*
 * Describes an operation nature with its descriptions, movement type and flags for loose invoices,
 * active state, discount and surcharge handling, entry credit and returns. Equals and GetHashCode
 * reflect over the public primitive, String, DateTime and TimeSpan properties, nine here. So the
 * enum is compared only through its Int16 mirror, and both strings take part, with null equal only
 * to null.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class NaturezaOperacao
    {
        public virtual int Id { get; set; }
        public virtual String Descricao { get; set; }
        public virtual String DescricaoImpressao { get; set; }
        public virtual TipoMovimentoNaturezaOperacao TipoMovimentoNaturezaOperacao { get; set; }
        /// <summary>
        /// Maps the enum to Int16 and back without checking that the value is a defined member.
        /// </summary>
        public virtual Int16 TipoMovimentoNaturezaOperacaoNumerica
        {
            get { return (Int16)TipoMovimentoNaturezaOperacao; }
            set { TipoMovimentoNaturezaOperacao = (TipoMovimentoNaturezaOperacao)value; }
        }
        public virtual Boolean NotaAvulsa { get; set; }
        public virtual Boolean Ativo { get; set; }
        public virtual Boolean ProcessaDescontoAcrescimo { get; set; }
        public virtual Boolean GeraCreditoEntrada { get; set; }
        public virtual Boolean Devolucao { get; set; }

        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }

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

                // Strings compare with ordinal, case-sensitive equality, so "A" and "a" differ.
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
            // Names sort as Ativo, Descricao, DescricaoImpressao, Devolucao, GeraCreditoEntrada,
            // Id, NotaAvulsa, ProcessaDescontoAcrescimo, TipoMovimentoNaturezaOperacaoNumerica,
            // giving a nine-slot mask from "{0}|" to "{8}|".
            var properties = from p in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || (new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
                             orderby p.Name ascending
                             select p;
            var mask = string.Empty;
            var values = new object[properties.Count()];
            int index = 0;
            foreach (PropertyInfo property in properties)
            {
                mask += "{" + index + "}|";
                values[index] = property.GetValue(this, null);
                index++;
            }
            // Booleans format as "True" or "False" and a null description as empty, so a null and
            // an empty description give the same text and hash.
            return string.Format(mask, values).GetHashCode();
        }
    }
}
