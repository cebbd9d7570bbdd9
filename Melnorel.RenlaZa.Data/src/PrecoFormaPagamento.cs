/*
 * Holds a sale price tied to a fuel, product or service, and compares by value through reflection.
 * Only Id and PrecoVenda are primitive, so they alone decide Equals and GetHashCode, and the three
 * item references are ignored.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class PrecoFormaPagamento
    {
        #region Propriedades Mapeadas

        public virtual Int32 Id
        {
            get;
            set;
        }

        /// <summary>
        /// Non-nullable double, so an unset price is 0. Equals compares it with exact double
        /// equality.
        /// </summary>
        public virtual double PrecoVenda
        {
            get;
            set;
        }

        #endregion

        #region Relacionamentos

        public virtual Combustivel Combustivel
        {
            get;
            set;
        }

        public virtual Produto Produto
        {
            get;
            set;
        }

        public virtual Servico Servico
        {
            get;
            set;
        }

        #endregion
 
        #region Sobreescritas de Métodos Genéricos

        public override bool Equals(object obj)
        {
            if (this == obj) { return true; }

            // An exact type match is required, so any instance of another runtime type, a subclass
            // included, is unequal.
            if (obj == null || obj.GetType() != this.GetType()) { return false; }

            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (var prop in properties.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valueA = prop.GetValue(this, null);
                var valueB = prop.GetValue(obj, null);

                if (valueA != null && valueB != null)
                {
                    // Two records with the same Id and price but linked to different items pass
                    // this check for every compared property and return equal.
                    if (!valueA.Equals(valueB)) { return false; }
                }
                else if ((valueA == null && valueB != null) || (valueA != null && valueB == null)) { return false; }
            }

            return true;
        }

        public override int GetHashCode()
        {
            var join = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                .Cast<PropertyInfo>()
                                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                .OrderBy(p => p.Name);

            // Sorted by name, this gives "{0}|{1}|" over Id and PrecoVenda. Id 7 and price 5.49
            // format to "7|5.49|", or with a comma where the current culture uses one.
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
