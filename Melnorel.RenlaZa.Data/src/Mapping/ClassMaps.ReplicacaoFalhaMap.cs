/*
 * Persists replication failures in REPLICACAO_FALHA: the queue task id, the failed table and key,
 * the operation, the error text, the resolution state and timestamps, with ids from
 * GEN_REPLICACAO_FALHA_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Maps database records between <see cref="ReplicacaoFalha"/> objects and
    /// their corresponding representation in the table 'REPLICACAO_FALHA'.
    /// </summary>
    /// <remarks>
    /// <seealso cref="FluentNHibernate.Mapping.ClassMap{TNHibernateEntity}"/>
    /// </remarks>
    public class ReplicacaoFalhaMap : ClassMap<ReplicacaoFalha>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ReplicacaoFalhaMap"/> class.
        /// </summary>
        public ReplicacaoFalhaMap()
        {
            Table("REPLICACAO_FALHA");

            Id(x => x.Id, "REPLICACAO_FALHA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_REPLICACAO_FALHA_ID");

            Map(x => x.IdTarefaReplicacao, "REPLICACAO_FILA_ID");

            // The key of the failed row is kept twice: as text of up to 40 characters here, and as
            // a number in CHAVE_PRIMARIA_NUM.
            Map(x => x.ChavePrimaria, "CHAVE_PRIMARIA").Length(40);

            Map(x => x.ChavePrimariaNumerica, "CHAVE_PRIMARIA_NUM");

            Map(x => x.NomeTabela, "NOME_TABELA").Length(35);

            Map(x => x.OperacaoReplicacao, "OPERACAO").Length(4);

            Map(x => x.MensagemErro, "MSG_ERRO").Length(500);

            // SN_RESOLVIDA and SENTIDO share REPLICACAO_FALHA_IDX1, so schema generation creates
            // one composite index with the resolved column first, then the direction.
            Map(x => x.Resolvida, "SN_RESOLVIDA").Index("REPLICACAO_FALHA_IDX1");

            Map(x => x.SentidoReplicacaoNumerico, "SENTIDO").Index("REPLICACAO_FALHA_IDX1");

            Map(x => x.DataHoraInclusao, "DAT_HORA_INCLUSAO");

            Map(x => x.DataHoraUltimaAtualizacao, "DAT_HORA_ULT_ATUALIZACAO");

            // The resolution time has its own index, REPLICACAO_FALHA_IDX3.
            Map(x => x.DataHoraResolucao, "DAT_HORA_RESOLUCAO").Index("REPLICACAO_FALHA_IDX3");

            Map(x => x.ErroDeadlock, "ERRO_DEADLOCK");
        }
    }
}
