/*
 * Maps manually entered sale items to ITEM_VENDA_LANC_MAN with their quantity, price, total, tax
 * type and rate, and PAF-ECF hash. Each item is linked to its manual sale and to a product,
 * service, fuel, fueling record or nozzle.
 */

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class ItemVendaLancamentoManualMap : FluentNHibernate.Mapping.ClassMap<ItemVendaLancamentoManual>
	{
		public ItemVendaLancamentoManualMap()
		{
			Table("ITEM_VENDA_LANC_MAN");

			// The key follows the same rule as the sale item: the CacheDados flag read at mapping
			// time chooses between Ids assigned by the caller, where 0 still means new, and the
			// GEN_ITEM_VENDA_LANC_MAN_ID sequence.
			if (CacheDados.UFAdotaPAFECF) Id(x => x.Id, "ITEM_VENDA_LANC_MAN_ID").UnsavedValue(0).GeneratedBy.Assigned();
			else Id(x => x.Id, "ITEM_VENDA_LANC_MAN_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ITEM_VENDA_LANC_MAN_ID");

			Map(x => x.NumeroItem, "NUM_ITEM");
			Map(x => x.Quantidade, "QUANTIDADE");
			Map(x => x.PrecoUnitario, "PRECO_UNITARIO");
			Map(x => x.ValorTotal, "VALOR_TOTAL");
			Map(x => x.TipoTributacaoNumerico, "TIPO_TRIBUT");
			Map(x => x.PercentualImposto, "PER_IMPOSTO");
			Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");

			References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_IT_VENDA_LANC_MAN_PROD");
			References(x => x.Servico, "SERVICO_ID").ForeignKey("FK_IT_VENDA_LANC_MAN_SERV");
			References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_IT_VENDA_LANC_MAN_COMB");
			References(x => x.Abastecimento, "ABASTECIMENTO_AUTOMACAO_ID").ForeignKey("FK_IT_VENDA_LANC_MAN_ABAST");
			References(x => x.Bico, "BICO_ID").ForeignKey("FK_IT_VENDA_LANC_MAN_BICO");
			References(x => x.VendaLancamentoManual, "VENDA_LANC_MANUAL_ID").ForeignKey("FK_IT_VENDA_LANC_MAN_VENDA");
		}
	}
}
