/*
 * Two replication records. One logs a one-off replication by version, task name and reason, and
 * the other keeps a single Id counter next to its own Id. Both classes compare and hash by
 * reflection over public primitive and string properties, which here covers every property each
 * one declares.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// All four properties are int or string, so every one of them takes part in Equals and
    /// GetHashCode.
    /// </summary>
    public class ReplicacaoAvulsaEfetuada
    {
        public virtual int Id { get; set; }
        public virtual string Versao { get; set; }
        public virtual string NomeTarefaReplicacao { get; set; }
        public virtual string Motivo { get; set; }

        /// <summary>
        /// Equal when the runtime types match and Id, Versao, NomeTarefaReplicacao and Motivo are
        /// all equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }
            var objType = this.GetType();
            foreach (var prop in objType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                var val1 = prop.GetValue(this, null);
                var val2 = prop.GetValue(obj, null);
                // Strings compare with ordinal, case-sensitive equality, so "Falha" and "falha" in
                // Motivo make the records differ.
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                    {
                        return false;
                    }
                }
                else if (val1 == null && val2 != null || val1 != null && val2 == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds one string from all four values in name order and hashes it.
        /// </summary>
        public override int GetHashCode()
        {
            var type = this.GetType();
            var propriedades = type
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                .OrderBy(x => x.Name);

            var formatter = string.Empty;
            var campos = new object[propriedades.Count()];
            var count = 0;
            // Names sort as Id, Motivo, NomeTarefaReplicacao, Versao, so slot {0} always holds Id.
            foreach (var val in propriedades)
            {
                formatter += string.Format("{{{0}}}|", count);
                campos[count] = val.GetValue(this, null);
                count++;
            }
            // Null strings format as empty. A null Motivo and an empty Motivo give the same hash
            // but are unequal under Equals.
            return string.Format(formatter, campos).GetHashCode();
        }
    }

    /// <summary>
    /// Holds a single counter, UltimoIdReplicadoOrigemCF, next to its own Id. Both ints are
    /// compared and hashed.
    /// </summary>
    public class ReplicacaoStatusPFCloud
    {
        public virtual int Id { get; set; }
        public virtual int UltimoIdReplicadoOrigemCF { get; set; }

        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }
            var objType = this.GetType();
            // Both int properties pass the filter, and being value types they are never null.
            foreach (var prop in objType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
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
                else if (val1 == null && val2 != null || val1 != null && val2 == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Hashes the two ints as text in name order.
        /// </summary>
        public override int GetHashCode()
        {
            var type = this.GetType();
            var propriedades = type
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                .OrderBy(x => x.Name);

            var formatter = string.Empty;
            var campos = new object[propriedades.Count()];
            var count = 0;
            foreach (var val in propriedades)
            {
                formatter += string.Format("{{{0}}}|", count);
                campos[count] = val.GetValue(this, null);
                count++;
            }
            // Id 1 and UltimoIdReplicadoOrigemCF 250 format as "1|250|" before hashing.
            return string.Format(formatter, campos).GetHashCode();
        }
    }
}
