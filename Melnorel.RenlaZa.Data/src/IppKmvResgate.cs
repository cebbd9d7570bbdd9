/*
 * Holds one redemption per order, identified by PdvId, EmpresaId, CodPedido and CpfConsumidor with
 * a status and inclusion date, and owns its IppKmvResgateItens in Itens. The constructor gives
 * every new instance an empty ordered set, so items can be added without a null check. Equality
 * and hashing compare only the scalar properties by reflection, so Itens never affects whether two
 * redemptions are equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Entidade que representa os dados do Resgate feito com IPP
    /// </summary>
    public class IppKmvResgate
    {
        #region Propriedades
        public virtual int Id { get; set; }
        public virtual int PdvId { get; set; }
        public virtual int EmpresaId { get; set; }
        public virtual int CodPedido { get; set; }
        public virtual string CpfConsumidor { get; set; }

        public virtual string StatusProcessamento { get; set; }
        public virtual DateTime DataInclusao { get; set; }

        /// <summary>
        /// Each item points back through its IppKmvResgate property; the set relies on the items'
        /// own Equals and GetHashCode, which ignore that back-reference and the amounts.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<IppKmvResgateItens> Itens { get; set; }
        #endregion

        public IppKmvResgate()
        {
            // OrderedSet keeps items in the order they were added.
            this.Itens = new OrderedSet<IppKmvResgateItens>();
        }

        #region Equals e GetHashCode

        /// <summary>
        /// Equal when same reference, or same exact runtime type with Id, PdvId, EmpresaId,
        /// CodPedido, CpfConsumidor, StatusProcessamento and DataInclusao equal; two redemptions
        /// with different Itens can be equal.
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
            // Sorted by name: CodPedido, CpfConsumidor, DataInclusao, EmpresaId, Id, PdvId,
            // StatusProcessamento; Itens is a set type and is never formatted.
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

            // Changing StatusProcessamento after the object is placed in a hashed set changes its
            // hash.
            int iHashCode = string.Format(sFormatacao, lstValores).GetHashCode();

            return iHashCode;
        }

        #endregion
    }
}
