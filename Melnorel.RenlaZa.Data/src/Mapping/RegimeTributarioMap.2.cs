/*
 * Maps RegimeTributario to REGIME_TRIBUTARIO with keys drawn from GEN_REGIME_TRIBUTARIO_ID. It
 * holds an ANO column, indexed by IDX_REGIME_TRIBUT_ANO for lookups by year, and the TIPO_REGIME
 * column.
 */
namespace Melnorel.RenlaZa.Data.Mapping
{
    using FluentNHibernate.Mapping;

    public class RegimeTributarioMap : ClassMap<RegimeTributario>
    {
        public RegimeTributarioMap()
        {
            Table("REGIME_TRIBUTARIO");
            Id(x => x.Id, "REGIME_TRIBUTARIO_ID")
                .UnsavedValue("0")
                .GeneratedBy
                .Sequence("GEN_REGIME_TRIBUTARIO_ID");

            Map(x => x.Ano, "ANO").Index("IDX_REGIME_TRIBUT_ANO");
            Map(x => x.TipoRegimeTributarioNumerico, "TIPO_REGIME");
        }
    }
}
