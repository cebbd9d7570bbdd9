/*
 * Maps TotalizadorNFReducaoZ to TOTNF_REDUCAOZ. Each row holds an ECF index, a required
 * description, an operation count and a total, and points to its ReducaoZ through REDUCAOZ_ID.
 */
using System;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate da classe TotalizadorNFReducaoZ
    /// </summary>
    public class TotalizadorNFReducaoZMap : ClassMap<TotalizadorNFReducaoZ>
    {
        /// <summary>
        /// Construtor do Mapping.
        /// </summary> 
        public TotalizadorNFReducaoZMap()
        {
            Table("TOTNF_REDUCAOZ");
            Id(x => x.Id, "TOTNF_REDUCAOZ_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TOTNF_REDUCAOZ_ID");
            Map(x => x.IndiceECF, "INDICE_ECF");
            Map(x => x.Descricao, "DESCRICAO").Length(30).Not.Nullable();
            Map(x => x.ContadorOperacoes, "CONTADOR_OPERACOES");
            Map(x => x.TotalOperacoes, "TOTAL_OPERACOES");

            // The many-to-one has no cascade, so the ReducaoZ must already be saved when its
            // totals are flushed, or the flush fails on a transient reference.
            References(x => x.ReducaoZ, "REDUCAOZ_ID").ForeignKey("FK_TOTNF_REDUCAOZ_RZ");
        }
    }
}
