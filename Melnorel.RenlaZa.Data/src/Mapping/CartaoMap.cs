/*
 * Maps card payment types to CARTAO with their fees, settlement days, flags and lookups. Only the
 * TEF manager and the bank account are loaded as entities. Network, brand, supplier and term are
 * kept as plain id columns, so this map declares no join or foreign key constraint for them.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class CartaoMap : ClassMap<Cartao>
	{
		public CartaoMap()
		{
			this.Table("CARTAO");
			this.Id(x => x.Id, "CARTAO_ID").UnsavedValue(0).GeneratedBy.Assigned();
			// Descricao is the only non-nullable column in this map apart from the key.
			this.Map(x => x.Descricao, "DESCRICAO").Length(30).Not.Nullable();
			this.Map(x => x.NumeroDiasReceber, "NUM_DIAS_RECEBER");
			this.Map(x => x.PercentualTaxaAdministradora, "PER_TAXA_ADM");
			this.Map(x => x.ValorCustoOperacao, "VAL_CUSTO_OPERACAO");
			this.Map(x => x.LiberaDataDeposito, "SN_LIBERA_DAT_DEPOSITO");
			this.Map(x => x.ContraVale, "SN_CONTRA_VALE");
			this.Map(x => x.Ativo, "SN_ATIVO");
			this.Map(x => x.Bins, "BINS").Length(200);
			this.Map(x => x.IdFornecedorRedeAdministradora, "FORNEC_REDE_ADM_ID");
			this.Map(x => x.PermitirTrocoCartaoFrete, "SN_PERMITIR_TROCO_CARTAO_FRETE");
			
			this.References<GerenciadorTEF>(x => x.GerenciadorTEF, "GERENCIADOR_TEF_ID").ForeignKey("FK_CARTAO_GERENCIADOR_TEF");
			this.References<ContaCorrente>(x => x.ContaCorrente, "CONTA_CORRENTE_ID").ForeignKey("FK_CARTAO_CONTA_CORRENTE");
			this.Map(x => x.TipoOperacaoNumerico, "TIPO_OPERACAO");
			// Like IdFornecedorRedeAdministradora above, these ids are plain integers, and a
			// change to the referenced rows is not tracked by NHibernate here.
			this.Map(x => x.RedeAdministradoraId, "REDE_ADMINISTRADORA_ID");
			this.Map(x => x.BandeiraCartaoId, "BANDEIRA_CARTAO_ID");
			this.Map(x => x.IdPrazo, "PRAZO_ID");
			this.Map(x => x.NumeroDiasCarenciaVencimentoLote, "NUM_DIAS_CARENCIA_VENC_LOTE");
			this.Map(x => x.TipoCalculoDataDepositoNumerico, "TIPO_CALCULO_DAT_DEPOSITO");
		}
	}
}
