/*
 * Maps GrupoPerfil to the GRUPO_PERFIL table as a self-referencing tree in which each profile may
 * point to a parent profile.
 */
using System;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class GrupoPerfilMap : ClassMap<GrupoPerfil>
    {
        public GrupoPerfilMap()
        {
            Table("GRUPO_PERFIL");
            // With an assigned generator, the calling code must set Id before saving, because no
            // sequence supplies it.
            Id(x => x.Id).Column("GRUPO_PERFIL_ID").UnsavedValue(0)
                .GeneratedBy.Assigned();
            Map(x => x.Descricao).Column("DESCRICAO").Not.Nullable().Length(50);
            Map(x => x.Ordem).Column("ORDEM").Not.Nullable();
            Map(x => x.Hint).Column("HINT").CustomType("StringClob").Length(1073741823);
            Map(x => x.VisibilidadePorTipoTerminalNumerico).Column("TIPO_TERMINAL");
            // The parent link has no Not.Nullable, so top-level profiles can leave
            // GRUPO_PERFIL_PAI_ID null.
            References<GrupoPerfil>(x => x.GrupoPerfilPai).Column("GRUPO_PERFIL_PAI_ID").ForeignKey("FK_GRUPO_PERFIL_GRUPO_PERFI");
        }
    }
}
