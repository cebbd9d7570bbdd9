/*
 * Maps each sale item to the ITEM_VENDA table, linking it to its sale, fuel, nozzle, product,
 * service, attendant, automation fueling record and ICMS relief reason, and storing prices,
 * discounts, cancellation data and per-item tax values. The mapping is built once when the
 * NHibernate configuration is assembled, so the key strategy read from CacheDados at that moment
 * holds for the whole session factory. Only the App99 discount is set to cascade here.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class ItemVendaMap : FluentNHibernate.Mapping.ClassMap<ItemVenda>
	{
		public ItemVendaMap()
		{
			Table("ITEM_VENDA");

			// The key strategy depends on CacheDados.UFAdotaPAFECF as it stands when this
			// constructor runs. When the flag is true the caller must set Id before saving, and an
			// Id of 0 still marks the item as new, so an item never given an Id is inserted with
			// key 0. When the flag is false the key comes from the GEN_ITEM_VENDA_ID sequence.
			// Changing the flag later has no effect until the mapping is rebuilt.
			if (CacheDados.UFAdotaPAFECF) Id(x => x.Id, "ITEM_VENDA_ID").UnsavedValue(0).GeneratedBy.Assigned(); 
			else Id(x => x.Id, "ITEM_VENDA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ITEM_VENDA_ID");

			References(x => x.Venda, "VENDA_ID").ForeignKey("FK_ITEM_VENDA_VENDA");
			References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ITEM_VENDA_COMB");
			References(x => x.Bico, "BICO_ID").ForeignKey("FK_ITEM_VENDA_BICO");
			References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_ITEM_VENDA_SERV");
			References(x => x.Servico, "SERVICO_ID").ForeignKey("FK_ITEM_VENDA_PROD");
			References(x => x.Atendente, "FUNCIONARIO_ID").ForeignKey("FK_ITEM_VENDA_FUNC");
			// With Cascade.None, saving or deleting the item never touches the fueling record, so
			// that record must already be persisted and is left in place when the item is removed.
			References(x => x.AbastecimentoAutomacao, "ABASTECIMENTO_AUTOMACAO_ID").ForeignKey("FK_ITEM_VENDA_ABASTEC").Cascade.None();
			References(x => x.MotivoDesoneracaoICMS, "MOTIVO_DESONERACAO_ICMS_ID").ForeignKey("FK_ITEM_VENDA_MOTIVO_DESON_ICMS");
			// Inverse means the child rows own ITEM_VENDA_ID, so adding a child to this set does
			// not write the key; the child's own reference must point at the item. With no
			// cascade, each child is saved on its own. As a set, it holds no duplicates under the
			// children's equality.
			HasMany(x => x.ItensNfCombSujTribMono).KeyColumn("ITEM_VENDA_ID").Inverse().AsSet().Cascade.None();

			// This is a one-to-one joined through the ItemVenda property of ItemDescontoApp99, so
			// the key column lives on the discount's table and that property must point at this
			// item. Cascade.All saves, updates and deletes the discount together with the item.
			HasOne(x => x.ItemDescontoApp99).PropertyRef(y => y.ItemVenda).Cascade.All();

			Map(x => x.NumeroItem, "NUMERO_ITEM");
			Map(x => x.Quantidade, "QTDE");
			Map(x => x.PrecoUnitario, "PRC_UNITARIO");
			Map(x => x.PrecoEspecial, "PRC_ESPECIAL");
			Map(x => x.ValorDescontoAcrescimo, "VAL_DESC_ACRES_TOTAL");
			Map(x => x.ValorRateadoDescontoAcrescimoSubtotal, "RATEIO_DESC_ACRES_SUBTOTAL");
			Map(x => x.PrecoFaturamento, "PRC_FATURAMENTO");
			Map(x => x.TipoDescontoAcrescimoNumerico, "TIPO_DESC_ACRES");
			Map(x => x.ValorTotal, "VAL_TOTAL");
			Map(x => x.SituacaoNumerica, "SITUACAO");
			Map(x => x.ItemReferenciaCancelamento, "ITEM_REF_CANCELAMENTO");
			Map(x => x.SequenciaCancelamento, "SEQ_CANCELAMENTO");
			Map(x => x.ModoIdentificacaoAtendenteNumerico, "MODO_IDENTIF_ATENDENTE");
			Map(x => x.IndiceAliquotaECF, "INDICE_ALIQ_ECF");
			Map(x => x.IdItemPreContaOrigem, "ITEM_PRE_CONTA_ID");
			Map(x => x.NumeroTerminal, "NUM_TERMINAL");
			Map(x => x.IdLocalEstoque, "LOCAL_ESTOQUE_ID");
			Map(x => x.ItemCanceladoNaPreConta, "CANCELADO_PRE_CONTA");
			Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
			Map(x => x.NumeroItemDocumentoFiscal, "NUMERO_ITEM_DOCUMENTO_FISCAL");
			Map(x => x.ItemVendaReferenteKitProdutos, "KIT_PRODUTOS");
			Map(x => x.ValorISSRetido, "VAL_ISS_RETIDO");
			Map(x => x.ModoIdentificacaoEntidadeItemVendaNumerico, "MODO_IDENTIF_ITEM");
			Map(x => x.IdContaContabil, "CONTA_CONTABIL_ID");
			// The lengths cap these string columns when the schema is generated and size the
			// string parameters NHibernate sends, so a longer value can be refused or cut by the
			// database.
			Map(x => x.CodigoBeneficioFiscal, "CODIGO_BENEFICIO_FISCAL").Length(10);
			Map(x => x.CodigoBarraGTINItem, "COD_BARRA_GTIN_ITEM").Length(20);
			Map(x => x.CodigoNCM, "CODIGO_NCM").Length(8);
			Map(x => x.CodigoANP, "CODIGO_ANP").Length(9);
			Map(x => x.CodigoCEST, "CODIGO_CEST").Length(7);
			Map(x => x.CodigoMix, "CD_MIX").Length(20);
			Map(x => x.TipoTributacaoNumerico, "TIPO_TRIBUT");
			Map(x => x.CSOSN, "CSOSN").Length(4);
			Map(x => x.CST, "CST").Length(3);
			Map(x => x.CSTPis, "CST_PIS");
			Map(x => x.CSTCofins, "CST_COFINS");
			Map(x => x.ValorBaseCalculoPis, "VAL_BC_PIS");
			Map(x => x.ValorBaseCalculoCofins, "VAL_BC_COFINS");
			Map(x => x.CFOP, "CFOP").Length(255);
			Map(x => x.ValorBaseCalculoICMS, "VAL_BC_ICMS");
			Map(x => x.PercentualImposto, "PER_IMPOSTO");
			Map(x => x.PercentualReducaoICMS, "PER_REDUCAO_ICMS");
			Map(x => x.ValorICMS, "VAL_ICMS");
			Map(x => x.ValorBaseCalculoFCP, "VAL_BC_ICMS_FCP");
			Map(x => x.PercentualFCP, "PER_ICMS_FCP");
			Map(x => x.ValorFCP, "VAL_ICMS_FCP");
			Map(x => x.ValorBaseCalculoICMSST, "VAL_BC_ICMS_ST");
			Map(x => x.ValorICMSST, "VAL_ICMS_ST");
			Map(x => x.ValorBaseCalculoICMSSTRetido, "VAL_BC_ICMS_ST_RET");
			Map(x => x.ValorICMSSubstituto, "VAL_ICMS_SUBSTITUTO");
			Map(x => x.ValorICMSSTRetido, "VAL_ICMS_ST_RET");
			Map(x => x.ValorBaseCalculoFCPSTRetido, "VAL_BC_ICMS_FCP_ST_RET");
			Map(x => x.PercentualFCPSTRetido, "PER_ICMS_FCP_ST_RET");
			Map(x => x.ValorFCPSTRetido, "VAL_ICMS_FCP_ST_RET");
			Map(x => x.PercentualReducaoICMSEfetivo, "PER_REDUCAO_BC_ICMS_EFETIVO");
			Map(x => x.ValorBaseCalculoICMSEfetivo, "VAL_BC_ICMS_EFETIVO");
			Map(x => x.PercentualICMSEfetivo, "PER_ICMS_EFETIVO");
			Map(x => x.ValorICMSEfetivo, "VAL_ICMS_EFETIVO");
			Map(x => x.ValorBaseCalculoFCPST, "VAL_BC_ICMS_FCP_ST");
			Map(x => x.PercentualFCPST, "PER_ICMS_FCP_ST");
			Map(x => x.ValorFCPST, "VAL_ICMS_FCP_ST");
			Map(x => x.PercentualReducaoBaseICMSDesoneradoProprio, "PER_RED_BASE_ICMS_DESON_PROPRIO");
			Map(x => x.PercentualICMSDesonerado, "PER_ICMS_DESONERADO");
			Map(x => x.PercentualFCPDesonerado, "PER_FCP_DESONERADO");
			Map(x => x.ValorICMSDesonerado, "VAL_ICMS_DESONERADO");
			Map(x => x.TipoVendaNumerico, "TIPO_VENDA_ID");
			Map(x => x.qBCMonoRet, "Q_BC_MONO_RET");
			Map(x => x.adRemICMSRet, "AD_REM_ICMS_RET");
			Map(x => x.vICMSMonoRet, "V_ICMS_MONO_RET");
			Map(x => x.pBio, "P_BIO");
			Map(x => x.App99, "SN_APP_99");

			//NT2025.002_v1.10
			Map(x => x.CSTCBSIBS, "CST_REFORMA").Length(5);
			// From here the item holds the CBS and IBS fields. For the state IBS, the municipal
			// IBS and the CBS there is a rate, a deferral rate and value, a returned value, a
			// reduction rate, an effective rate and the tax value. These are followed by the Mono
			// groups Padrao, Reten, Ret and Dif, each with a quantity base, ad-rem rates and
			// values.
			Map(x => x.ClassTrib, "CLASS_TRIB").Length(20);
			Map(x => x.ValBaseCBSIBS, "VAL_BASE_IBS_CBS");
			Map(x => x.ValorIBS, "VAL_IBS");
			Map(x => x.PercentualIBSUF, "PER_IBS_UF");
			Map(x => x.PercentualIBSUFDif, "PER_IBS_UF_DIF");
			Map(x => x.ValorIBSUFDif, "VAL_IBS_UF_DIF");
			Map(x => x.ValorIBSUFDev, "VAL_IBS_UF_DEV");
			Map(x => x.PercentualIBSUFRed, "PER_IBS_UF_RED");
			Map(x => x.AliquotaEfetivaIBSUFRed, "PER_IBS_UF_EFET");
			Map(x => x.ValorIBSUF, "VAL_IBS_UF");
			Map(x => x.PercentualIBSMun, "PER_IBS_MUN");
			Map(x => x.PercentualIBSMunDif, "PER_IBS_MUN_DIF");
			Map(x => x.ValorIBSMunDif, "VAL_IBS_MUN_DIF");
			Map(x => x.ValorIBSMunDev, "VAL_IBS_MUN_DEV");
			Map(x => x.PercentualIBSMunRed, "PER_IBS_MUN_RED");
			Map(x => x.AliquotaEfetivaIBSMunRed, "PER_IBS_MUN_EFET");
			Map(x => x.ValorIBSMun, "VAL_IBS_MUN");
			Map(x => x.PercentualCBS, "PER_CBS");
			Map(x => x.PercentualCBSDif, "PER_CBS_DIF");
			Map(x => x.ValorCBSDif, "VAL_CBS_DIF");
			Map(x => x.ValorCBSDev, "VAL_CBS_DEV");
			Map(x => x.PercentualCBSRed, "PER_CBS_RED");
			Map(x => x.AliquotaEfetivaCBSRed, "PER_CBS_EFET");
			Map(x => x.ValorCBS, "VAL_CBS");
			Map(x => x.QBCMonoPadrao, "Q_BC_MONO_PADRAO_CBS_IBS");
			Map(x => x.AdRemIBSMonoPadrao, "AD_REM_IBS_MONO_PADRAO");
			Map(x => x.AdRemCBSMonoPadrao, "AD_REM_CBS_MONO_PADRAO");
			Map(x => x.ValIBSMonoPadrao, "VAL_IBS_MONO_PADRAO");
			Map(x => x.ValCBSMonoPadrao, "VAL_CBS_MONO_PADRAO");
			Map(x => x.QBCMonoReten, "Q_BC_MONO_RETEN_CBS_IBS");
			Map(x => x.AdRemIBSMonoReten, "AD_REM_IBS_MONO_RETEN");
			Map(x => x.ValIBSMonoReten, "VAL_IBS_MONO_RETEN");
			Map(x => x.AdRemCBSMonoReten, "AD_REM_CBS_RETEN");
			Map(x => x.ValCBSMonoReten, "VAL_CBS_MONO_RETEN");
			Map(x => x.QBCMonoRetCBSIBS, "Q_BC_MONO_RET_CBS_IBS");
			Map(x => x.AdRemIBSMonoRet, "AD_REM_IBS_MONO_RET");
			Map(x => x.ValIBSMonoRet, "VAL_IBS_MONO_RET");
			Map(x => x.AdRemCBSMonoRet, "AD_REM_CBS_MONO_RET");
			Map(x => x.ValCBSMonoRet, "VAL_CBS_MONO_RET");
			Map(x => x.PerIBSMonoDif, "PER_MONO_DIF_IBS");
			Map(x => x.ValIBSMonoDif, "VAL_IBS_MONO_DIF");
			Map(x => x.PerCBSMonoDif, "PER_MONO_DIF_CBS");
			Map(x => x.ValCBSMonoDif, "VAL_CBS_MONO_DIF");
			Map(x => x.TotalIBSMono, "VAL_TOT_IBS_MONO_ITEM");
			Map(x => x.TotalCBSMono, "VAL_TOT_CBS_MONO_ITEM");
			// VAL_TOT_ITEM is kept in its own column beside VAL_TOTAL, and the mapping does
			// nothing to keep the two in step; that falls to the code that fills the item.
			Map(x => x.TotalItem, "VAL_TOT_ITEM");
		}
	}
}
