/*
 * Maps TransferenciaLocalEstoque onto TRANSFERENCIA_ESTOQUE as sequence-keyed movements of a
 * quantity of a Produto at a LocalEstoque, with operation, date, turno and a replication-queue
 * flag.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class TransferenciaLocalEstoqueMap : FluentNHibernate.Mapping.ClassMap<TransferenciaLocalEstoque>
	{
		public TransferenciaLocalEstoqueMap()
		{
			this.Table("TRANSFERENCIA_ESTOQUE");
			this.Id(x => x.Id, "TRANSFERENCIA_ESTOQUE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TRANSFERENCIA_ESTOQUE_ID");
			this.Map(x => x.PFWinId, "PFWIN_ID");
			this.Map(x => x.Quantidade, "QTDE");
			this.Map(x => x.TipoOperacaoNumerico, "OPERACAO");
			this.Map(x => x.ColocarNaFilaReplicacao, "COLOCAR_FILA_REPLICACAO");
			this.References(x => x.LocalEstoque, "LOCAL_ESTOQUE_ID").ForeignKey("FK_TRANSFERENCIA_ESTOQUE_LOC");
			this.References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_TRANSFERENCIA_ESTOQUE_PROD");
			this.Map(x => x.DataMovimento, "DATA_MOVIMENTO");
			// Turno is mapped as a plain value in TURNO_ID, not as a reference.
			this.Map(x => x.Turno, "TURNO_ID");
		}
	}
}
