/*
 * Maps the COMPUTADOR table: a hard-disk serial of up to 20 characters, plus optional links to a
 * PDV row and a PDA row through foreign keys.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ComputadorMap : ClassMap<Computador>
    {

        public ComputadorMap()
        {
            Table("COMPUTADOR");

            Id(x => x.Id, "COMPUTADOR_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_COMPUTADOR_ID");

            Map(x => x.SerialHD, "SERIAL_HD").Length(20);

            References(x => x.PDV, "PDV_ID").ForeignKey("FK_COMPUTADOR_PDV");

            References(x => x.PDA, "PDA_ID").ForeignKey("FK_COMPUTADOR_PDA");

           
        }

    }
}
