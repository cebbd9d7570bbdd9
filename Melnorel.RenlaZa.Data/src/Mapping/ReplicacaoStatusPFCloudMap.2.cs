/*
 * Maps ReplicacaoStatusPFCloud to REPLICACAO_STATUS_PFCLOUD with a key the application assigns and
 * a single value column, ULTIMO_ID_REPLICADO_ORIGEM_CF. An Id of 0 marks an unsaved row.
 */
namespace Melnorel.RenlaZa.Data.Mapping
{
    using FluentNHibernate.Mapping;

    public class ReplicacaoStatusPFCloudMap : ClassMap<ReplicacaoStatusPFCloud>
    {
        public ReplicacaoStatusPFCloudMap()
        {
            Table("REPLICACAO_STATUS_PFCLOUD");
            Id(x => x.Id, "REPLICACAO_STATUS_PFCLOUD_ID")
                .UnsavedValue("0")
                .GeneratedBy
                .Assigned();

            Map(x => x.UltimoIdReplicadoOrigemCF, "ULTIMO_ID_REPLICADO_ORIGEM_CF");
        }
    }
}
