/*
 * Adds reflection-based value equality to a Pessoa subtype that declares no properties of its own.
 * GetProperties also returns public properties inherited from Pessoa. The comparison and hash
 * therefore run over Pessoa's primitive, string, DateTime and TimeSpan properties.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class Fornecedor : Pessoa
    {
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            // The exact runtime type must match, so a Fornecedor never equals a Pessoa or
            // Funcionario holding the same data.
            if ((object)obj == null || obj.GetType() != this.GetType())
                return false;

            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                     .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in props)
            {
                var thisValue = property.GetValue(this, null);
                var objValue = property.GetValue(obj, null);

                if (thisValue != null && objValue != null)
                {
                    if (!thisValue.Equals(objValue))
                        return false;

                    continue;
                }

                if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                     .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                     .OrderBy(p => p.Name);

            // Values are joined in property-name order, so two properties give "{0}|{1}|" and a
            // text such as "a|b|" to hash.
            var format = String.Empty;
            var args = new object[props.Count()];
            var x = 0;

            foreach (var property in props)
            {
                format += "{" + x + "}|";
                args[x] = property.GetValue(this, null);
                x++;
            }

            return String.Format(format, args).GetHashCode();
        }
    }
}
