/*
 * Bico profile that derives from PerfilLogico and holds a set of ValorPerfilBico entries, with
 * value equality computed by reflection. GetProperties also returns public properties inherited
 * from PerfilLogico, so those of primitive, string, DateTime or TimeSpan type drive Equals and
 * GetHashCode. The Valores set is an interface type, so it is never compared or hashed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Iesi.Collections.Generic;
using FluentNHibernate.Mapping;
using FluentNHibernate;

namespace Melnorel.RenlaZa.Data
{
	/// <summary>
	/// Representa a conexão da Forma Lógica das casas para ser gerado o PAF-ECF
	/// </summary>
    public class PerfilBico : PerfilLogico
    {
        #region Properties
        /// <summary>
        /// The contents of this set have no effect on equality. Two profiles with equal scalar
        /// properties but different Valores compare equal and share a hash.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<ValorPerfilBico> Valores { get; set; }
        #endregion
        #region Overrides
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
            // GetType returns the runtime type, so a PerfilBico never equals a plain PerfilLogico
            // or another subclass, even with matching values.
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
            // If no property passes the filter, the format string stays empty and every instance
            // hashes the same empty text. In that case Equals reports any two PerfilBico instances
            // as equal.
            var ProperiesToHash = GetType().GetProperties().Cast<PropertyInfo>()
                .Where(p => (p.PropertyType.IsPrimitive || typeof(string) == p.PropertyType || typeof(DateTime) == p.PropertyType || typeof(TimeSpan) == p.PropertyType))
                .OrderBy(p => p.Name);
            var huasehuash = string.Empty;
            object[] Parametros = new object[ProperiesToHash.Count()];
            var position = 0;
            foreach (var prop in ProperiesToHash)
            {
                huasehuash += "{" + position.ToString() + "}|";
                Parametros[position] = prop.GetValue(this, null);
                position++;
            }
            return string.Format(huasehuash, Parametros).GetHashCode();
        }
        #endregion
    }
}
