/*
 * Maps TipoCombustivel to TIPO_COMBUSTIVEL with a caller-assigned key, a required description, a
 * three-character code name, order, unit of measure and two flags, plus an optional hash column.
 */
using System;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate da classe TipoCombustivel
    /// </summary>
    public class TipoCombustivelMap : ClassMap<TipoCombustivel>
    {
        /// <summary>
        /// Construtor do Mapping
        /// </summary> 
        public TipoCombustivelMap()
        {
            Table("TIPO_COMBUSTIVEL");
            // Callers supply the id; 0 marks a fuel type not yet saved.
            Id(x => x.Id, "TIPO_COMBUSTIVEL_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.Descricao, "DESCRICAO").Length(15).Not.Nullable();
            Map(x => x.Codinome, "CODNOME").Length(3).Not.Nullable();
            Map(x => x.Ordem, "ORDEM").Not.Nullable();
            Map(x => x.UnidadeMedida, "UND_MEDIDA").Not.Nullable();
            // Both flags are required, so a null in either is rejected before the insert.
            Map(x => x.LMC, "SN_LMC").Not.Nullable();
            Map(x => x.Combustivel, "SN_COMBUSTIVEL").Not.Nullable();
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
        }
    }
}
