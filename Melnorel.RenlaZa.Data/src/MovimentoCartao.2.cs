/*
 * Records one card movement: movement, deposit and inclusion dates, Turno, PDV, Observacao, NSU
 * and the card amount, with links to the Cartao and the Venda. Equality and hashing work by
 * reflection over the scalar properties, which here are Id, the three dates, Turno, PDV,
 * Observacao, NSU and ValorCartao. Cartao and Venda are never compared, so two movements with
 * identical scalars but different cards are equal.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class MovimentoCartao
    {
        public virtual int Id { get; set; }
        public virtual DateTime DataMovimento { get; set; }
        public virtual int Turno { get; set; }
        public virtual int PDV { get; set; }
        public virtual string Observacao { get; set; }
        public virtual string NSU { get; set; }
        public virtual DateTime DataDeposito { get; set; }
        public virtual double ValorCartao { get; set; }
        public virtual DateTime DataInclusao { get; set; }
        public virtual Cartao Cartao { get; set; }
        public virtual Venda Venda { get; set; }

        #region Sobrescrita de Métodos

        /// <summary>
        /// An identical reference is equal and a different runtime type is not. Each scalar must
        /// match, and both-null counts as a match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(ReferenceEquals(this, obj))
                return true;
            if(obj == null || obj.GetType() != GetType())
                return false;

            foreach(var propertyInfo in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object a = propertyInfo.GetValue(this, null);
                object b = propertyInfo.GetValue(obj, null);

                if(a != null && b != null)
                {
                    if(a.Equals(b))
                        continue;
                    return false;
                }

                if((a == null && b != null) || (a != null && b == null))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Joins the scalar values in property-name order into one "|"-separated string and hashes
        /// it, so DataDeposito comes first and ValorCartao last. A DataDeposito left at its default
        /// still adds its formatted DateTime.MinValue.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string formatString = string.Empty;
            var values            = new object[properties.Count()];

            int i = 0;
            foreach(var pi in properties)
            {
                formatString += "{" + i + "}|";
                values[i]     = pi.GetValue(this, null);
                i++;
            }
            return string.Format(formatString, values).GetHashCode();
        }

        #endregion
    }
}
