/*
 * Holds one Z reduction read from a fiscal printer: identification, firmware, counters, totals,
 * timestamps, the COO range and two sets of totalizers. System.ComponentModel attributes control
 * how property grids show the fields. Browsable(false) hides Id, ECF and the COO range, ReadOnly
 * marks counters and recording dates, and DisplayName supplies labels. Filtravel(false) is on
 * every property except Id and ECF. Equals and GetHashCode read the scalar properties through
 * reflection, so adding a scalar property automatically makes it part of equality and hashing.
 */
using Iesi.Collections.Generic;

using Melnorel.RenlaZa.Data.Enum;

using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Fiscal printer end-of-day reduction record. Value equality covers the counters, totals,
    /// dates, strings and flags, but not ECF or the totalizer sets.
    /// </summary>
    public class ReducaoZ
    {
        /// <summary>
        /// Hidden from grids, but still compared in Equals and hashed.
        /// </summary>
        [Browsable(false)]
        public virtual int Id { get; set; }

        /// <summary>
        /// A reference type, so neither Equals nor GetHashCode looks at it.
        /// </summary>
        [Browsable(false)]
        public virtual ECF ECF { get; set; }

        [DisplayName("Número ECF")]
        [Filtravel(false)]
        public virtual short NumeroECF { get; set; }

        [DisplayName("Número Usuário ECF")]
        [Filtravel(false)]
        public virtual short NumeroUsuarioECF { get; set; }

        [DisplayName("Versão do Firmware do ECF")]
        [Filtravel(false)]
        public virtual string VersaoFirmwareECF { get; set; }

        /// <summary>
        /// DateTime values compare by ticks, so two timestamps in the same second but different
        /// milliseconds are unequal.
        /// </summary>
        [DisplayName("Data e Hora de Gravação do Firmware")]
        [Filtravel(false)]
        public virtual DateTime DataHoraGravacaoFirmware { get; set; }

        [DisplayName("Data e Hora de Gravação do Usuário")]
        [Filtravel(false)]
        public virtual DateTime DataHoraGravacaoUsuario { get; set; }

        /// <summary>
        /// Doubles compare exactly in Equals, so a total of 100.0 and one of 100.0000001 make two
        /// records unequal.
        /// </summary>
        [DisplayName("Total Geral")]
        [Filtravel(false)]
        public virtual double TotalGeral { get; set; }

        [DisplayName("Total Venda Bruta")]
        [Filtravel(false)]
        public virtual double TotalVendaBruta { get; set; }

        [DisplayName("Contador de Reínicio da Operação")]
        [Filtravel(false)]
        public virtual short ContadorReinicioOperacao { get; set; }

        /// <summary>
        /// ReadOnly only affects editing in property grids. Code can still set the value.
        /// </summary>
        [DisplayName("Contador Ordem da Operação")]
        [ReadOnly(true)]
        [Filtravel(false)]
        public virtual int ContadorOrdemOperacao { get; set; }

        [DisplayName("Contador de Cupom Fiscal")]
        [ReadOnly(true)]
        [Filtravel(false)]
        public virtual int ContadorCupomFiscal { get; set; }

        [ReadOnly(true)]
        [DisplayName("Contador Redução Z")]
        [Filtravel(false)]
        public virtual short ContadorReducaoZ { get; set; }

        [DisplayName("Data Movimento")]
        [ReadOnly(true)]
        [Filtravel(false)]
        public virtual DateTime DataMovimento { get; set; }

        [DisplayName("Data e Hora de Emissão")]
        [Filtravel(false)]
        public virtual DateTime DataHoraEmissao { get; set; }

        [DisplayName("Data e Hora de Gravação da CPU")]
        [ReadOnly(true)]
        [Filtravel(false)]
        public virtual DateTime DataHoraGravacaoCPU { get; set; }

        [DisplayName("Data e Hora de Gravação no ECF")]
        [ReadOnly(true)]
        [Filtravel(false)]
        public virtual DateTime DataHoraGravacaoECF { get; set; }

        [DisplayName("Número de Reduções Restantes")]
        [Filtravel(false)]
        public virtual short NumeroReducoesRestantes { get; set; }

        /// <summary>
        /// A null reading and an empty string are unequal in Equals but produce the same hash text.
        /// </summary>
        [DisplayName("Dados da Leitura do ECF")]
        [Filtravel(false)]
        public virtual string DadosLeituraECF { get; set; }

        [DisplayName("Redução Z Emitida Automaticamente no ECF")]
        [Filtravel(false)]
        public virtual bool RZEmitidaAutomaticamentePeloECF { get; set; }

        /// <summary>
        /// Hidden from grids like COOFinal, yet both ints take part in equality and hashing.
        /// </summary>
        [Browsable(false)]
        [Filtravel(false)]
        public virtual int COOInicial { get; set; }

        [Browsable(false)]
        [Filtravel(false)]
        public virtual int COOFinal { get; set; }

        [DisplayName("Procedimentos PAF-ECF Executados?")]
        [Filtravel(false)]
        public virtual bool ExecutouProcedimentosVinculadosAReducaoZ_PAFECF { get; set; }

        /// <summary>
        /// Because it is an int, changing it also changes this instance's own GetHashCode result.
        /// </summary>
        [Filtravel(false)]
        public virtual int HashCodePAFECF { get; set; }

        /// <summary>
        /// Neither set is compared or hashed, so adding totalizers leaves equality and the hash
        /// unchanged.
        /// </summary>
        [Filtravel(false)]
        public virtual ISet<TotalizadorParcialReducaoZ> TotalizadoresParciais { get; set; }

        [Filtravel(false)]
        public virtual ISet<TotalizadorNFReducaoZ> TotalizadoresNF { get; set; }

        /// <summary>
        /// Both sets start empty so that adding totalizers before persisting needs no null check.
        /// </summary>
        public ReducaoZ()
        {
            // OrderedSet keeps items in the order they were added.
            TotalizadoresParciais = new OrderedSet<TotalizadorParcialReducaoZ>();
            TotalizadoresNF       = new OrderedSet<TotalizadorNFReducaoZ>();
        }

        #region Sobrescrita de métodos

        /// <summary>
        /// Compares every scalar field, Id included. A saved record and an unsaved copy with Id 0
        /// are therefore unequal even when all their readings match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(ReferenceEquals(this, obj))
                return true;
            // The runtime types must match exactly, so a subclass instance never equals a plain
            // ReducaoZ with the same values.
            if(obj == null || obj.GetType() != GetType())
                return false;

            // The short, int, double, bool, string and DateTime properties are compared. ECF,
            // TotalizadoresParciais and TotalizadoresNF are skipped.
            foreach(var propertyInfo in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object a = propertyInfo.GetValue(this, null);
                object b = propertyInfo.GetValue(obj, null);

                // Boxed values compare by value, so a short 3 equals another short 3 even though
                // the boxes are different objects.
                if(a != null && b != null)
                {
                    if(a.Equals(b))
                        continue;
                    return false;
                }

                // Only string properties can be null here. A single null is a mismatch, while two
                // nulls fall through to the next property.
                if((a == null && b != null) || (a != null && b == null))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Hashes the same scalar set as Equals in name order. A changed counter or total yields a
        /// new hash, so a stored instance must not be edited while it is a set key.
        /// </summary>
        public override int GetHashCode()
        {
            // Sorting by name fixes the order of values, whatever order reflection returns them
            // in.
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string formatString = string.Empty;
            var values            = new object[properties.Count()];

            int i = 0;
            foreach(var pi in properties)
            {
                // With three properties the format becomes "{0}|{1}|{2}|".
                formatString += "{" + i + "}|";
                // A null string is formatted as empty text. Dates and doubles are formatted with
                // the current culture.
                values[i]     = pi.GetValue(this, null);
                i++;
            }
            // The result comes from string.GetHashCode, which .NET does not promise to keep stable
            // across processes or runtime versions.
            return string.Format(formatString, values).GetHashCode();
        }

        #endregion
    }
}
