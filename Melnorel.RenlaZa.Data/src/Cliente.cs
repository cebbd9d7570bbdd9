/*
 * Models a customer built on Pessoa, with a name test for the preferencial or consumidor customer
 * and value-based Equals and GetHashCode. GetProperties also returns inherited public properties,
 * so both methods compare and hash the Pessoa values as well.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Cliente : Pessoa
    {
        /// <summary>
        /// Valida se esse cliente é preferecial/consumidor
        /// </summary>
        /// <returns></returns>
        public virtual bool ValidarClientePreferencialConsumidor()
        {
            // Nome must not be null, since ToUpper is called on it. The match is a substring test
            // on uppercase text, so "Consumidor Final" and "cliente preferencial" both return
            // true.
            return Nome.ToUpper().Contains("PREFERENCIAL") || Nome.ToUpper().Contains("CONSUMIDOR");
        }

        #region Campos de Apoio
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            // The exact runtime type must match, so a Cliente never equals a plain Pessoa holding
            // the same values.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }
            PropertyInfo[] propriedades = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var propriedade in propriedades.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valor1 = propriedade.GetValue(this, null);
                var valor2 = propriedade.GetValue(obj, null);

                // Two nulls match. One null against a value does not.
                if (valor1 != null && valor2 != null)
                {
                    if (!valor1.Equals(valor2))
                        return false;
                }
                else if (valor1 == null && valor2 != null || valor1 != null && valor2 == null)
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorting by name fixes the placeholder order, so the same values always build the
            // same text and hash.
            var campos = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            var camposFormatados = "";
            var valoresCampos = new object[campos.Count()];

            int i = 0;
            foreach (var campo in campos)
            {
                camposFormatados += "{" + i.ToString() + "}|";
                valoresCampos[i] = campo.GetValue(this, null);
                i++;
            }

            return string.Format(camposFormatados, valoresCampos).GetHashCode();
        }
        #endregion
    }
}
