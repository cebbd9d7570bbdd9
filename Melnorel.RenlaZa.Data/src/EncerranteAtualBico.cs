/*
 * Stores a nozzle meter reading and the time it was read. With no Id, its identity for Equals and
 * GetHashCode is the reading plus its timestamp. The Bico reference is skipped, so equal readings
 * taken at the same moment on two nozzles compare equal.
 */
using System.Linq;
namespace Melnorel.RenlaZa.Data
{
    public class EncerranteAtualBico
    {
        /// <summary>
        /// Compared with Double.Equals, which needs exactly the same value, so readings that differ
        /// only in a far decimal place are unequal.
        /// </summary>
        public virtual double Encerrante { get; set; }
        public virtual Bico Bico { get; set; }
        public virtual System.DateTime DataHoraLeitura { get; set; }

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
            // Only Encerrante and DataHoraLeitura pass the filter, so the loop runs at most twice.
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
            var values = new object[selProperties.Count()];
            int i = 0;
            foreach (var property in selProperties)
            {
                s += "{" + i + "}|";
                values[i] = property.GetValue(this, null);
                i++;
            }
            // Name order puts DataHoraLeitura before Encerrante, so the text is the formatted
            // timestamp, a bar, the formatted reading and a final bar; under a culture that uses
            // comma decimals, 1234.5 appears as 1234,5.
            return string.Format(s, values).GetHashCode();
        }
    }
}
