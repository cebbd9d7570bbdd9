/*
 * Maps EstoqueProdutoLocal to table LOCAL_ESTOQUE_PRODUTO, holding one product's quantities and
 * last count at one stock location. Both the product and the location are many-to-one links, and
 * the key comes from a sequence.
 */
using FluentNHibernate.Mapping;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class EstoqueProdutoLocalMap : ClassMap<EstoqueProdutoLocal>
    {
        public EstoqueProdutoLocalMap()
        {
            Table("LOCAL_ESTOQUE_PRODUTO");
            Id(x => x.Id, "LOCAL_ESTOQUE_PRODUTO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_LOCAL_ESTOQUE_PRODUTO_ID");
            // Stock, reserved, replenishment and last counted quantities are separate columns, and
            // this mapping does nothing to keep them consistent with each other.
            Map(x => x.Quantidade, "QTDE");
            Map(x => x.QuantidadeReservada, "QTDE_RESERVADA");
            Map(x => x.QuantidadeReposicao, "QTDE_REPOSICAO");
            Map(x => x.OrdemExposicao, "ORDEM_EXPOSICAO");
            Map(x => x.UltimaQtdContada, "QTD_ULTIMA_CONTAGEM");
            Map(x => x.DataHoraUltimaContagem, "DH_ULTIMA_CONTAGEM");
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_LOCAL_ESTOQUE_PRODUTO_PROD");
            References(x => x.LocalEstoque, "LOCAL_ESTOQUE_ID").ForeignKey("FK_LOCAL_ESTOQUE_PRODUTO_LOCAL");
        }
    }
}
