/*
 * Maps users to USUARIO with their login, a password column of up to 32 characters, a
 * one-character role and an inclusion date. Each user is linked to groups, access permissions and
 * access restrictions through three separate join tables.
 */
using FluentNHibernate.Mapping;
using System;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class UsuarioMap : ClassMap<Usuario>
    {
        public UsuarioMap()
        {
            Table("USUARIO");

            Id(x => x.Id, "USUARIO_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_USUARIO_ID");

            Map(x => x.Login, "LOGIN")
                .Length(15)
                .Not.Nullable();

            Map(x => x.Senha, "SENHA")
                .Length(32);

            Map(x => x.ExigirAlteracaoSenha, "EXIGIR_ALTERACAO_SENHA");

            Map(x => x.Papel, "PAPEL")
                .Length(1)
                .Not.Nullable();

            // The CURRENT_TIMESTAMP default only shapes the column definition in generated schema.
            // NHibernate does not fill it into DataInclusao on the entity.
            Map(x => x.DataInclusao, "DAT_INCLUSAO")
                .Default("CURRENT_TIMESTAMP");

            HasManyToMany(x => x.Grupos)
                .Table("USUARIO_GRUPO")
                .ParentKeyColumn("USUARIO_ID")
                .ChildKeyColumn("GRUPO_ID")
                .ForeignKeyConstraintNames("FK_USUARIO_GRUPO_USUARIO", "FK_USUARIO_GRUPO_GRUPO")
                .AsSet();

            HasManyToMany(x => x.Permissoes)
                .Table("USUARIO_PERMISSAO_ACESSO")
                .ParentKeyColumn("USUARIO_ID")
                .ChildKeyColumn("PERMISSAO_ACESSO_ID")
                .ForeignKeyConstraintNames("FK_USUARIO_PERMISSAO_ACESSO_US", "FK_USUARIO_PERMISSAO_ACESSO_PA")
                .AsSet();

            // Restricoes uses the same PERMISSAO_ACESSO_ID child column as Permissoes but its own
            // join table. As a result, one permission can sit in either set or in both,
            // independently.
            HasManyToMany(x => x.Restricoes)
                .Table("USUARIO_RESTRICAO_ACESSO")
                .ParentKeyColumn("USUARIO_ID")
                .ChildKeyColumn("PERMISSAO_ACESSO_ID")
                .ForeignKeyConstraintNames("FK_USUARIO_RESTRICAO_ACESSO_US", "FK_USUARIO_RESTRICAO_ACESSO_PA")
                .AsSet();
        }
    }
}
