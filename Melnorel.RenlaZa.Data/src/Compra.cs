/*
 * Holds a purchase for a movement date and shift with its set of items, and compares purchases by
 * value. The reflective Equals and GetHashCode keep only primitive, string, DateTime and TimeSpan
 * properties, here Id, DataMovimento and TurnoMovimento. The Itens set is skipped, so two
 * purchases with those three values equal are equal whatever their items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iesi.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class Compra
    {
        /// <summary>
        /// Itens is left null here; callers must assign a set before adding items.
        /// </summary>
        public Compra() { }

        #region Getters/Setters
        public virtual Int32 Id { get; set; }
        public virtual DateTime DataMovimento { get; set; }
        public virtual Int16 TurnoMovimento { get; set; }
        /// <summary>
        /// Not part of equality or hashing, so adding or removing items does not change a
        /// purchase's hash.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<ItemCompra> Itens { get; set; }
        #endregion

        //sobrescrevendo acessadores equals e hashcode para validação de dados duplicatas (com problema operador '=' == ainda funcionando como do referenceCode e não do GetHashCode(), ideal sobrescrever o operador '=' tb
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Subclasses and other types are rejected before reflection runs.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            foreach (var prop in (from p in properties.Cast<System.Reflection.PropertyInfo>()
                                  where p.PropertyType.IsPrimitive ||
                                        new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                                  select p))
            {
                var val1 = prop.GetValue(this, null);
                var val2 = prop.GetValue(obj, null);

                // Boxed values are compared with their own Equals, so a DateTime must match to the
                // tick.
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                    {
                        return false;
                    }
                }
                else if (val1 != null || val2 != null)
                {
                    if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType()
                .GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .Cast<System.Reflection.PropertyInfo>()
                .Where(p =>
                    p.PropertyType.IsPrimitive ||
                        new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var format = String.Empty;
            var args = new Object[properties.Count()];
            var index = 0;

            foreach (var prop in properties)
            {
                // In name order this yields "{0}|{1}|{2}|" for DataMovimento, Id and
                // TurnoMovimento.
                format += "{" + index + "}" + "|";
                args[index] = prop.GetValue(this, null);

                index++;
            }

            // Example: Id 12, shift 2 and some date give "<date>|12|2|", with the date in
            // current-culture format; that text's hash is returned.
            return String.Format(format, args).GetHashCode();
        }
    }
}
