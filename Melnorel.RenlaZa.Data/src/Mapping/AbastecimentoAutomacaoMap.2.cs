/*
 * Maps automated dispensing records to ABASTECIMENTO_AUTOMACAO, with scalar columns, three
 * many-to-one links and a key strategy chosen from CacheDados.UFAdotaPAFECF. The flag is read
 * once, when this map is constructed during NHibernate configuration, so it must already hold its
 * final value then.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping {
	public class AbastecimentoAutomacaoMap : ClassMap<AbastecimentoAutomacao> {

		public AbastecimentoAutomacaoMap() {
			Table("ABASTECIMENTO_AUTOMACAO");

			// When the flag is set, the caller assigns the id; otherwise the id comes from the
			// GEN_ABASTECIMENTO_AUTOMACAO_ID sequence. Either way, an id of 0 marks a record as
			// not yet saved.
			if (CacheDados.UFAdotaPAFECF)
				Id(x => x.Id, "ABASTECIMENTO_AUTOMACAO_ID")
				.UnsavedValue(0)
				.GeneratedBy.Assigned();
			else
				Id(x => x.Id, "ABASTECIMENTO_AUTOMACAO_ID")
				  .UnsavedValue(0)
				  .GeneratedBy.Sequence("GEN_ABASTECIMENTO_AUTOMACAO_ID");

			Map(x => x.DataHora, "DAT_HORA");
			Map(x => x.DataHoraAutomacao, "DAT_HORA_AUTOMACAO");
			Map(x => x.EncerranteInicial, "ENCERRANTE_INICIAL");
			Map(x => x.EncerranteFinal, "ENCERRANTE");
			Map(x => x.Quantidade, "QTDE");
			Map(x => x.PrecoUnitario, "PRC_UNITARIO");
			Map(x => x.ValorTotal, "VAL_TOTAL");
			Map(x => x.IdAbastecimentoPendente, "ABAST_PENDENTE_ID");
			Map(x => x.NumeroDocumentoFiscal, "NUM_DOC_FISCAL");
			Map(x => x.SituacaoNumerica, "SITUACAO");
			Map(x => x.NumeroCartaoClienteConveniado, "NUM_CARTAO_CLIENTE").Length(20);
			Map(x => x.NumeroCartaoAtendente, "NUM_CARTAO_FUNCIONARIO").Length(20);
			Map(x => x.NumeroCartaoDescontoAcrescimo, "NUM_CARTAO_DESC_ACRES").Length(20);
			Map(x => x.PercentualDescontoAcrescimo, "PER_DESC_ACRES").Length(20);
			Map(x => x.IdAbastecimentoNaAutomacao, "ABASTECIMENTO_ID");
			Map(x => x.ValorDescontoAcrescimo, "VAL_DESC_ACRES");
			// The client is kept here as a raw id column, while the pending map references the
			// client entity through a column of the same name.
			Map(x => x.ClienteConveniadoId, "CLIENTE_ID");
			Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
			Map(x => x.CodigoSistemaPagamentoIntegrado, "COD_INTEGRADOR");
			Map(x => x.NSUTransacaoSistemaIntegrado, "NSU").Length(20);
			Map(x => x.CPF_CNPJ_ClienteTransacaoSistemaIntegrado, "CPF_CNPJ").Length(14);
			Map(x => x.FinalidadeNumerica, "FINALIDADE");

			// The ForeignKey names only label the constraints in generated schema.
			References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ABASTECIMENTO_AUTOMACAO_COMB");
			References(x => x.Bico, "BICO_ID").ForeignKey("FK_ABASTECIMENTO_AUTOMACAO_BICO");
			References(x => x.Funcionario, "FUNCIONARIO_ID").ForeignKey("FK_ABASTECIMENTO_AUTOMACAO_FUNC");
		}
	}
}
