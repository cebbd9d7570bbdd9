/*
 * Holds one named system setting and its text value, optionally tied to a terminal number.
 * Equality and hashing use reflection over the public properties of primitive, string, DateTime or
 * TimeSpan type: Id, DescricaoInformacao and Valor. NumeroTerminal is an Int16?, a Nullable type
 * that is not primitive, so two settings differing only in terminal compare equal and share a
 * hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Informações que são definidas no Sistema Administrativo que serão utilizadas em outros pontos do software,
    /// como o Número Fantasia do Estabelecimento, Endereço, Razão Social, etc.
    /// </summary>
    public class InformacoesSistema
    {
        /// <summary>
        /// Id da informacao
        /// </summary>
        public virtual Int32 Id
        {
            get;
            set;
        }

        /// <summary>
        /// Identifica qual informação será recuperada
        /// </summary>
        public virtual String DescricaoInformacao
        {
            get;
            set;
        }

        /// <summary>
        /// Valor da informação
        /// </summary>
        public virtual String Valor
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so a setting may carry no terminal number; either way the value stays outside
        /// the equality check.
        /// </summary>
        public virtual Int16? NumeroTerminal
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

            // Strings compare ordinally here, so a Valor that differs only in letter case makes
            // the settings unequal.
            PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo prop in props.Cast<PropertyInfo>().Where(
                                p => p.PropertyType.IsPrimitive ||
                                     (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object v1 = prop.GetValue(this, null);
                object v2 = prop.GetValue(obj, null);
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
            // Names sort as DescricaoInformacao, Id, Valor; with Id 1, description "X" and a null
            // Valor the hashed text is "X|1||".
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
                formatPipes += "{" + i + "}" + "|";
                values[i] = prop.GetValue(this, null);
                i++;
            }

            // Equal settings produce identical formatted text, so they always get the same hash,
            // which keeps them usable in hash-based collections.
            int hash = String.Format(formatPipes, values).GetHashCode();

            return hash;
        }
    }
}
