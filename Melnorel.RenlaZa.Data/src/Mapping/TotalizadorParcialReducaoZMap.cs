/*
 * Maps TotalizadorParcialReducaoZ to TOTPARC_REDUCAOZ: type, ECF index, base, percentage, value,
 * fiscal code and hash columns, each row pointing to its ReducaoZ. Where the key comes from
 * depends on a cached flag.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate da classe TotalizadorParcialReducaoZ
    /// </summary>
    public class TotalizadorParcialReducaoZMap : ClassMap<TotalizadorParcialReducaoZ>
    {
        /// <summary>
        /// Construtor do Mapping.
        /// </summary> 
        public TotalizadorParcialReducaoZMap()
        {
            Table("TOTPARC_REDUCAOZ");
            // The flag is read once, when this mapping is constructed during configuration. When
            // it is set, callers must assign ids; otherwise GEN_TOTPARC_REDUCAOZ_ID supplies them.
            // A later change to the flag has no effect until the configuration is rebuilt.
            if (CacheDados.UFAdotaPAFECF)
                Id(x => x.Id, "TOTPARC_REDUCAOZ_ID").UnsavedValue(0).GeneratedBy.Assigned();
            else
                Id(x => x.Id, "TOTPARC_REDUCAOZ_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TOTPARC_REDUCAOZ_ID");

            Map(x => x.TipoTotalizadorNumerico, "TIPO_TOTPARC");
            Map(x => x.IndiceECF, "INDICE_ECF");
            Map(x => x.BaseCalculo, "BASE_CALCULO");
            Map(x => x.Percentual, "PERCENTUAL");
            Map(x => x.ValorTotalizador, "VAL_TOTALIZADOR");
            Map(x => x.CodigoFisco, "CODIGO_FISCO").Length(10);
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");

            // No cascade is set, so the referenced ReducaoZ must be saved first.
            References(x => x.ReducaoZ, "REDUCAOZ_ID").ForeignKey("FK_TOTPARC_REDUCAOZ_RZ");
        }
    }
}
