/*
 * Maps the Grupo entity to the GRUPO table, with ids from a database sequence and a many-to-many
 * link to its permissions through a join table.
 */
using System;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class GrupoMap : ClassMap<Grupo>
    {
        public GrupoMap()
        {
            Table("GRUPO");
            Id(x => x.Id).Column("GRUPO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_GRUPO_ID");
            Map(x => x.Nome).Column("NOME").Not.Nullable().Length(40);
            // AsSet gives set semantics, so one permission appears at most once per group; each
            // link is a row in GRUPO_PERMISSAO_ACESSO keyed by both ids.
            HasManyToMany(x => x.Permissoes)
                .Table("GRUPO_PERMISSAO_ACESSO").ParentKeyColumn("GRUPO_ID").ChildKeyColumn("PERMISSAO_ACESSO_ID")
                .ForeignKeyConstraintNames("FK_GRUPO_PERMISSAO_ACESSO_GRUPO", "FK_GRUPO_PERMISSAO_ACESSO_PERMI")
                .AsSet();
        }
    }
}
