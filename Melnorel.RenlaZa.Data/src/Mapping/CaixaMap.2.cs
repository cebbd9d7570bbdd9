/*
 * Maps cash-register sessions to the CAIXA table and ties each one to its PDV, its responsible
 * staff, its payment modalities and its shift closing readings. The three child collections are
 * inverse sets, so the CAIXA_ID foreign key is written from each child's own reference to the
 * Caixa and not from these collections.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class CaixaMap : ClassMap<Caixa>
	{
		public CaixaMap()
		{
			this.Table("CAIXA");
			this.Id(x => x.Id, "CAIXA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_CAIXA_ID");
			this.Map(x => x.DataMovimento, "DAT_MOVIMENTO").Not.Nullable();
			this.Map(x => x.Turno, "TURNO_ID").Not.Nullable();
			this.Map(x => x.StatusNumerico, "STATUS").Not.Nullable();
			this.Map(x => x.DinheiroContabil, "DINHEIRO_CONTABIL");
			// The StringClob custom type with a very large length stores this note as large text
			// rather than a bounded string column.
			this.Map(x => x.Observacao, "OBSERVACAO").CustomType("StringClob").Length(1073741823);
			this.Map(x => x.RelatorioFechamento, "RELATORIO").CustomType("StringClob").Length(1073741823);
			this.Map(x => x.DataHoraAberturaCPU, "DAT_HORA_ABERTURA");
			this.Map(x => x.DataHoraFechamentoCPU, "DAT_HORA_FECHAMENTO");
			this.Map(x => x.DataHoraFechamentoECF, "DAT_HORA_FECHAMENTO_ECF");
			this.Map(x => x.ApenasTransferencia, "APENAS_TRANSF");
			this.Map(x => x.VersaoSistema, "VERSAO_SISTEMA").Length(15);
			this.Map(x => x.DataHoraUltimaAtualizacaoEncerrantes, "DAT_HORA_ATUALIZ_ENCERR");
			
			this.References<PDV>(x => x.PDV, "PDV_ID").ForeignKey("FK_CAIXA_PDV");
			// Cascade.All saves, updates and deletes responsible entries together with their
			// Caixa, and each entry must have its Caixa set because Inverse leaves the key to the
			// child.
			this.HasMany<CaixaResponsavel>(x => x.ResponsaveisCaixa).KeyColumn("CAIXA_ID").Inverse().AsSet().Cascade.All();
			this.HasMany<ModalidadeCaixa>(x => x.ModalidadesCaixa).KeyColumn("CAIXA_ID").Inverse().AsSet().Cascade.All();
			// Unlike the two sets above, only deletes cascade here, so new closing readings must
			// be saved on their own.
			this.HasMany<EncerranteTurno>(x => x.EncerrantesTurno).KeyColumn("CAIXA_ID").Inverse().AsSet().Cascade.Delete();
		}
	}
}
