/*
 * Ties a barcode string to a Produto and records whether it follows GTIN. Equals and GetHashCode
 * compare Id, CodigoBarra and PadraoGTIN by reflection and leave the Produto reference out.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class CodigoBarraProduto
    {
        #region Campos Mapeados
        public virtual int Id { get; set; }
        public virtual string CodigoBarra { get; set; }
        /// <summary>
        /// Not compared, so two rows with the same Id, code and flag are equal whatever Produto
        /// they reference.
        /// </summary>
        public virtual Produto Produto { get; set; }
        /// <summary>
        /// Indica se o código de barras segue o padrão GTIN
        /// </summary>
        public virtual bool PadraoGTIN { get; set; }
        #endregion

        #region Campos de Apoio
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            // A subclass instance never matches, because the runtime types must be identical.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }
            PropertyInfo[] propriedades = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var propriedade in propriedades.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valor1 = propriedade.GetValue(this, null);
                var valor2 = propriedade.GetValue(obj, null);

                // Two nulls match. A null code against any string, "" included, does not.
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
            // The sorted order is CodigoBarra, Id, PadraoGTIN. "789100" with Id 3 and the flag set
            // gives "789100|3|True|", since a bool formats as True or False.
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

            // Changing any of the three compared values changes the hash.
            return string.Format(camposFormatados, valoresCampos).GetHashCode();
        }
        #endregion
    }
}
