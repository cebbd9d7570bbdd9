/*
 * Models a coverage area as an Id and a description. Equals and GetHashCode work by reflection
 * over public primitive, string, DateTime and TimeSpan properties, which here are exactly Id and
 * Descricao. The hash is taken from those values joined with "|".
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Cobertura
    {
        #region Campos Mapeados
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        #endregion

        #region Campos de Apoio
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            // The exact runtime type is required, so a subclass instance never equals a plain
            // Cobertura.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }
            PropertyInfo[] propriedades = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var propriedade in propriedades.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valor1 = propriedade.GetValue(this, null);
                var valor2 = propriedade.GetValue(obj, null);

                // Both null counts as a match. A null Descricao against "" does not.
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
            // The sorted order is Descricao then Id. Id 5 with "Norte" formats as "Norte|5|", and
            // with a null description as "|5|".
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

            // Changing Id or Descricao changes the hash.
            return string.Format(camposFormatados, valoresCampos).GetHashCode();
        }
        #endregion
    }
}
