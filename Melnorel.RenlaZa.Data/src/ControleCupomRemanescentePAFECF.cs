/*
 * Tracks, per Bico, the last Encerrante reading with its DataHoraEncerrante and a group of
 * last-seen ids for sales, aferições, maintenance and automation records. The ids are stored as
 * plain ints instead of references. So the reflective Equals and GetHashCode compare every
 * property except Bico.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Melnorel.RenlaZa.Data.Enum;


namespace Melnorel.RenlaZa.Data
{
    public class ControleCupomRemanescentePAFECF
    {
        #region Propriedades

        /// <summary>
        /// Id
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Bico
        /// </summary>
        public virtual Bico Bico { get; set; }

        /// <summary>
        /// Ultimo Valor do Encerrante
        /// </summary>
        public virtual Double Encerrante { get; set; }

        /// <summary>
        /// Ultima data que bateu o encerrante (baseado na data da venda)
        /// </summary>
        public virtual DateTime DataHoraEncerrante { get; set; }

        /// <summary>
        /// Ultima venda com cupom fiscal vendida
        /// </summary>
        public virtual int IdUltimaVendaCupomFiscal { get; set; }

        /// <summary>
        /// Ultima venda dos lancamentos manuais 
        /// </summary>
        public virtual int IdUltimaVendaLancamentoManual { get; set; }

        /// <summary>
        /// Ultima aferição do bico
        /// </summary>
        public virtual int IdUltimaAfericao { get; set; }

        /// <summary>
        /// Ultima manutenção do bico
        /// </summary>
        public virtual int IdUltimaManutencaoBico { get; set; }

        /// <summary>
        /// Ultimo abastecimento recebido da automação
        /// </summary>
        public virtual int IdUltimoAbastecimentoRecebidoAutomacao { get; set; }

        /// <summary>
        /// Venda para guardar o encerrante (considerando levantamento manual) 
        /// </summary>
        public virtual int IdVendaSaldoRemanescente { get; set; }
        #endregion        

        #region Equals e GetHashCode

        /// <summary>
        /// Equal when same reference, or same exact runtime type with Id, Encerrante,
        /// DataHoraEncerrante and the six other ids equal; Encerrante uses Double.Equals, so 10.0
        /// and 10.0000001 differ, while NaN equals NaN.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if ((obj == null) || (obj.GetType() != this.GetType()))
                return false;

            PropertyInfo[] lstPropriedades = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // Double and int are primitive and DateTime is listed, so of the ten properties only
            // Bico is skipped.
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
            // Sorted by name: DataHoraEncerrante, Encerrante, Id, IdUltimaAfericao,
            // IdUltimaManutencaoBico, IdUltimaVendaCupomFiscal, IdUltimaVendaLancamentoManual,
            // IdUltimoAbastecimentoRecebidoAutomacao, IdVendaSaldoRemanescente.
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

            // Encerrante is formatted with the current culture, so 1234.5 becomes "1234.5" or
            // "1234,5" depending on it; changing any value after adding the record to a hashed set
            // changes its hash.
            int iHashCode = string.Format(sFormatacao, lstValores).GetHashCode();

            return iHashCode;
        }

        #endregion
    }
}
