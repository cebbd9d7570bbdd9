/*
 * Holds the cheques of a Pagamento as an ordered set and defines equality and hashing by
 * reflection over primitive, string, DateTime and TimeSpan properties. Only Id has such a type
 * here. Equals also refuses to match any instance whose Id is 0 against another instance.
 */
using Iesi.Collections.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class DetalhePagamentoCheque
    {
        public virtual int Id { get; set; }
        public virtual Pagamento Pagamento { get; set; }
        public virtual Iesi.Collections.Generic.ISet<Cheque> Cheques { get; set; }

        public DetalhePagamentoCheque()
        {
            // Starts as an empty OrderedSet, so Cheques is non-null after construction unless a
            // caller assigns null.
            Cheques = new OrderedSet<Cheque>();
        }

        /// <summary>
        /// Only Id is a compared type here, so two saved records with the same Id are equal whatever
        /// their Pagamento or cheques; an unsaved record equals only itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;
            if (Id == 0) return false;
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p =>
                    p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (PropertyInfo property in properties)
            {
                var val1 = property.GetValue(this, null);
                var val2 = property.GetValue(obj, null);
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

        /// <summary>
        /// With Id as the only compared property, the format string is "{0}|", so Id 7 hashes the
        /// text "7|". Every instance with Id 0 shares the hash of "0|", which is allowed for
        /// objects that Equals treats as unequal.
        /// </summary>
        public override int GetHashCode()
        {
            var props = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p =>
                    p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var hash = string.Empty;
            var values = new object[props.Count()];
            var i = 0;
            foreach (var prop in props)
            {
                hash += "{" + i + "}|";
                values[i++] = prop.GetValue(this, null);
            }

            return string.Format(hash, values).GetHashCode();
        }

    }
}
