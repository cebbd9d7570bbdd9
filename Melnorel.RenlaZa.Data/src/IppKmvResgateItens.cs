/*
 * Holds one redeemed item within an IppKmvResgate, with its CodBarraIpp, ItemVendaId, NsuOrigem,
 * message, error code, balances, redeemed value and status. Equality and hashing use reflection
 * over the int and string properties only, so the parent reference and the three double? amounts
 * never take part.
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
    /// Entidade que representa os itens do Resgate feito com IPP
    /// </summary>
    public class IppKmvResgateItens
    {
        #region Propriedades
        public virtual int Id { get; set; }
        /// <summary>
        /// Back-reference to the owning redemption, whose Itens set holds this object; as a
        /// reference type it is ignored by Equals and GetHashCode.
        /// </summary>
        public virtual IppKmvResgate IppKmvResgate { get; set; }
        public virtual string CodBarraIpp { get; set; }
        public virtual string NsuOrigem { get; set; }

        public virtual string MsgKmv { get; set; }
        public virtual string CodigoErro { get; set; }

        public virtual int ItemVendaId { get; set; }
        public virtual double? SaldoKmv { get; set; }
        public virtual double? SaldoReais { get; set; }
        /// <summary>
        /// Nullable&lt;double&gt; is not primitive, so SaldoKmv, SaldoReais and ValorResgatado do
        /// not count in Equals or the hash.
        /// </summary>
        public virtual double? ValorResgatado { get; set; }
        public virtual string StatusResgate { get; set; }
        #endregion

        #region Equals e GetHashCode

        /// <summary>
        /// Equal when same reference, or same exact runtime type with Id, CodBarraIpp, NsuOrigem,
        /// MsgKmv, CodigoErro, ItemVendaId and StatusResgate equal. Two unsaved items with Id 0 and
        /// the same strings and ItemVendaId are therefore equal, so the parent's set keeps only one
        /// of them.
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
            // Sorted by name: CodBarraIpp, CodigoErro, Id, ItemVendaId, MsgKmv, NsuOrigem,
            // StatusResgate; Id 8, ItemVendaId 15 and only StatusResgate "OK" set format as
            // "||8|15|||OK|".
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

            // Updating StatusResgate or CodigoErro on an item already in the parent's Itens set
            // changes its hash.
            int iHashCode = string.Format(sFormatacao, lstValores).GetHashCode();

            return iHashCode;
        }

        #endregion
    }
}
