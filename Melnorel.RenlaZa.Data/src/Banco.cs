/*
 * Represents a bank with a numeric Id and a name. Equality and hashing use reflection over the
 * public properties of primitive, string, DateTime or TimeSpan type, which here are just Id and
 * NomeBanco. Two Banco instances are therefore equal when both values match, whether or not they
 * are the same object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Lista de bancos conforme o CNAB
    /// </summary>
    public class Banco
    {
        /// <summary>
        /// Id do Banco
        /// </summary>
        public virtual Int32 Id
        {
            get;
            set;
        }
        
        /// <summary>
        /// Nome do Banco
        /// </summary>
        public virtual String NomeBanco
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

            // Objects of a different runtime type, including subclasses of Banco, are never equal
            // to this one.
            if ((obj == null) ||
                (obj.GetType() != this.GetType()))
            {
                return false;
            }

            PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo prop in props.Cast<PropertyInfo>().Where(
                                p => p.PropertyType.IsPrimitive ||
                                     (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object v1 = prop.GetValue(this, null);
                object v2 = prop.GetValue(obj, null);
                // A null name on both sides counts as a match; a null against a name fails.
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
            // Names sort as Id, NomeBanco, so the format is "{0}|{1}|"; Id 1 with name "X" hashes
            // the text "1|X|".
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
                // Each placeholder is numbered by the loop counter, matching the slot it fills in
                // values.
                formatPipes += "{" + i + "}" + "|";
                values[i] = prop.GetValue(this, null);
                i++;
            }

            int hash = String.Format(formatPipes, values).GetHashCode();

            return hash;
        }
    }
}
