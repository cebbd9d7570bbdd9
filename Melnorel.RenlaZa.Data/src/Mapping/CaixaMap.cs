/*
 * Maps Caixa to CAIXA, one register session per movement date and shift. It holds the status,
 * accounting cash, notes, closing report and timestamps. Its three child sets point back through
 * CAIXA_ID: responsibles and modalities are saved and deleted with the Caixa, while encerrantes
 * are only deleted with it.
 */
using System;
using System.Linq;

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
            // StringClob with length 1073741823 maps both text fields to a large-object column
            // instead of a bounded string.
            this.Map(x => x.Observacao, "OBSERVACAO").CustomType("StringClob").Length(1073741823);
            this.Map(x => x.RelatorioFechamento, "RELATORIO").CustomType("StringClob").Length(1073741823);
            this.Map(x => x.DataHoraAberturaCPU, "DAT_HORA_ABERTURA");
            this.Map(x => x.DataHoraFechamentoCPU, "DAT_HORA_FECHAMENTO");
            this.Map(x => x.DataHoraFechamentoECF, "DAT_HORA_FECHAMENTO_ECF");
            this.Map(x => x.ApenasTransferencia, "APENAS_TRANSF");
            this.Map(x => x.VersaoSistema, "VERSAO_SISTEMA").Length(15);
            this.Map(x => x.DataHoraUltimaAtualizacaoEncerrantes, "DAT_HORA_ATUALIZ_ENCERR");
            this.Map(x => x.RealizandoVendaSmartPos, "REALIZANDO_VENDA_SMART");
            this.References(x => x.PDV, "PDV_ID").ForeignKey("FK_CAIXA_PDV");
            this.HasMany(x => x.ResponsaveisCaixa).KeyColumn("CAIXA_ID").Inverse().AsSet().Cascade.All();
            this.HasMany(x => x.ModalidadesCaixa).KeyColumn("CAIXA_ID").Inverse().AsSet().Cascade.All();
            // Cascade is Delete only, so new encerrante records added to this set are not saved
            // through the Caixa. They must be saved on their own.
            this.HasMany(x => x.EncerrantesTurno).KeyColumn("CAIXA_ID").Inverse().AsSet().Cascade.Delete();
        }
    }
}
