/*
 * Maps PermissaoUsuarioOperacao to PERMISSAO_USUARIO_OP, and each row pairs one Usuario with an
 * operation type code and an operation identifier.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PermissaoUsuarioOperacaoMap : ClassMap<PermissaoUsuarioOperacao>
    {
        public PermissaoUsuarioOperacaoMap()
        {
            Table("PERMISSAO_USUARIO_OP");

            Id(x => x.Id, "PERMISSAO_USUARIO_OP_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PERMISSAO_USUARIO_OP_ID");

            // This is a many-to-one to Usuario, and FK_PERMISSAO_USUARIO_OP_USU names the
            // constraint in the generated schema.
            References(x => x.Usuario, "USUARIO_ID").ForeignKey("FK_PERMISSAO_USUARIO_OP_USU");

            Map(x => x.TipoOperacaoNumerico, "TIPO_OPERACAO");
            Map(x => x.IdentificadorOperacao, "IDENTIF_OPERACAO");
        }
    }
}
