/*
 * Groups a set of Sangria entries issued at one Caixa, with a stored count, a stored total and a
 * CPU timestamp. It exposes the id and the timestamp as display text. QuantidadeSangrias and
 * ValorTotal are plain stored values that the class never derives from ListaSangrias. Equals and
 * GetHashCode use reflection over the primitive, string and DateTime properties. These include the
 * computed IdFormatado, DataEmissao and HoraEmissao, but not CaixaEmissao or ListaSangrias.
 */
using Iesi.Collections.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ColetaSangria
    {
        public virtual int Id { get; set; }
        public virtual DateTime DataHoraEmissaoCPU { get; set; }
        public virtual Caixa CaixaEmissao { get; set; }
        public virtual Iesi.Collections.Generic.ISet<Sangria> ListaSangrias { get; set; }
        public virtual int QuantidadeSangrias { get; set; }
        public virtual double ValorTotal { get; set; }

        public ColetaSangria()
        {
            // A new instance starts with an empty ordered set rather than null. The setter can
            // still replace it.
            this.ListaSangrias = new OrderedSet<Sangria>();
        }

        public virtual string IdFormatado
        {
            get
            {
                // Zero-padded to six digits: 42 gives "000042". Longer ids keep all their digits,
                // so 1234567 stays "1234567".
                return Id.ToString("000000");
            }
        }

        public virtual string DataEmissao
        {
            get
            {
                // Uses the current culture's short date pattern, so the text depends on the
                // regional settings of the machine.
                return DataHoraEmissaoCPU.ToShortDateString();
            }
        }

        public virtual string HoraEmissao
        {
            get
            {
                // Also follows the current culture. Together with DataEmissao, it splits the same
                // timestamp into two display strings.
                return DataHoraEmissaoCPU.ToShortTimeString();
            }
        }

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

            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            // Compares Id, DataHoraEmissaoCPU, QuantidadeSangrias, ValorTotal and the three text
            // properties derived from them. The Sangria set plays no part, so two groups with
            // different entries but equal counts and totals compare equal.
            foreach (var property in GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object ownValue = property.GetValue(this, null);
                object otherValue = property.GetValue(obj, null);

                // ValorTotal is a double compared exactly, so 10.1 and a sum that lands on
                // 10.100000000000001 are not equal.
                if (ownValue != null && otherValue != null)
                {
                    if (!ownValue.Equals(otherValue))
                        return false;

                    continue;
                }

                // Exactly one null, possible only for the string properties here, is a mismatch.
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
            // The same properties as Equals, ordered by name so the text order does not depend on
            // reflection order.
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

            // ValorTotal and the timestamp become text through the current culture before hashing.
            // This matches Equals as long as the culture does not change between calls.
            return String.Format(format, args).GetHashCode();
        }

        #endregion
    }
}
