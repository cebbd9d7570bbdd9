/*
 * Transportador adds no members of its own to Pessoa and overrides only value equality and
 * hashing. Both overrides reflect over the runtime type's public instance properties, so the
 * inherited Pessoa properties are the ones compared. The inherited parameter-based properties are
 * therefore evaluated on every call.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Representa o objeto Transportador
    /// </summary>
    public class Transportador : Pessoa
    {
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            // Requires an exact type match, so a Transportador never equals a plain Pessoa with
            // the same values; the reverse also holds, because Pessoa checks the same way.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            var propertyInfos = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (var prop in from p in propertyInfos.Cast<PropertyInfo>()
                                 where p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                                 select p)
                if (prop.GetValue(this, null) != null && prop.GetValue(obj, null) != null)
                {
                    if (!prop.GetValue(this, null).Equals(prop.GetValue(obj, null)))
                        return false;
                }
                else if (prop.GetValue(this, null) == null && prop.GetValue(obj, null) == null)
                    continue;
                else if ((prop.GetValue(this, null) == null && prop.GetValue(obj, null) != null) || (prop.GetValue(this, null) != null && prop.GetValue(obj, null) == null))
                    return false;
            return true;
        }

        public override int GetHashCode()
        {
            // Sorting by name fixes the placeholder order, so equal instances always build the
            // same formatted string.
            var propertyInfos = from p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                where p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                                orderby p.Name
                                select p;

            var hashCode = string.Empty;

            var values = new object[propertyInfos.Count()];
            var counter = 0;
            foreach (var prop in propertyInfos)
            {
                hashCode += "{" + counter + "}|";

                values[counter] = prop.GetValue(this, null);

                counter++;
            }

            // string.Format writes a null string as empty, so a null Nome and an empty Nome give
            // the same hash.
            return string.Format(hashCode, values).GetHashCode();
        }
    }
}
