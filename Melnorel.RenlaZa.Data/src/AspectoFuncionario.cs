/*
 * Stores one named field and value recorded for an employee. Equality and hashing go by reflection
 * over the public properties of primitive, string, DateTime or TimeSpan type. Those are Campo,
 * Valor and the int IdFuncionario, which is read through the Funcionario reference and is zero
 * when that reference is null. The Funcionario object itself is not compared, only its Id.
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
    public class AspectoFuncionario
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
        /// Funcionário ao qual pertence o aspecto
        /// </summary>
        public virtual Funcionario Funcionario
        {
            get;
            set;
        }

        public virtual int IdFuncionario
        {
            // Zero stands for a missing employee, so an aspect without a Funcionario equals one
            // whose Funcionario has Id 0 when Campo and Valor match.
            get { return (this.Funcionario == null ? 0 : this.Funcionario.Id); }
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

            // Because IdFuncionario is an int it passes this filter, which is how the employee
            // link takes part in the comparison.
            PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo prop in props.Cast<PropertyInfo>().Where(
                                p => p.PropertyType.IsPrimitive ||
                                     (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object v1 = prop.GetValue(this, null);
                object v2 = prop.GetValue(obj, null);
                // Nulls match each other and a null against a value does not; present strings
                // compare ordinally.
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
            // Names sort as Campo, IdFuncionario, Valor; for Campo "X", employee 7 and Valor "Y"
            // the hashed text is "X|7|Y|".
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

            int hash = String.Format(formatPipes, values).GetHashCode();

            return hash;
        }
    }
}
