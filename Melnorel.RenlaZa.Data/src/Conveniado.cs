/*
 * Adds a registration number and a link to another Pessoa to the Pessoa record, and compares
 * members by value through reflection. GetType() returns the runtime type, and the property search
 * includes inherited public members, so the simple-valued properties of Pessoa take part in Equals
 * and GetHashCode alongside Matricula.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class Conveniado : Pessoa
    {
        public virtual string Matricula { get; set; }
        /// <summary>
        /// A reference to another Pessoa, so both value methods skip it; two members with equal
        /// values but different Conveniador compare equal.
        /// </summary>
        public virtual Pessoa Conveniador { get; set; }

        public override bool Equals(object obj)
        {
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

            // Reading a value through reflection boxes value types, and the boxed Equals still
            // compares values, so two boxed ints of 7 match.
            foreach (var propertyInfo in selProperties)
            {
                var value = propertyInfo.GetValue(this, null);
                var objValue = propertyInfo.GetValue(obj, null);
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
            // Count() runs the deferred query once to size the array, and the foreach runs it
            // again; both passes see the same sorted list.
            var values = new object[selProperties.Count()];
            int i = 0;
            foreach (var property in selProperties)
            {
                s += "{" + i + "}|";
                values[i] = property.GetValue(this, null);
                i++;
            }
            return string.Format(s, values).GetHashCode();
        }
    }
}
