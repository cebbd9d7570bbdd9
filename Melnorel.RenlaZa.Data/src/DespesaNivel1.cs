/*
 * Top level of the three-level expense category tree. All three of its properties are simple
 * values, so Equals compares Id, Descricao and GerarResultadoOperacional, and GetHashCode hashes
 * them in name order.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class DespesaNivel1
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        /// <summary>
        /// A string, so string.Equals compares it character by character; case and spacing both
        /// matter.
        /// </summary>
        public virtual string GerarResultadoOperacional { get; set; }

        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            // GetType() gives the runtime type, so the exact-match test also rejects any derived
            // instance.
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
                if (value != null &&
                    objValue != null)
                {
                    // value.Equals runs the boxed type's own Equals, so the int Id compares by
                    // number and Descricao by characters.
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
            var values = new object[selProperties.Count()];
            int i = 0;
            foreach (var property in selProperties)
            {
                // The placeholder number and the array index are both i, so each value lands in
                // its own slot.
                s += "{" + i + "}|";
                values[i] = property.GetValue(this, null);
                i++;
            }
            // In name order the slots are Descricao, GerarResultadoOperacional, Id, so Id 4,
            // Descricao "Vendas" and a null flag give the text "Vendas||4|" before hashing.
            return string.Format(s, values).GetHashCode();
        }

    }
}
