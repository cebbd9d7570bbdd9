/*
 * Names a price group by Id and Descricao and gives it the same reflection-based Equals and
 * GetHashCode as the other entities. Both properties pass the filter, so together they decide
 * equality.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class GrupoPreco
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            // Different runtime types never compare equal, even with matching Id and Descricao.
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
                    // Id compares as an int and Descricao by ordinal string content, so "A" and
                    // "a" differ.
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
            // Name order puts Descricao before Id: Descricao "Padrao" with Id 7 formats to
            // "Padrao|7|" before hashing.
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
