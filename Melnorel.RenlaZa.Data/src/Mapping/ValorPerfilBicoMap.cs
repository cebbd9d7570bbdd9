/*
 * Maps a profile value for a Bico to PERFIL_BICO. The value is required and holds up to 50
 * characters. It is linked to its logical profile through PERFIL_LOGICO_ID and to the Bico through
 * BICO_ID, and new ids come from GEN_PERFIL_BICO_ID.
 */
using FluentNHibernate.Mapping;
using System;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ValorPerfilBicoMap : ClassMap<ValorPerfilBico>
    {
        public ValorPerfilBicoMap()
        {
            Table("PERFIL_BICO");

            Id(x => x.Id, "PERFIL_BICO_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_PERFIL_BICO_ID");

            Map(x => x.Valor, "VALOR")
                .Length(50)
                .Not.Nullable();

            References(x => x.PerfilBico, "PERFIL_LOGICO_ID")
                .ForeignKey("FK_PERFIL_BICO_PERFIL_LOGICO");

            References(x => x.Bico, "BICO_ID")
                .ForeignKey("FK_PERFIL_BICO_BICO");
        }
    }
}
