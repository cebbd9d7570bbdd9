/*
 * Maps TransferenciaLocalEstoque to TRANSFERENCIA_ESTOQUE: quantity, numeric operation type,
 * PFWIN_ID, a replication-queue flag, movement date and shift, and references to the stock
 * location and product.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class TransferenciaLocalEstoqueMap : ClassMap<TransferenciaLocalEstoque>
    {
        public TransferenciaLocalEstoqueMap()
        {
            Table("TRANSFERENCIA_ESTOQUE");
            Id(x => x.Id, "TRANSFERENCIA_ESTOQUE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TRANSFERENCIA_ESTOQUE_ID");
            Map(x => x.PFWinId, "PFWIN_ID");
            Map(x => x.Quantidade, "QTDE");
            Map(x => x.TipoOperacaoNumerico, "OPERACAO");

            Map(x => x.ColocarNaFilaReplicacao, "COLOCAR_FILA_REPLICACAO");

            References(x => x.LocalEstoque, "LOCAL_ESTOQUE_ID").ForeignKey("FK_TRANSFERENCIA_ESTOQUE_LOC");
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_TRANSFERENCIA_ESTOQUE_PROD");
            Map(x => x.DataMovimento, "DATA_MOVIMENTO");
            // TURNO_ID is mapped as a plain value, so the shift is stored as an id with no foreign
            // key.
            Map(x => x.Turno, "TURNO_ID");
        }
    }
}
