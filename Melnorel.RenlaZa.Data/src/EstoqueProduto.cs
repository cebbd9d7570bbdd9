/*
 * Holds a product's overall stock with its reservation and last-change time, and gives it value
 * equality by reflection. Equals and GetHashCode use only properties typed primitive, string,
 * DateTime or TimeSpan. The Produto reference is therefore ignored, while the computed
 * QuantidadeRealDisponivel is included.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Contém os valores que representam o Estoque atual do produto (a somatória das quantidades retiradas dos Locais de Estoque).
    /// </summary>
    public class EstoqueProduto
    {
        public virtual int Id { get; set; }

        public virtual Produto Produto { get; set; }

        /// <summary>
        /// Item alterado em 18/05/2012: A partir deste momento as quantidades nos locais de estoque poderão
        /// ser fracionadas. Atenção a isso em todo o programa.
        /// </summary>
        public virtual double Quantidade { get; set; }

        /// <summary>
        /// 22/10/2014 - ID-3116
        /// Validado que a Composição será incluída diretamente no estoque por produto, para serem baixados
        /// automaticamente da Composição e não diretamente.
        /// </summary>
        public virtual double QuantidadeReservada { get; set; }

        /// <summary>
        /// Stock minus reservation, rounded to 3 decimals to remove binary noise: 0.3 − 0.1 is
        /// 0.19999999999999998 in double arithmetic and becomes 0.2.
        /// </summary>
        public virtual double QuantidadeRealDisponivel
        {
            get
            {
                return Math.Round(this.Quantidade - this.QuantidadeReservada, 3);
            }
        }

        public virtual DateTime DataHoraUltimaAlteracao { get; set; }

        public virtual int HashCodePAFECF { get; set; }

        /// <summary>
        /// Two instances are equal only with the same runtime type and equal boxed values on every
        /// scalar property. All of those properties are value types here, so the null branches
        /// never trigger.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            // Here we want to compare fields that are primitive type only
            var type = this.GetType();
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>();

            foreach (var prop in props.Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var val1 = prop.GetValue(this, null);
                var val2 = prop.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                    {
                        return false;
                    }
                }
                else if (val1 != null || val2 != null)
                {
                    return false;
                }
            }

            return true;
        }
        public override int GetHashCode()
        {
            // Here we want to generate a hash code from fields that are primitive type only
            var type = this.GetType();
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>();

            var filteredProps = props.Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                      .OrderBy(p => p.Name);    

            // Sorted by name, the six properties give the mask "{0}|{1}|{2}|{3}|{4}|{5}|". The
            // DateTime and doubles are formatted with the current culture before hashing, so 2.5
            // appears as "2,5" under a comma-decimal culture; equal instances still produce
            // identical text.
            var mask = string.Empty;
            var values = new object[filteredProps.Count()];

            var index = 0;
            foreach (var prop in filteredProps)
            {
                mask += "{" + index + "}|";
                values[index] = prop.GetValue(this, null);
                index++;
            }

            return string.Format(mask, values).GetHashCode();
        }
    }
}
