/*
 * Links a Combustivel_Id within an Empresa_Id to a Codigo_Ipp string, storing the related ids as
 * plain ints instead of object references. Every property is a simple value, so the reflective
 * Equals and GetHashCode compare all four.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Entidade que representa os dados de um produto IPP
    /// </summary>
    public class IppCombustivel
    {
        #region Propriedades
        /// <summary>
        /// Id, Empresa_Id, Combustivel_Id and Codigo_Ipp each take part in Equals and GetHashCode,
        /// so changing any of them changes the hash.
        /// </summary>
        public virtual int Id { get; set; }
        public virtual int Empresa_Id { get; set; }
        public virtual int Combustivel_Id { get; set; }
        public virtual string Codigo_Ipp { get; set; }
        #endregion

        #region Equals e GetHashCode

        /// <summary>
        /// Equal when same reference, or same exact runtime type with all four values equal; a null
        /// Codigo_Ipp matches only another null.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if ((obj == null) || (obj.GetType() != this.GetType()))
                return false;

            PropertyInfo[] lstPropriedades = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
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
            // Sorted by name: Codigo_Ipp, Combustivel_Id, Empresa_Id, Id; so Codigo_Ipp "A1",
            // Combustivel_Id 3, Empresa_Id 7 and Id 12 format as "A1|3|7|12|".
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

            // A null Codigo_Ipp and an empty one format to the same text and share a hash, while
            // Equals still tells them apart.
            int iHashCode = string.Format(sFormatacao, lstValores).GetHashCode();

            return iHashCode;
        }

        #endregion
    }
}
