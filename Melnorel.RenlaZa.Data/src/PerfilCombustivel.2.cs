/*
 * PerfilCombustivel extends PerfilLogico with a set of ValorPerfilCombustivel values. It compares
 * and hashes instances by the public primitive, string, DateTime and TimeSpan properties of the
 * runtime type, inherited ones included, read by reflection on each call. Valores is a set and
 * falls outside that filter, so two profiles that differ only in their values are equal.
 */
using System;
using System.Linq;
using System.Reflection;
using Iesi.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class PerfilCombustivel : PerfilLogico
    {
        public virtual ISet<ValorPerfilCombustivel> Valores { get; set; }

        #region Sobre sobreposição de hashcode/equals
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            // Without BindingFlags.DeclaredOnly, the public properties declared in PerfilLogico
            // are returned too; if none of them qualifies, the loop never runs and any two
            // instances of the same type are equal.
            var properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in properties)
            {
                var val1 = property.GetValue(this, null);
                var val2 = property.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    if (val1.Equals(val2))
                        continue;
                    else
                        return false;
                }

                if (val1 == null && val2 != null || val1 != null && val2 == null)
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            var props = this.GetType()
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);
            string format = string.Empty;

            object[] values = new object[props.Count()];
            int idx = 0;
            foreach (var prop in props)
            {
                // In that case the format stays empty, and every instance hashes the empty string
                // alike.
                format += "{" + idx + "}|";
                values[idx] = prop.GetValue(this, null);
                ++idx;
            }

            return (string.Format(format, values).GetHashCode());
        }
        #endregion
    }
}
