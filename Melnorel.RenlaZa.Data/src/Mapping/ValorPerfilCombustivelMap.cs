/*
 * Maps a profile value for a Combustivel to PERFIL_COMBUSTIVEL. The value is required and holds up
 * to 50 characters. It is linked to its logical profile through PERFIL_LOGICO_ID and to the
 * Combustivel through COMBUSTIVEL_ID, and new ids come from GEN_PERFIL_COMBUSTIVEL_ID.
 */
using FluentNHibernate.Mapping;
using System;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ValorPerfilCombustivelMap : ClassMap<ValorPerfilCombustivel>
    {
        public ValorPerfilCombustivelMap()
        {
            Table("PERFIL_COMBUSTIVEL");

            Id(x => x.Id, "PERFIL_COMBUSTIVEL_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_PERFIL_COMBUSTIVEL_ID");

            Map(x => x.Valor, "VALOR")
                .Length(50)
                .Not.Nullable();

            References(x => x.PerfilCombustivel, "PERFIL_LOGICO_ID")
                .ForeignKey("FK_PERFIL_COMBUST_PERFIL_LOGICO");

            References(x => x.Combustivel, "COMBUSTIVEL_ID")
                .ForeignKey("FK_PERFIL_COMBUST_COMBUST");
        }
    }
}
