/*
 * Maps ReplicacaoFalha to REPLICACAO_FALHA. It records the queue task id, the table name, the
 * primary key as text and as a number, the operation, the error message, the resolution state and
 * timestamps, with ids from GEN_REPLICACAO_FALHA_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ReplicacaoFalhaMap : ClassMap<ReplicacaoFalha>
    {
        public ReplicacaoFalhaMap()
        {
            Table("REPLICACAO_FALHA");
            Id(x => x.Id, "REPLICACAO_FALHA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_REPLICACAO_FALHA_ID");
            Map(x => x.IdTarefaReplicacao, "REPLICACAO_FILA_ID");
            Map(x => x.ChavePrimaria, "CHAVE_PRIMARIA").Length(40);
            Map(x => x.ChavePrimariaNumerica, "CHAVE_PRIMARIA_NUM");
            Map(x => x.NomeTabela, "NOME_TABELA").Length(35);
            Map(x => x.OperacaoReplicacao, "OPERACAO").Length(4);
            Map(x => x.MensagemErro, "MSG_ERRO").Length(500);
            // SN_RESOLVIDA and SENTIDO name the same index, so schema generation builds one
            // composite index over both columns. The lengths set above cap the generated column
            // sizes.
            Map(x => x.Resolvida, "SN_RESOLVIDA").Index("REPLICACAO_FALHA_IDX1");
            Map(x => x.SentidoReplicacaoNumerico, "SENTIDO").Index("REPLICACAO_FALHA_IDX1");
            Map(x => x.DataHoraInclusao, "DAT_HORA_INCLUSAO");
            Map(x => x.DataHoraUltimaAtualizacao, "DAT_HORA_ULT_ATUALIZACAO");
            Map(x => x.DataHoraResolucao, "DAT_HORA_RESOLUCAO").Index("REPLICACAO_FALHA_IDX3");
            Map(x => x.ErroDeadlock, "ERRO_DEADLOCK");
        }
    }
}
