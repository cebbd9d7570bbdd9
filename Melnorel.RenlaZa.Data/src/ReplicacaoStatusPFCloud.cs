/*
 * Holds how far replication toward the cloud has progressed, as an ORM-mapped entity with an
 * integer key and the last replicated source id. Equality and hashing are value-based. Equals
 * compares every public instance property whose type is primitive, string, DateTime or TimeSpan.
 * GetHashCode formats those same properties, sorted by name, into one string and hashes it. So two
 * separately loaded instances with the same Id and counter are equal and hash alike.
 */
namespace Melnorel.RenlaZa.Data
{
    using Iesi.Collections.Generic;
    using System;
    using System.Collections;
    using System.Data;
    using System.Linq;
    using System.Reflection;
    using System.Collections.Generic;

    /// <summary>
    /// Entidade <see cref="ReplicacaoStatusPFCloud"/>.
    /// </summary>
    public class ReplicacaoStatusPFCloud
    {
        public virtual int Id
        {
            get;
            set;
        }

        public virtual int UltimoIdReplicadoOrigemCF
        {
            get;
            set;
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;
            bool result;

            // The exact runtime type must match, so a subclass instance never equals a base
            // instance, and both sides yield the same reflected property list.
            if (obj == null || obj.GetType() != GetType())
            {
                result = false;
                return result;
            }

            IEnumerable<PropertyInfo> properties = GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new [] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType));

            foreach (PropertyInfo property in properties)
            {
                object value1 = property.GetValue(this, null);
                object value2 = property.GetValue(obj, null);

                if (value1 != null && value2 != null)
                {
                    if (!value1.Equals(value2))
                    {
                        result = false;
                        return result;
                    }
                }
                else if (value1 == null && value2 != null || value1 != null && value2 == null)
                {
                    result = false;
                    return result;
                }
            }

            result = true;

            return result;
        }

        public override int GetHashCode()
        {
            IEnumerable<PropertyInfo> properties = GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new [] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string objetoACalcularHashCode = string.Empty;
            object[] argumentosDoObjetoACalcularHashCode = new object[properties.Count()];
            int i = 0;

            foreach (PropertyInfo property in properties)
            {
                // Builds a composite format such as "{0}|{1}|". With Id 5 and
                // UltimoIdReplicadoOrigemCF 12 the formatted text is "5|12|", and the hash of that
                // string is returned.
                objetoACalcularHashCode += "{" + i + "}|";
                argumentosDoObjetoACalcularHashCode[i] = property.GetValue(this, null);
                i++;
            }
            int result = string.Format(objetoACalcularHashCode, argumentosDoObjetoACalcularHashCode).GetHashCode();

            return result;
        }
    }
}
