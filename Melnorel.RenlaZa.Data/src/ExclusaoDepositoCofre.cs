/*
 * Records the exclusion of a set of safe deposits: when it happened, why, for which business day
 * and shift, and which user authorised it, with the affected DepositoCofre entries kept in a set.
 * Equality and hashing are built by reflection over scalar properties only, so the deposit set and
 * the user take no part.
 */
using System;
using System.Linq;
using System.Reflection;
using Iesi.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class ExclusaoDepositoCofre
    {
        public virtual int Id { get; set; }

        public virtual DateTime DataHoraExclusaoCPU { get; set; }

        public virtual string MotivoExclusao { get; set; }

        public virtual DateTime DataMovimento { get; set; }

        public virtual int Turno { get; set; }

        public virtual Usuario UsuarioAutorizador { get; set; }

        public virtual ISet<DepositoCofre> Depositos { get; set; }

        /// <summary>
        /// Starts with an empty, insertion-ordered set, so Depositos is not null on a freshly built
        /// instance and deposits can be added right away.
        /// </summary>
        public ExclusaoDepositoCofre()
        {
            this.Depositos = new OrderedSet<DepositoCofre>();
        }

        /// <summary>
        /// MotivoExclusao is the only reference-typed property compared, so a null reason on one
        /// side only makes the two unequal. Id, both dates and Turno are compared as boxed values.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            // Here we want to compare fields that are primitive type only
            var type = this.GetType();
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>();

            foreach (var prop in props.Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var val1 = prop.GetValue(this, null);
                var val2 = prop.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                    {
                        return false;
                    }
                }
                else if (val1 != null || val2 != null)
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Here we want to generate a hash code from fields that are primitive type only
            var type = this.GetType();
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>();

            var filteredProps = props.Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                      .OrderBy(p => p.Name);

            // string.Format writes a null argument as nothing, so a null reason and a zero-length
            // reason hash alike even though Equals tells them apart. A collision like this is
            // allowed for a hash.
            var mask = string.Empty;
            var values = new object[filteredProps.Count()];

            var index = 0;
            foreach (var prop in filteredProps)
            {
                mask += "{" + index + "}|";
                values[index] = prop.GetValue(this, null);
                index++;
            }

            return string.Format(mask, values).GetHashCode();
        }
    }
}
