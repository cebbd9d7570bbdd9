/*
 * Maps Computador to COMPUTADOR with keys from GEN_COMPUTADOR_ID, a SERIAL_HD string of up to 20
 * characters, and two nullable many-to-one links: PDV on PDV_ID and PDA on PDA_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ComputadorMap : ClassMap<Computador>
    {
        public ComputadorMap()
        {
            Table("COMPUTADOR");
            Id(x => x.Id ,"COMPUTADOR_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_COMPUTADOR_ID");
            Map(x => x.SerialHD , "SERIAL_HD").Length(20);
            References(x => x.PDV ,"PDV_ID").ForeignKey("FK_COMPUTADOR_PDV");
            References(x=> x.PDA, "PDA_ID").ForeignKey("FK_COMPUTADOR_PDA");
        }
    }
}
