/*
 * Records a product's stock quantity as of a given date-time, with value equality and hashing
 * built by reflection over its own public properties. Equals and GetHashCode pick the same
 * properties, those typed primitive, string, DateTime or TimeSpan. The Produto reference therefore
 * never takes part, so two records of different products with equal scalar values compare equal.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class EstoqueProdutoInicioDia
    {
        public virtual int Id { get; set; }
        public virtual Produto Produto { get; set; }
        public virtual double Quantidade { get; set; }
        public virtual DateTime DataHoraPrimeiroDocumentoECFEstabelecimento { get; set; }
        public virtual bool ReplicarParaPFWin { get; set; }
        public virtual int HashCodePAFECF { get; set; }
        /// <summary>
        /// The exact runtime type must match. Each scalar property is compared through
        /// object.Equals on boxed values, and a null on one side only (possible just for string
        /// properties) makes the two unequal.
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

            // With the five scalar properties sorted by name, the mask becomes
            // "{0}|{1}|{2}|{3}|{4}|". Id 7 lands at index 2 and Quantidade 2.5 at index 3 in one
            // pipe-joined text, formatted with the current culture, and that text's string hash is
            // returned.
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
