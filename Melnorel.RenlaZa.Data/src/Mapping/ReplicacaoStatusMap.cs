/*
 * Maps ReplicacaoStatus onto REPLICACAO_STATUS with a caller-assigned key, a required
 * one-character status, and nullable timestamps, last-replicated ids and error text.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class ReplicacaoStatusMap : FluentNHibernate.Mapping.ClassMap<ReplicacaoStatus>
	{
		public ReplicacaoStatusMap()
		{
			this.Table("REPLICACAO_STATUS");
			// With an assigned key the caller sets Id before saving, and an entity still at 0
			// counts as new, so SaveOrUpdate inserts it rather than updating.
			this.Id(x => x.Id, "REPLICACAO_STATUS_ID").UnsavedValue(0).GeneratedBy.Assigned();
			this.Map(x => x.Status, "STATUS").Length(1).Not.Nullable();
			this.Map(x => x.DataHoraInicioUltimaReplicacao, "DH_INICIO_ULTIMA_REPLICACAO");
			this.Map(x => x.DataHoraConclusaoUltimaReplicacao, "DH_CONCLUSAO_ULTIMA_REPLICACAO");
			this.Map(x => x.UltimoIdReplicadoOrigemPF, "ULTIMO_ID_REPLICADO_ORIGEM_PF");
			this.Map(x => x.UltimoIdReplicadoOrigemCF, "ULTIMO_ID_REPLICADO_ORIGEM_CF");
			this.Map(x => x.UltimoIdVendaReplicacaoCompleta, "ULTIMO_ID_VENDA_REPL_COMPLETA");
			this.Map(x => x.IdUltimaFalhaResolvida, "ULTIMO_ID_FALHA_RESOLVIDA");
			// The column holds 500 characters, and this mapping does not shorten longer messages.
			this.Map(x => x.MensagemErro, "MSG_ERRO").Length(500);
			this.Map(x => x.CancelamentoUltimaVendaReplicado, "CANC_ULT_VENDA_REPLICADO");
		}
	}
}
