/*
 * Maps ReplicacaoStatusPFCloud to REPLICACAO_STATUS_PFCLOUD. It stores one value, the last origin
 * id replicated, under a key the application assigns instead of drawing from a sequence.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ReplicacaoStatusPFCloudMap : ClassMap<ReplicacaoStatusPFCloud>
    {
        public ReplicacaoStatusPFCloudMap()
        {
            Table("REPLICACAO_STATUS_PFCLOUD");

            Id(x => x.Id, "REPLICACAO_STATUS_PFCLOUD_ID")
                .UnsavedValue(0)
                .GeneratedBy.Assigned();

            Map(x => x.UltimoIdReplicadoOrigemCF, "ULTIMO_ID_REPLICADO_ORIGEM_CF");
        }
    }
}
