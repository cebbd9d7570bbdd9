/*
 * Stores one named field and value recorded for a user login, with its own Id and a link to the
 * Usuario. Equality and hashing use reflection over the public properties of primitive, string,
 * DateTime or TimeSpan type, which here are Id, Campo, Valor and IdUsuario. The Usuario reference
 * is left out, so the user takes part only through its Id, which is zero when no user is set.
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
    public class AspectoLogin
    {
        /// <summary>
        /// Id do aspecto
        /// </summary>
        public virtual Int32 Id
        {
            get;
            set;
        }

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
        /// Login pelo qual será armazenado o usuário
        /// </summary>
        public virtual Usuario Usuario
        {
            get;
            set;
        }

        public virtual int IdUsuario
        {
            // Returns 0 without a Usuario, so a missing user and a user whose Id is 0 look the
            // same to Equals and GetHashCode.
            get { return (this.Usuario == null ? 0 : this.Usuario.Id); }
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

            PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo prop in props.Cast<PropertyInfo>().Where(
                                p => p.PropertyType.IsPrimitive ||
                                     (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object v1 = prop.GetValue(this, null);
                object v2 = prop.GetValue(obj, null);
                // Both present: the values' own Equals decides; both null: match; only one null:
                // mismatch.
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
            // Names sort as Campo, Id, IdUsuario, Valor, giving "{0}|{1}|{2}|{3}|"; with Campo
            // "X", Id 4, user 9 and Valor "Y" the hashed text is "X|4|9|Y|".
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

            // The hash comes from the joined text, so changing any of the four properties changes
            // it, which moves the instance to a different bucket if it already sits in a HashSet
            // or Dictionary.
            int hash = String.Format(formatPipes, values).GetHashCode();

            return hash;
        }
    }
}
