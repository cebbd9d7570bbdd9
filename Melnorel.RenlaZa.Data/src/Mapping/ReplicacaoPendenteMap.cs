/*
 * Maps TarefaReplicacao to the REPLICACAO_FILA queue table. Each row stores an operation code, a
 * table name of up to 31 characters and a primary key text of up to 40, with ids from
 * GEN_REPLICACAO_FILA_ID.
 */
using System;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ReplicacaoPendenteMap : ClassMap<TarefaReplicacao>
    {
        public ReplicacaoPendenteMap()
        {
            Table("REPLICACAO_FILA");
            Id(x => x.Id, "REPLICACAO_FILA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_REPLICACAO_FILA_ID");
            Map(x => x.Operacao, "OPERACAO").Length(1).Not.Nullable();
            Map(x => x.Tabela, "TABELA").Length(31).Not.Nullable();
            Map(x => x.ChavePrimaria, "CHAVE_PRIMARIA").Length(40);
            Map(x => x.DataHoraInclusao, "DAT_HORA_INCLUSAO").Default("CURRENT_TIMESTAMP");
        }
    }
}
