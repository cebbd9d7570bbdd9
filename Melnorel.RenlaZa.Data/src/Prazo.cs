/*
 * Holds a payment term with up to three day fields, a closing type and flag, a price-type string
 * and a SubtipoPrazo link, and compares by value through reflection. Equals and GetHashCode read
 * only Id, Descricao, TipoFechamento and TipoPreco. Dia1 to Dia3 and Fechamento are nullable and
 * SubtipoPrazo is a reference, so none of them is compared.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.Data
{
    public class Prazo
    {

        #region Propriedades Mapeadas

        public virtual Int32 Id
        {
            get;
            set;
        }

        public virtual String Descricao
        {
            get;
            set;
        }

        public virtual Int32 TipoFechamento
        {
            get;
            set;
        }

        /// <summary>
        /// Int32? is not a primitive type, so two terms that differ only in Dia1, Dia2 or Dia3
        /// still compare equal.
        /// </summary>
        public virtual Int32? Dia1
        {
            get;
            set;
        }

        public virtual Int32? Dia2
        {
            get;
            set;
        }

        public virtual Int32? Dia3
        {
            get;
            set;
        }

        public virtual Boolean? Fechamento
        {
            get;
            set;
        }

        #endregion

        #region Relacionamentos

        public virtual String TipoPreco
        {
            get;
            set;
        }

        public virtual SubtipoPrazo SubtipoPrazo
        {
            get;
            set;
        }

        #endregion
        #region Sobreescritas de Métodos Genéricos

        public override bool Equals(object obj)
        {
            if (this == obj) { return true; }

            // Runtime types are compared exactly, so an object of another type, a subclass
            // included, is unequal even when its values match.
            if (obj == null || obj.GetType() != this.GetType()) { return false; }

            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            foreach (var prop in properties.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valueA = prop.GetValue(this, null);
                var valueB = prop.GetValue(obj, null);

                if (valueA != null && valueB != null)
                {
                    // The values are boxed, and Equals on the boxed Int32 or String compares
                    // contents, not references.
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

            // Properties are ordered by name: Descricao, Id, TipoFechamento, TipoPreco. Descricao
            // "30 dias", Id 2, TipoFechamento 1 and TipoPreco "A" give the string "30
            // dias|2|1|A|", and its hash is returned.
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
