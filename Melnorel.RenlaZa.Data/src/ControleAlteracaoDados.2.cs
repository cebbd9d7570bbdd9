/*
 * Stores, for a TabelaId and an ECF, a date and the string HashCodeConteudoTabela. Equals and
 * GetHashCode use reflection over Id, TabelaId, Data and HashCodeConteudoTabela and leave out the
 * ECF reference. So two records pointing to different ECF objects but with otherwise equal fields
 * compare equal and hash alike.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ControleAlteracaoDados
    {
        public virtual int Id { get; set; }
        public virtual int TabelaId { get; set; }
        public virtual DateTime Data { get; set; }
        public virtual ECF ECF { get; set; }
        public virtual String HashCodeConteudoTabela { get; set; }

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

            // Runtime types must match exactly, so a derived-type instance never equals an
            // instance of this type.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            // Of the five properties, only the ECF reference fails this filter.
            foreach (var property in GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object ownValue = property.GetValue(this, null);
                object otherValue = property.GetValue(obj, null);

                if (ownValue != null && otherValue != null)
                {
                    // HashCodeConteudoTabela compares with ordinal, case-sensitive string
                    // equality, and Data compares by ticks.
                    if (!ownValue.Equals(otherValue))
                        return false;

                    continue;
                }

                // Exactly one null, possible only for HashCodeConteudoTabela, is a mismatch. Both
                // null count as equal.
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
            // Sorted by name: Data, HashCodeConteudoTabela, Id, TabelaId.
            var properties = GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            String format = String.Empty;

            var args = new object[properties.Count()];
            int i = 0;
            foreach (var property in properties)
            {
                // With HashCodeConteudoTabela "ab", Id 1 and TabelaId 9, the text after the date
                // is "ab|1|9|".
                format += "{" + i + "}|";
                args[i] = property.GetValue(this, null);
                i++;
            }

            // A null HashCodeConteudoTabela formats as empty text, so it hashes the same as ""
            // while Equals still tells them apart.
            return String.Format(format, args).GetHashCode();
        }

        #endregion

    }
}
