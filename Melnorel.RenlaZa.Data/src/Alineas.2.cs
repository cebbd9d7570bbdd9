/*
 * Alíneas entity whose Equals and GetHashCode work by reflection over its own public properties of
 * primitive, string, DateTime or TimeSpan type, which here are Id and Descricao. Both methods use
 * the same property filter, so two instances with equal values compare equal and hash alike. Both
 * properties are settable, so changing one while the object is in a hashed set or is a dictionary
 * key leaves it under a stale hash.
 */
using System;
using System.Linq;
using System.Reflection;
using FluentNHibernate.Mapping;
using FluentNHibernate;

namespace Melnorel.RenlaZa.Data
{
	/// <summary>
	/// Alíneas do PAF-ECF
	/// </summary>
    public class Alineas
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }

        /// <summary>
        /// Comparar valores dos campos tratados como PrimaryKeys
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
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
            // Properties of any other type are skipped. A pair where both values are null counts
            // as equal, while a single null against a value fails the comparison.
            foreach (PropertyInfo pi in GetType().GetProperties().Cast<PropertyInfo>()
                .Where(p => (p.PropertyType.IsPrimitive || typeof(string) == p.PropertyType || typeof(DateTime) == p.PropertyType || typeof(TimeSpan) == p.PropertyType)))
            {
                var valOriginal = pi.GetValue(this, null);
                var valCheck = pi.GetValue(obj, null);
                if (valOriginal != null && valCheck != null)
                {
                    if (!valOriginal.Equals(valCheck))
                    {
                        return false;
                    }
                }
                else if ((valOriginal == null && valCheck != null) || (valOriginal != null && valCheck == null))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Ajustar o hash code para as PrimaryKeys
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Sorting by name gives each property a fixed placeholder position, because
            // GetProperties does not guarantee any order.
            var ProperiesToHash = GetType().GetProperties().Cast<PropertyInfo>()
                .Where(p => (p.PropertyType.IsPrimitive || typeof(string) == p.PropertyType || typeof(DateTime) == p.PropertyType || typeof(TimeSpan) == p.PropertyType))
                .OrderBy(p => p.Name);
            var huasehuash = string.Empty;
            object[] Parametros = new object[ProperiesToHash.Count()];
            var position = 0;
            foreach (var prop in ProperiesToHash)
            {
                // With Descricao "X" and Id 3, the format becomes "{0}|{1}|" and the text becomes
                // "X|3|". A null Descricao formats as empty text, giving "|3|".
                huasehuash += "{" + position.ToString() + "}|";
                Parametros[position] = prop.GetValue(this, null);
                position++;
            }
            return string.Format(huasehuash, Parametros).GetHashCode();
        }
    }
}
