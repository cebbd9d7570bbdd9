/*
 * A customer statement entry tied to a client, a Boleto, a due date and an amount, whose status is
 * held as an enum and mirrored as a short. Equality and hashing come from reflection over scalar
 * properties. The enum itself is skipped because enum types are not primitive, but its short
 * mirror SituacaoNumerica is included, so the status still takes part.
 */
using System;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Verificar se este objeto possivelmente ainda está sendo usado. Ao carregar a lista com todos os Extratos, poderemos ter problemas de performance
    /// </summary>
    public class Extrato
    {
        public virtual int Id { get; set; }
        public virtual Pessoa Cliente { get; set; }
        public virtual Boleto Boleto { get; set; }
        public virtual DateTime DataVencimento { get; set; }
        public virtual double Valor { get; set; }
        public virtual int EmpresaId { get; set; }
        public virtual int PFWinId { get; set; }

        public virtual SituacoesNotaPrazo Situacao { get; set; }

        /// <summary>
        /// Casts both ways without validation: any short, including one with no matching
        /// SituacoesNotaPrazo member, is stored as is and read back unchanged.
        /// </summary>
        public virtual short SituacaoNumerica
        {
            get { return (short)this.Situacao; }
            set { this.Situacao = (SituacoesNotaPrazo)value; }
        }

        /// <summary>
        /// Cliente and Boleto are never compared, so two entries for different clients with equal
        /// amounts, dates, ids and status count as equal.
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

            // Sorting by name places DataVencimento, EmpresaId, Id, PFWinId, SituacaoNumerica and
            // Valor at indexes 0 to 5 of the mask; the formatted text is then hashed.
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
