/*
 * Maps a generic profile value to PERFIL_VALOR as required text of up to 100 characters. Each
 * value is tied to its logical profile through PERFIL_LOGICO_ID and can also reference a PDV and a
 * PDA.
 */
using FluentNHibernate.Mapping;
using System;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ValorPerfilMap : ClassMap<ValorPerfil>
    {
        public ValorPerfilMap() 
        {
            Table("PERFIL_VALOR");

            Id(x => x.Id, "PERFIL_VALOR_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_PERFIL_VALOR_ID");

            Map(x => x.Valor, "VALOR")
                .Length(100)
                .Not.Nullable();

            References(x => x.PerfilGenerico, "PERFIL_LOGICO_ID")
                .ForeignKey("FK_VALOR_PERFIL_PERFIL_LOGICO");

            // The PDV and PDA references are both declared without Not.Nullable, so the mapping
            // does not require either one to be set.
            References(x => x.PDV, "PDV_ID")
                .ForeignKey("FK_PERFIL_VALOR_PDV");

            References(x => x.PDA, "PDA_ID")
                .ForeignKey("FK_PERFIL_VALOR_PDA");

        }
    }
}
