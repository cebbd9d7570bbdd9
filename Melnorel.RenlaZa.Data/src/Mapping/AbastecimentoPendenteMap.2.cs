/*
 * Maps dispensing records that await processing to ABASTECIMENTO_PENDENTE. It uses mostly the same
 * columns as the automated map, plus the point-of-sale number, the sale id and the detection
 * flags. Each record also links back to the automated record it came from.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping {
	public class AbastecimentoPendenteMap : ClassMap<AbastecimentoPendente> {
		public AbastecimentoPendenteMap() {
			Table("ABASTECIMENTO_PENDENTE");
			// The caller always supplies the id; no sequence is used and no unsaved value is
			// declared.
			Id(x => x.Id, "ABASTECIMENTO_PENDENTE_ID").GeneratedBy.Assigned();
			// The default only shapes the column in generated schema; NHibernate still writes the
			// property's own value on insert.
			Map(x => x.DataHora, "DAT_HORA_CPU").Default("CURRENT_TIMESTAMP");
			Map(x => x.DataHoraAutomacao, "DAT_HORA_AUTOMACAO");
			Map(x => x.EncerranteInicial, "ENCERRANTE_INICIAL");
			Map(x => x.EncerranteFinal, "ENCERRANTE");
			Map(x => x.Quantidade, "QTDE");
			Map(x => x.PrecoUnitario, "PRC_UNITARIO");
			Map(x => x.ValorTotal, "VAL_TOTAL");
			Map(x => x.NumeroPDV, "PDV_ID");
			Map(x => x.SituacaoNumerica, "SITUACAO");
			Map(x => x.IdVenda, "VENDA_ID");
			Map(x => x.NumeroCartaoClienteConveniado, "NUM_CARTAO_CLIENTE").Length(20);
			Map(x => x.NumeroCartaoAtendente, "NUM_CARTAO_FUNCIONARIO").Length(20);
			Map(x => x.NumeroCartaoDescontoAcrescimo, "NUM_CARTAO_DESC_ACRES").Length(20);
			Map(x => x.PercentualDescontoAcrescimo, "PER_DESC_ACRES").Length(20);
			Map(x => x.IdAbastecimentoNaAutomacao, "ABASTECIMENTO_ID");
			Map(x => x.ValorDescontoAcrescimo, "VAL_DESC_ACRES");

			// These three flags are stored alongside the readings. ManutencaoBicoDetectada goes
			// through a numeric property, as SituacaoNumerica and FinalidadeNumerica do.
			Map(x => x.ManutencaoBicoDetectadaNumerico, "MANUTENCAO_DETECTADA");
			Map(x => x.DivergenciaEncerranteDetectada, "ENCERRANTE_DIVERGENTE");
			Map(x => x.NaoAtualizarUltimoEncerrante, "NAO_ATUALIZAR_ULT_ENC");

			Map(x => x.CodigoSistemaPagamentoIntegrado, "COD_INTEGRADOR");
			Map(x => x.NSUTransacaoSistemaIntegrado, "NSU").Length(20);
			Map(x => x.CPF_CNPJ_ClienteTransacaoSistemaIntegrado, "CPF_CNPJ").Length(14);
			Map(x => x.FinalidadeNumerica, "FINALIDADE");

			// With no cascade, saving or deleting a pending record never touches the linked
			// automated record. That record must already be persistent when this one is flushed.
			References(x => x.AbastecimentoAutomacao, "ABAST_AUTOMACAO_ID").ForeignKey("FK_ABASTECIMENTO_PENDENTE_AUT").Cascade.None();
			References(x => x.Bico, "BICO_ID").ForeignKey("FK_ABASTECIMENTO_PENDENTE_BICO");
			References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ABASTECIMENTO_PENDENTE_COMB");
			References(x => x.ClienteConveniado, "CLIENTE_ID").ForeignKey("FK_ABASTECIMENTO_PENDENTE_CLI");
			References(x => x.Funcionario, "FUNCIONARIO_ID").ForeignKey("FK_ABASTECIMENTO_PENDENTE_FUNC");
		}
	}
}
