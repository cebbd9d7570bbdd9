/*
 * Middle level of the expense category tree, pointing up to its DespesaNivel1 parent. Only Id and
 * Descricao are simple values, so two level-two records with equal Id and Descricao compare equal
 * and hash alike, whatever their parents are.
 */
using System.Linq;
namespace Melnorel.RenlaZa.Data
{
    public class DespesaNivel2
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        /// <summary>
        /// Skipped by Equals and GetHashCode, because its type is a class and not a primitive,
        /// string, DateTime or TimeSpan.
        /// </summary>
        public virtual DespesaNivel1 DespesaNivel1 { get; set; }

        public override bool Equals(object obj)
        {
            // The same reference returns true at once, without reading any property.
            if (this == obj) return true;
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            var selProperties =
                from p in properties.Cast<System.Reflection.PropertyInfo>()
                where p.PropertyType.IsPrimitive || new[]
                {
                    typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)
                }.Contains(p.PropertyType)
                select p;
            foreach (var propertyInfo in selProperties)
            {
                var value = propertyInfo.GetValue(this, null);
                var objValue = propertyInfo.GetValue(obj, null);
                // When both values are present they must be equal; when both are null the property
                // counts as a match.
                if (value != null &&
                    objValue != null)
                {
                    if (!value.Equals(objValue))
                        return false;
                }
                else if (((value == null) && (objValue != null)) ||
                         ((value != null) && (objValue == null))
                )
                {
                    return false;
                }
            }
            return true;
        }
        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            var selProperties =
               from p in properties.Cast<System.Reflection.PropertyInfo>()
               where p.PropertyType.IsPrimitive || new[]
               {
                    typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)
               }.Contains(p.PropertyType)
               orderby p.Name
               select p;
            string s = string.Empty;
            // The array length equals the number of selected properties, two here, so every
            // placeholder in the format has a value.
            var values = new object[selProperties.Count()];
            int i = 0;
            foreach (var property in selProperties)
            {
                s += "{" + i + "}|";
                values[i] = property.GetValue(this, null);
                i++;
            }
            // With Id 2 and Descricao "Frota" the text is "Frota|2|", because name order puts
            // Descricao first.
            return string.Format(s, values).GetHashCode();
        }
    }
}
