/*
 * Stores one named field and its value observed on a computer, tied to a Computador. There is no
 * Id, so Equals compares only Campo and Valor, the two string properties that reflection finds
 * among the public primitive, string, DateTime and TimeSpan properties. The Computador reference
 * is ignored. GetHashCode formats the same two values in name order, so equal aspects of different
 * computers hash alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Conjunto de informações que verificam o ambiente no qual o software está sendo executado.
    /// </summary>
    public class AspectoComputador
    {
        /// <summary>
        /// Campo apreciado para inspeção do ambiente onde o software está sendo executado.
        /// </summary>
        public virtual String Campo
        {
            get;
            set;
        }

        /// <summary>
        /// Valor do campo do ambiente
        /// </summary>
        public virtual String Valor
        {
            get;
            set;
        }

        /// <summary>
        /// Computador Válido. Ao persistir é verificado se todos os aspectos são iguais para alertar caso não sejam.
        /// </summary>
        public virtual Computador Computador
        {
            get;
            set;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if ((obj == null) ||
                (obj.GetType() != this.GetType()))
            {
                return false;
            }

            // GetProperties returns every public instance property, and the filter keeps only the
            // simple types; here that leaves Campo and Valor.
            PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo prop in props.Cast<PropertyInfo>().Where(
                                p => p.PropertyType.IsPrimitive ||
                                     (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object v1 = prop.GetValue(this, null);
                object v2 = prop.GetValue(obj, null);
                // Two nulls count as a match, and one null against a value fails. Otherwise the
                // values' own Equals decides, which for strings is ordinal and case-sensitive.
                if (v1 != null && v2 != null)
                {
                    if (!v1.Equals(v2))
                    {
                        return false;
                    }
                }
                else if ((v1 == null && v2 != null) ||
                         (v1 != null && v2 == null))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            IEnumerable<PropertyInfo> props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                              .Cast<PropertyInfo>().Where(
                                p => p.PropertyType.IsPrimitive ||
                                     (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)).
                                     OrderBy(p => p.Name);
            string formatPipes = string.Empty;
            object[] values = new object[props.Count()];
            int i = 0;

            foreach (PropertyInfo prop in props)
            {
                // The placeholder index follows the sorted position, so values[i] and "{i}" always
                // refer to the same property.
                formatPipes += "{" + i + "}" + "|";
                values[i] = prop.GetValue(this, null);
                i++;
            }

            // With Campo "X" and Valor "Y" the format is "{0}|{1}|" and the hashed text "X|Y|"; a
            // null Valor gives "X||".
            int hash = String.Format(formatPipes, values).GetHashCode();

            return hash;
        }
    }
}
