/*
 * Stores a HashCodeConteudoTabela string per TabelaId and Data, tied to an ECF. Equality and
 * hashing compare Id, TabelaId, Data and HashCodeConteudoTabela by reflection. The ECF reference
 * is left out, so records for different ECF objects with matching values are equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Melnorel.RenlaZa.Data.Enum;


namespace Melnorel.RenlaZa.Data
{
    public class ControleAlteracaoDados
    {
        #region Propriedades

        /// <summary>
        /// Id
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Tabela
        /// </summary>
        public virtual int TabelaId { get; set; }

        /// <summary>
        /// Data Reducao Z
        /// </summary>
        public virtual DateTime Data { get; set; }

        /// <summary>
        /// ECF
        /// </summary>
        public virtual ECF ECF { get; set; }

        /// <summary>
        /// Hash code da tabela a ser PAF-ECF
        /// </summary>
        public virtual String HashCodeConteudoTabela { get; set; }

        #endregion

        #region Equals e GetHashCode

        /// <summary>
        /// Equal when same reference, or same exact runtime type with the four simple values equal;
        /// HashCodeConteudoTabela is compared with string Equals, which is ordinal and
        /// case-sensitive.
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
            // Sorted by name: Data, HashCodeConteudoTabela, Id, TabelaId; an unset Data still
            // formats as DateTime.MinValue.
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

            // Data is formatted in the current culture without milliseconds, so the same record
            // can hash differently under another culture, and two records milliseconds apart share
            // a hash while Equals tells them apart.
            int iHashCode = string.Format(sFormatacao, lstValores).GetHashCode();

            return iHashCode;
        }

        #endregion
    }
}
