/*
 * Records one ad hoc replication run by task name, version and reason, and compares and hashes
 * instances by those strings and Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ReplicacaoAvulsaEfetuada
    {
        public virtual int Id { get; set; }

        public virtual string Versao { get; set; }
        public virtual string NomeTarefaReplicacao { get; set; }
        public virtual string Motivo { get; set; }

        /// <summary>
        /// Any of the three strings may be null. Two nulls match, but null never matches an empty
        /// string, and the string comparison is ordinal and case-sensitive.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            { return true; }

            if ((obj == null) || (obj.GetType() != GetType()))
            { return false; }

            PropertyInfo[] propriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (PropertyInfo propriedade in propriedades.Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object valorEsta = propriedade.GetValue(this, null);
                object valorOutro = propriedade.GetValue(obj, null);

                if (valorEsta != null && valorOutro != null)
                {
                    if (!valorEsta.Equals(valorOutro))
                    {
                        return false;
                    }
                }
                else if ((valorEsta == null && valorOutro != null) || (valorEsta != null && valorOutro == null))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorted by name, the order is Id, Motivo, NomeTarefaReplicacao, Versao. With Id 1,
            // Motivo null and the other two "a" and "b", the string is "1||a|b|", so a null Motivo
            // and an empty one hash the same.
            IEnumerable<PropertyInfo> propriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            string format = string.Empty;
            object[] values = new object[propriedades.Count()];

            int i = 0;
            foreach (PropertyInfo propriedade in propriedades)
            {
                format += "{" + i + "}|";
                values[i] = propriedade.GetValue(this, null);
                i++;
            }

            // Text that contains the bar separator can make different records join to the same
            // string. That only makes their hashes collide; Equals still tells them apart.
            int hash = String.Format(format, values).GetHashCode();

            return hash;
        }
    }
}
