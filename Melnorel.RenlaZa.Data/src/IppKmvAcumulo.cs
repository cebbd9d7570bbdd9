/*
 * Holds one accumulation record keyed by PdvId, EmpresaId and CodPedido. It carries CpfConsumidor,
 * NsuOrigem, message, balances, accumulated value, error code, processing status and inclusion
 * date. Equality and hashing go by reflection over its int, string and DateTime properties. The
 * three double? amounts are Nullable<double>, which is not a primitive type, so they never affect
 * either.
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
    /// Entidade que representa os dados do Acumulo feito com IPP
    /// </summary>
    public class IppKmvAcumulo
    {
        #region Propriedades
        public virtual int Id { get; set; }
        public virtual int PdvId { get; set; }
        public virtual int EmpresaId { get; set; }
        public virtual int CodPedido { get; set; }
        public virtual string CpfConsumidor { get; set; }
        public virtual string NsuOrigem { get; set; }

        public virtual string Msgkmv { get; set; }
        /// <summary>
        /// Null means no value; as Nullable&lt;double&gt; these amounts are left out of Equals and
        /// GetHashCode.
        /// </summary>
        public virtual double? SaldoKmv { get; set; }
        public virtual double? SaldoReais { get; set; }
        public virtual double? ValorAcumulado { get; set; }

        public virtual string CodErro { get; set; }

        public virtual string StatusProcessamento { get; set; }
        /// <summary>
        /// Non-nullable, so an unset record holds DateTime.MinValue; it is compared in Equals and
        /// formatted in the hash.
        /// </summary>
        public virtual DateTime DataInclusao { get; set; }
        #endregion

        #region Equals e GetHashCode

        /// <summary>
        /// Equal when same reference, or same exact runtime type with all int, string and DateTime
        /// properties equal; records differing only in SaldoKmv, SaldoReais or ValorAcumulado are
        /// equal.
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
            // The ten values are taken in name order, from CodErro, CodPedido, CpfConsumidor and
            // DataInclusao through to StatusProcessamento.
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

            // DataInclusao is formatted with the current culture's general pattern, which drops
            // milliseconds, so two records differing only in milliseconds share a hash yet are
            // unequal.
            int iHashCode = string.Format(sFormatacao, lstValores).GetHashCode();

            return iHashCode;
        }

        #endregion
    }
}
