/*
 * Links a machine, identified by SerialHD, to a PDV and a PDA. Equals and GetHashCode reflect over
 * public primitive, string, DateTime and TimeSpan properties, which here are only Id and SerialHD.
 * The PDV and PDA references never affect equality or the hash.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Computador
    {
        #region Campos Mapeados
        public virtual int Id { get; set; }
        public virtual string SerialHD { get; set; }
        public virtual PDV PDV { get; set; }
        public virtual PDA PDA { get; set; }
        #endregion

        #region Campos de Apoio
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            // The exact runtime type is required, so a subclass instance never equals a
            // Computador.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }
            PropertyInfo[] propriedades = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var propriedade in propriedades.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valor1 = propriedade.GetValue(this, null);
                var valor2 = propriedade.GetValue(obj, null);

                // Two nulls match. A null SerialHD against any string does not.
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
            // The sorted order is Id then SerialHD. Id 2 with SerialHD "ABC" hashes the text
            // "2|ABC|".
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

            // Changing Id or SerialHD changes the hash. Reassigning PDV or PDA leaves it
            // unchanged.
            return string.Format(camposFormatados, valoresCampos).GetHashCode();
        }
        #endregion
    }
}
