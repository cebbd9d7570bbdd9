/*
 * Maps RegimeTributarioAliquota to REGIME_TRIBUTARIO_ALIQUOTA with a key the application assigns,
 * a PERIODO column and the PIS and COFINS rates. This mapping declares no relation to any other
 * entity.
 */
namespace Melnorel.RenlaZa.Data.Mapping
{
    using FluentNHibernate.Mapping;

    public class RegimeTributarioAliquotaMap : ClassMap<RegimeTributarioAliquota>
    {
        public RegimeTributarioAliquotaMap()
        {
            Table("REGIME_TRIBUTARIO_ALIQUOTA");
            Id(x => x.Id, "REGIME_TRIBUTARIO_ALIQUOTA_ID")
                .UnsavedValue("0")
                .GeneratedBy
                .Assigned();

            Map(x => x.Periodo, "PERIODO");
            Map(x => x.AliquotaPIS, "PER_ALIQUOTA_PIS");
            Map(x => x.AliquotaCOFINS, "PER_ALIQUOTA_COFINS");
        }
    }
}
