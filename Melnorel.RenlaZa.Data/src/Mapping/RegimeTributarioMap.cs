/*
 * Maps a tax-regime entry to REGIME_TRIBUTARIO, holding a year and a numeric regime type under a
 * key from GEN_REGIME_TRIBUTARIO_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class RegimeTributarioMap : ClassMap<RegimeTributario>
    {
        public RegimeTributarioMap()
        {
            Table("REGIME_TRIBUTARIO");

            Id(x => x.Id, "REGIME_TRIBUTARIO_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_REGIME_TRIBUTARIO_ID");

            // ANO is indexed so lookups by year can use IDX_REGIME_TRIBUT_ANO.
            Map(x => x.Ano, "ANO").Index("IDX_REGIME_TRIBUT_ANO");
            Map(x => x.TipoRegimeTributarioNumerico, "TIPO_REGIME");
        }
    }
}
