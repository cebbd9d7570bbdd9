/*
 * Holds one parameter value of a SmartPOS machine, tying Valor to its ParametroAtributoLogico and
 * its owning MaquinaSmartPOS, whose LerParametro finds it by ParametroAtributoLogico.Id. Equality
 * and hashing use only Id and Valor through reflection. So two items with the same Id and Valor
 * count as one element in the owner's Parametros set, even when they point to different
 * parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa os valores dos parametros da Máquina SmartPOS
    /// </summary>
    public class ValorParametroMaquinaSmartPOS
    {
        #region Propriedades

        /// <summary>
        /// Id
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Valor
        /// </summary>
        public virtual string Valor { get; set; }

        /// <summary>
        /// Parâmetro
        /// </summary>
        public virtual ParametroAtributoLogico ParametroAtributoLogico { get; set; }

        /// <summary>
        /// Maquina SmartPOS
        /// </summary>
        public virtual MaquinaSmartPOS MaquinaSmartPOS { get; set; }

        #endregion

        #region Equals e GetHashCode

        /// <summary>
        /// Equal when same reference, or same exact runtime type with Id and Valor matching; a null
        /// Valor on both sides counts as a match, a null on one side does not.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if ((obj == null) || (obj.GetType() != this.GetType()))
                return false;

            PropertyInfo[] lstPropriedades = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // The filter keeps only Id (int) and Valor (string); the two reference properties are
            // never read here.
            foreach (PropertyInfo oPropriedade in lstPropriedades.Cast<PropertyInfo>().Where(p =>
                        p.PropertyType.IsPrimitive ||
                        (new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))))
            {
                object sValorOrigem = oPropriedade.GetValue(this, null);
                object sValorDestino = oPropriedade.GetValue(obj, null);

                if (sValorOrigem != null && sValorDestino != null)
                {
                    if (!sValorOrigem.Equals(sValorDestino))
                        return false;
                }
                else if ((sValorOrigem != null && sValorDestino == null) ||
                         (sValorOrigem == null && sValorDestino != null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorted by name the properties are Id then Valor, so Id 3 with Valor "S" formats as
            // "3|S|" and Id 3 with a null Valor as "3||".
            IEnumerable<PropertyInfo> lstPropriedades = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).
                Cast<PropertyInfo>().
                Where(p => p.PropertyType.IsPrimitive ||
                    (new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))).
                OrderBy((PropertyInfo p) => p.Name);

            string sFormatacao = string.Empty;
            object[] lstValores = new object[lstPropriedades.Count()];

            int iContador = 0;
            foreach (PropertyInfo Propriedade in lstPropriedades)
            {
                sFormatacao += "{" + iContador + "}|";
                lstValores[iContador] = Propriedade.GetValue(this, null);
                iContador++;
            }

            // The hash comes from the formatted text, so it changes if Id is assigned or Valor is
            // edited while the item sits in a set.
            int iHashCode = string.Format(sFormatacao, lstValores).GetHashCode();

            return iHashCode;
        }

        #endregion
    }
}
