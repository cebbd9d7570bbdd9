/*
 * Maps ReplicacaoAvulsaEfetuada to REPLICACAO_AVULSA_EFETUADA with keys drawn from
 * GEN_REPLICACAO_AVULSA_EFET_ID. It has three bounded text columns: VERSAO of up to 15 characters,
 * TAREFA of up to 31 and MOTIVO of up to 100.
 */
namespace Melnorel.RenlaZa.Data.Mapping
{
    using FluentNHibernate.Mapping;

    public class ReplicacaoAvulsaEfetuadaMap : ClassMap<ReplicacaoAvulsaEfetuada>
    {
        public ReplicacaoAvulsaEfetuadaMap()
        {
            Table("REPLICACAO_AVULSA_EFETUADA");
            Id(x => x.Id, "REPLICACAO_AVULSA_EFET_ID")
                .UnsavedValue("0")
                .GeneratedBy
                .Sequence("GEN_REPLICACAO_AVULSA_EFET_ID");

            Map(x => x.Versao, "VERSAO").Length(15);
            Map(x => x.NomeTarefaReplicacao, "TAREFA").Length(31);
            Map(x => x.Motivo, "MOTIVO").Length(100);
        }
    }
}
