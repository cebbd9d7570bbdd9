/*
 * Maps pump seals to LACRE_BOMBA. The caller assigns each Id, the seal number is up to 20
 * characters, and the shift is stored as a raw TURNO_ID value rather than a reference.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class LacreBombaMap : ClassMap<LacreBomba>
    {
        public LacreBombaMap()
        {
            Table("LACRE_BOMBA");
            Id(x => x.Id, "LACRE_BOMBA_ID").UnsavedValue("0").GeneratedBy.Assigned();
            Map(x => x.Numero, "NUM_LACRE").Length(20);
            Map(x => x.DataAplicacao, "DAT_LACRACAO");
            Map(x => x.TurnoAplicacao, "TURNO_ID");
            References(x => x.Bomba, "BOMBA_ID").ForeignKey("FK_LACRE_BOMBA_BOMBA");
        }
    }
}
