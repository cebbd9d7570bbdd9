/*
 * Specialises PerfilLogico for a pump nozzle, adding the set of values that apply to it. Equality
 * reflects over all public instance properties of the runtime type, which takes in the simple
 * properties inherited from PerfilLogico, and it ignores the Valores set.
 */
namespace Melnorel.RenlaZa.Data
{
    using System.Collections;
    using System.Collections.Generic;
    using Iesi.Collections.Generic;
    using System;
    using System.Data;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Entidade <see cref="PerfilBico"/>.
    /// </summary>
    public class PerfilBico : PerfilLogico
    {
        /// <summary>
        /// Valores do Perfil se o Perfil for Bico.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<ValorPerfilBico> Valores
        {
            get;
            set;
        }

        #region Object Overrides

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;
            bool result;

            // Because the runtime types must be identical, a PerfilBico never equals a
            // PerfilLogico or any other subclass, even with the same inherited values.
            if (obj == null || obj.GetType() != GetType())
            {
                result = false;
                return result;
            }

            // GetProperties without DeclaredOnly also returns inherited public properties, so any
            // primitive, string or date property defined on PerfilLogico is compared here.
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
                    // Each value is compared with its own Equals, and the first mismatch returns
                    // false without reading the remaining properties.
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

            // The hash text uses the same selection sorted by name, with inherited and declared
            // properties in one alphabetical order, which keeps it consistent with Equals.
            string objetoACalcularHashCode = string.Empty;
            object[] argumentosDoObjetoACalcularHashCode = new object[properties.Count()];
            int i = 0;

            foreach (PropertyInfo property in properties)
            {
                objetoACalcularHashCode += "{" + i + "}|";
                argumentosDoObjetoACalcularHashCode[i] = property.GetValue(this, null);
                i++;
            }
            int result = string.Format(objetoACalcularHashCode, argumentosDoObjetoACalcularHashCode).GetHashCode();

            return result;
        }

        #endregion

        #region Construtores

        /// <summary>
        /// Leaves Valores unset, so a caller or the ORM must supply the set.
        /// </summary>
        public PerfilBico() : base()
        {
        }

        #endregion
    }
}
