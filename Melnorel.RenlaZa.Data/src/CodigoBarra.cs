/*
 * Stores a barcode string linked to a Pessoa and a Veiculo. Equality and hashing come from
 * reflection over primitive, string, DateTime and TimeSpan properties, which leaves only Id and
 * Codigo.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class CodigoBarra
    {
        #region Campos Mapeados
        public virtual int Id { get; set; }
        public virtual string Codigo { get; set; }
        /// <summary>
        /// Equals and GetHashCode do not read this reference. Two barcodes with the same Id and
        /// Codigo compare equal even when they point to different people.
        /// </summary>
        public virtual Pessoa Pessoa { get; set; }
        /// <summary>
        /// This reference is skipped by Equals and GetHashCode in the same way.
        /// </summary>
        public virtual Veiculo Veiculo { get; set; }
        #endregion

        #region Campos de Apoio
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            // The exact runtime type must match before any property is read.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }
            PropertyInfo[] propriedades = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var propriedade in propriedades.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valor1 = propriedade.GetValue(this, null);
                var valor2 = propriedade.GetValue(obj, null);

                // Both null passes. Exactly one null fails, so Codigo null and "" differ.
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
            // The sorted order is Codigo then Id. Codigo "123" with Id 7 hashes the text "123|7|".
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
