/*
 * Maps EstoqueProdutoLocal to LOCAL_ESTOQUE_PRODUTO. For each Produto and LocalEstoque pair it
 * keeps the quantity, reserved and replenishment quantities, display order and the last count with
 * its time.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class EstoqueProdutoLocalMap : ClassMap<EstoqueProdutoLocal>
    {
        public EstoqueProdutoLocalMap()
        {
            this.Table("LOCAL_ESTOQUE_PRODUTO");

            // Keys come from GEN_LOCAL_ESTOQUE_PRODUTO_ID, and an Id of 0 means the row is not yet
            // saved.
            this.Id(x => x.Id, "LOCAL_ESTOQUE_PRODUTO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_LOCAL_ESTOQUE_PRODUTO_ID");
            this.Map(x => x.Quantidade, "QTDE");
            this.Map(x => x.QuantidadeReservada, "QTDE_RESERVADA");
            this.Map(x => x.QuantidadeReposicao, "QTDE_REPOSICAO");
            this.Map(x => x.OrdemExposicao, "ORDEM_EXPOSICAO");
            this.Map(x => x.UltimaQtdContada, "QTD_ULTIMA_CONTAGEM");
            this.Map(x => x.DataHoraUltimaContagem, "DH_ULTIMA_CONTAGEM");
            // Both references are many-to-one links, and NHibernate loads them lazily by default.
            this.References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_LOCAL_ESTOQUE_PRODUTO_PROD");
            this.References(x => x.LocalEstoque, "LOCAL_ESTOQUE_ID").ForeignKey("FK_LOCAL_ESTOQUE_PRODUTO_LOCAL");
        }
    }
}
