/*
 * Stores ReplicacaoStatus in REPLICACAO_STATUS: a required one-character status, the start and
 * finish times of the last replication, the last ids replicated per origin, the last resolved
 * failure id, an error message, and the machine and application running the replication.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ReplicacaoStatusMap : ClassMap<ReplicacaoStatus>
    {
        public ReplicacaoStatusMap()
        {
            Table("REPLICACAO_STATUS");

            // Ids are set by the caller, and 0 is treated as unsaved.
            Id(x => x.Id, "REPLICACAO_STATUS_ID").UnsavedValue(0).GeneratedBy.Assigned();

            Map(x => x.Status, "STATUS").Length(1).Not.Nullable();

            Map(x => x.DataHoraInicioUltimaReplicacao, "DH_INICIO_ULTIMA_REPLICACAO");

            Map(x => x.DataHoraConclusaoUltimaReplicacao, "DH_CONCLUSAO_ULTIMA_REPLICACAO");

            Map(x => x.UltimoIdReplicadoOrigemPF, "ULTIMO_ID_REPLICADO_ORIGEM_PF");

            Map(x => x.UltimoIdReplicadoOrigemCF, "ULTIMO_ID_REPLICADO_ORIGEM_CF");

            Map(x => x.UltimoIdVendaReplicacaoCompleta, "ULTIMO_ID_VENDA_REPL_COMPLETA");

            Map(x => x.IdUltimaFalhaResolvida, "ULTIMO_ID_FALHA_RESOLVIDA");

            Map(x => x.MensagemErro, "MSG_ERRO").Length(500);

            Map(x => x.CancelamentoUltimaVendaReplicado, "CANC_ULT_VENDA_REPLICADO");

            Map(x => x.NomeMaquinaExecutandoReplicacao, "NOME_MAQUINA").Length(20);

            Map(x => x.AplicativoExecutandoReplicacaoNumerico, "APLICATIVO");
        }
    }
}
