/*
 * Holds a legal-entity record linked to a Pessoa, with value-based Equals and GetHashCode built by
 * reflection over its public properties. Only properties typed as a primitive, String, DateTime or
 * TimeSpan take part, which here means Id, NumeroIM, NomeFantasia and Porte. The nullable
 * DataFundacao and the Pessoa reference are skipped.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.Data
{
    public class PessoaJuridica
    {

        #region Propriedades Mapeadas

        public virtual Int32 Id
        {
            get;
            set;
        }

        public virtual String NumeroIM
        {
            get;
            set;
        }

        public virtual String NomeFantasia
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable DateTime is neither primitive nor in the compared type list, so this value
        /// never affects Equals or GetHashCode.
        /// </summary>
        public virtual DateTime? DataFundacao
        {
            get;
            set;
        }

        public virtual String Porte
        {
            get;
            set;
        }
        #endregion

        #region Relacionamentos

        public virtual Pessoa Pessoa
        {
            get;
            set;
        }

        #endregion
        #region Sobreescritas de Métodos Genéricos

        public override bool Equals(object obj)
        {
            // Same reference returns true at once. After that the runtime types must match
            // exactly, so a subclass instance never equals a base-class instance.
            if (this == obj) { return true; }

            if (obj == null || obj.GetType() != this.GetType()) { return false; }

            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            foreach (var prop in properties.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valueA = prop.GetValue(this, null);
                var valueB = prop.GetValue(obj, null);

                // Two nulls count as equal and the loop moves on; a null against a value makes the
                // objects unequal.
                if (valueA != null && valueB != null)
                {
                    if (!valueA.Equals(valueB)) { return false; }
                }
                else if ((valueA == null && valueB != null) || (valueA != null && valueB == null)) { return false; }
            }

            return true;
        }

        public override int GetHashCode()
        {
            var join = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                                .Cast<System.Reflection.PropertyInfo>()
                                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                .OrderBy(p => p.Name);

            // Builds a format such as "{0}|{1}|{2}|{3}|" over the properties sorted by name. With
            // Id 5, NomeFantasia null, NumeroIM "123" and Porte "ME", the hashed string is
            // "5||123|ME|", because a null formats as empty.
            var format = String.Empty;
            var args = new object[join.Count()];
            var argIndex = 0;
            foreach (var prop in join)
            {
                format += "{" + argIndex + "}|";
                args[argIndex] = prop.GetValue(this, null);
                argIndex++;
            }

            return String.Format(format, args).GetHashCode();
        }

        #endregion

    }

}
