/*
 * Stores ReplicacaoAvulsaEfetuada entries in REPLICACAO_AVULSA_EFETUADA: a version, a replication
 * task name and a reason, under a key from GEN_REPLICACAO_AVULSA_EFET_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ReplicacaoAvulsaEfetuadaMap : ClassMap<ReplicacaoAvulsaEfetuada>
    {
        public ReplicacaoAvulsaEfetuadaMap()
        {
            Table("REPLICACAO_AVULSA_EFETUADA");

            Id(x => x.Id, "REPLICACAO_AVULSA_EFET_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_REPLICACAO_AVULSA_EFET_ID");

            Map(x => x.Versao, "VERSAO").Length(15);
            // The generated TAREFA column holds at most 31 characters of task name.
            Map(x => x.NomeTarefaReplicacao, "TAREFA").Length(31);
            Map(x => x.Motivo, "MOTIVO").Length(100);
        }
    }
}
