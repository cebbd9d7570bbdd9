/*
 * Alíquota entity with value equality. Equals and GetHashCode both use reflection to read every
 * public property of primitive, string, DateTime or TimeSpan type, which here are Id, ISS,
 * Percentual and QtdProdutosServicos. All four are settable, so the values that feed the hash must
 * not change while the object is in a hashed set or is a dictionary key.
 */
using System;
using System.Linq;
using System.Reflection;
using FluentNHibernate.Mapping;
using FluentNHibernate;

namespace Melnorel.RenlaZa.Data
{
	/// <summary>
	/// Alíquotas do PAF-ECF
	/// </summary>
    public class Aliquota
    {
        public virtual int Id { get; set; }
        public virtual bool ISS { get; set; }
        public virtual double Percentual { get; set; }
        public virtual int QtdProdutosServicos { get; set; }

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
            // The runtime types must match exactly, so a derived-type instance never equals a base
            // instance, even when every value is the same.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }
            foreach (PropertyInfo pi in GetType().GetProperties().Cast<PropertyInfo>()
                .Where(p => (p.PropertyType.IsPrimitive || typeof(string) == p.PropertyType || typeof(DateTime) == p.PropertyType || typeof(TimeSpan) == p.PropertyType)))
            {
                var valOriginal = pi.GetValue(this, null);
                var valCheck = pi.GetValue(obj, null);
                if (valOriginal != null && valCheck != null)
                {
                    // Boxed values compare with their own Equals, so Percentual uses exact double
                    // equality: 18 and 18.0000001 are different.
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
            var ProperiesToHash = GetType().GetProperties().Cast<PropertyInfo>()
                .Where(p => (p.PropertyType.IsPrimitive || typeof(string) == p.PropertyType || typeof(DateTime) == p.PropertyType || typeof(TimeSpan) == p.PropertyType))
                .OrderBy(p => p.Name);
            var huasehuash = string.Empty;
            object[] Parametros = new object[ProperiesToHash.Count()];
            var position = 0;
            foreach (var prop in ProperiesToHash)
            {
                // Each value is later formatted with the current culture, so the text, and so the
                // hash, depends on it. For example, Percentual 7.5 renders as "7,5" under pt-BR.
                huasehuash += "{" + position.ToString() + "}|";
                Parametros[position] = prop.GetValue(this, null);
                position++;
            }
            return string.Format(huasehuash, Parametros).GetHashCode();
        }
    }
}
