/*
 * Maps TarefaReplicacao onto REPLICACAO_FILA, drawing each key from the GEN_REPLICACAO_FILA_ID
 * sequence, with an Id of 0 marking a row not yet saved.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class ReplicacaoPendenteMap : FluentNHibernate.Mapping.ClassMap<TarefaReplicacao>
	{
		public ReplicacaoPendenteMap()
		{
			this.Table("REPLICACAO_FILA");
			this.Id(x => x.Id, "REPLICACAO_FILA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_REPLICACAO_FILA_ID");
			this.Map(x => x.Operacao, "OPERACAO").Length(1).Not.Nullable();
			this.Map(x => x.Tabela, "TABELA").Length(31).Not.Nullable();
			this.Map(x => x.ChavePrimaria, "CHAVE_PRIMARIA").Length(40);
			// Default shapes only the column definition in schema generated from this mapping, and
			// an insert still sends the property's own value.
			this.Map(x => x.DataHoraInclusao, "DAT_HORA_INCLUSAO").Default("CURRENT_TIMESTAMP");
		}
	}
}
