/*
 * Maps a period's PIS and COFINS rates to REGIME_TRIBUTARIO_ALIQUOTA. No generator supplies the
 * key, so the row is stored under whatever Id the caller sets, and an Id of 0 counts as unsaved.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class RegimeTributarioAliquotaMap : ClassMap<RegimeTributarioAliquota>
    {
        public RegimeTributarioAliquotaMap()
        {
            Table("REGIME_TRIBUTARIO_ALIQUOTA");

            Id(x => x.Id, "REGIME_TRIBUTARIO_ALIQUOTA_ID")
                .UnsavedValue(0)
                .GeneratedBy.Assigned();

            Map(x => x.Periodo, "PERIODO");
            Map(x => x.AliquotaPIS, "PER_ALIQUOTA_PIS");
            Map(x => x.AliquotaCOFINS, "PER_ALIQUOTA_COFINS");
        }
    }
}
