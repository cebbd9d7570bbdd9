/*
 * Describes a ticket product by CodigoTicket, Descricao, Ramo and Tipo. All properties are ints or
 * a string, so the reflection-based Equals and GetHashCode cover every one of them, Id included.
 */
namespace Melnorel.RenlaZa.Data
{
    using System;
    using System.Linq;

    public class ProdutoTicketCar
    {
        public virtual int Id { get; set; }

        public virtual int CodigoTicket { get; set; }

        public virtual string Descricao { get; set; }

        public virtual int Ramo { get; set; }

        public virtual int Tipo { get; set; }

        #region Equalls e HashCode
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            // Different runtime types never compare equal.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // Id takes part, so the same ticket code stored twice under different Id values gives
            // two unequal records.
            foreach (var property in properties.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType)))
            {
                object val1 = property.GetValue(this, null);
                object val2 = property.GetValue(obj, null);

                // Only Descricao can be null: two nulls match, and one null against text does not.
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                        return false;
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorted by name, the slots are CodigoTicket, Descricao, Id, Ramo and Tipo. Values 10,
            // "X", 1, 2 and 3 give "10|X|1|2|3|", and a null Descricao leaves its slot empty,
            // giving "10||1|2|3|".
            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string formatString = string.Empty;
            object[] parameters = new object[properties.Count()];
            int i = 0;
            foreach (var property in properties)
            {
                formatString += "{" + i + "}|";
                parameters[i] = property.GetValue(this, null);
                i++;
            }

            int hashCode = string.Format(formatString, parameters).GetHashCode();

            return hashCode;
        }
        #endregion
    }
}
