/*
 * Ties a Produto, a ProdutoNivel2 and a PDA to a FilaImpressao, and works out value equality by
 * reflection. Equals and GetHashCode consider only public properties typed as primitive, string,
 * DateTime or TimeSpan. Here that leaves Id alone, so two routes with the same Id are equal
 * whatever they point to.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class RoteamentoFilaProducaoPDA
    {
        public virtual int Id { get; set; }
        public virtual Produto Produto { get; set; }
        public virtual ProdutoNivel2 ProdutoNivel2 { get; set; }
        public virtual PDA PDA { get; set; }
        public virtual FilaImpressao FilaImpressaoPDA { get; set; }

        public override bool Equals(object obj)
        {
            // The reference check runs first; == is not overloaded here, so this is an identity
            // test that skips the reflection when an object is compared with itself.
            if (this == obj)
                return true;

            // This requires an exact runtime type match, so an instance of a derived type never
            // equals a base-type instance, even with the same Id.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            PropertyInfo[] properties = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo thisProperty in properties.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object thisValue = thisProperty.GetValue(this, null);
                object objValue = thisProperty.GetValue(obj, null);

                if ((thisValue != null && objValue != null))
                {
                    if (!thisValue.Equals(objValue))
                    {
                        return false;
                    }
                }
                else if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var format = String.Empty;
            var values = new object[properties.Count()];
            var i = 0;

            foreach (var property in properties)
            {
                format += "{" + i + "}|";
                values[i] = property.GetValue(this, null);
                i++;
            }

            // With Id 7 the format is "{0}|" and the hashed text is "7|", so the hash agrees with
            // Equals.
            return String.Format(format, values).GetHashCode();
        }
    }
}
