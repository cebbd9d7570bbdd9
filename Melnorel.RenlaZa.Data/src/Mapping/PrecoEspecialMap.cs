/*
 * Maps a special price to PRECO_ESPECIAL with a required type and a price value, plus links to a
 * person, price group, fuel, product, service and their first-level groups.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PrecoEspecialMap : ClassMap<PrecoEspecial>
    {
        public PrecoEspecialMap()
        {
            Table("PRECO_ESPECIAL");

            Id(x => x.Id, "PRECO_ESPECIAL_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.TipoPrecoEspecial, "TIPO_PRECO_ESPECIAL").Not.Nullable();
            Map(x => x.ValorPreco, "VAL_PRECO");
            // None of these references is marked not-null, so each foreign key column may stay
            // empty and the map itself does not require any particular one to be set.
            References(x => x.Pessoa, "PESSOA_ID").ForeignKey("FK_PRECO_ESPECIAL_PESSOA");
            References(x => x.GrupoPreco, "GRUPO_PRECO_ID").ForeignKey("FK_PRECO_ESPECIAL_GRUPO");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_PRECO_ESPECIAL_COMB");
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_PRECO_ESPECIAL_PROD");
            References(x => x.ProdutoNivel1, "PRODUTO_NIVEL1_ID").ForeignKey("FK_PRECO_ESPECIAL_PROD_N1");
            References(x => x.Servico, "SERVICO_ID").ForeignKey("FK_PRECO_ESPECIAL_SERV");
            References(x => x.ServicoNivel1, "SERVICO_NIVEL1_ID").ForeignKey("FK_PRECO_ESPECIAL_SERV_N1");
        }
    }
}
