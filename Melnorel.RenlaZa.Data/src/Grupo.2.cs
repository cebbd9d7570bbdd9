/*
 * Holds a named group with its set of access permissions and compares groups by value through
 * reflection. Only Id and Nome pass the primitive, string, DateTime and TimeSpan filter. Two
 * groups with equal Id and Nome are equal whatever permissions they hold.
 */
using System;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Newtonsoft.Json;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class Grupo
    {
        public virtual int Id { get; set; }
        public virtual string Nome { get; set; }
        /// <summary>
        /// Json.NET applies the named converter to this property; its type argument names the
        /// concrete OrderedSet&lt;PermissaoAcesso&gt; behind the interface-typed set. No
        /// constructor fills Permissoes, so it stays null until assigned or deserialized.
        /// </summary>
        [JsonConverter(typeof(JsonConcreteTypeConverter<Iesi.Collections.Generic.OrderedSet<PermissaoAcesso>>))]
        public virtual ISet<PermissaoAcesso> Permissoes { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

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
            // Ordered by name as Id then Nome: Id 2 with Nome "Gerentes" formats to "2|Gerentes|"
            // before hashing.
            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                     .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                     .OrderBy(p => p.Name);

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
