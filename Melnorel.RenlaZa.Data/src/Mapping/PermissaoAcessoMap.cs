/*
 * Maps PermissaoAcesso to PERMISSAO_ACESSO, keyed by a Codigo of up to 40 characters that the
 * application assigns. It also holds a required description and an ATIVO flag.
 */
namespace Melnorel.RenlaZa.Data.Mapping
{
    using FluentNHibernate.Mapping;

    public class PermissaoAcessoMap : ClassMap<PermissaoAcesso>
    {
        public PermissaoAcessoMap()
        {
            Table("PERMISSAO_ACESSO");
            Id(x => x.Codigo, "CODIGO").Length(40).GeneratedBy.Assigned();

            Map(x => x.Descricao, "DESCRICAO").Length(50).Not.Nullable();
            Map(x => x.Ativo, "ATIVO");
        }
    }
}
