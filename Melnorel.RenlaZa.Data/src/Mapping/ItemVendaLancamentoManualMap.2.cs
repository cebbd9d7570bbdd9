/*
 * Maps manually entered sale items to ITEM_VENDA_LANC_MAN. Each row holds quantity, unit price,
 * total, taxation and hash, with references to product, service, fuel, fueling, nozzle and the
 * parent VendaLancamentoManual.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemVendaLancamentoManualMap : ClassMap<ItemVendaLancamentoManual>
    {
        public ItemVendaLancamentoManualMap()
        {
            Table("ITEM_VENDA_LANC_MAN");
            // As with the other sale items, CacheDados.UFAdotaPAFECF decides at configuration time
            // whether the application assigns the Id or the GEN_ITEM_VENDA_LANC_MAN_ID sequence
            // fills it.
            if (CacheDados.UFAdotaPAFECF)
            {
                Id(x => x.Id, "ITEM_VENDA_LANC_MAN_ID").UnsavedValue("0").GeneratedBy.Assigned();
            }
            else
            {
                Id(x => x.Id, "ITEM_VENDA_LANC_MAN_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_ITEM_VENDA_LANC_MAN_ID");
            }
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
            // Unlike the fueling references in the other item maps, this one sets no cascade
            // option, so it takes whatever the configuration's defaults give.
            References(x => x.Abastecimento, "ABASTECIMENTO_AUTOMACAO_ID").ForeignKey("FK_IT_VENDA_LANC_MAN_ABAST");
            References(x => x.Bico, "BICO_ID").ForeignKey("FK_IT_VENDA_LANC_MAN_BICO");
            References(x => x.VendaLancamentoManual, "VENDA_LANC_MANUAL_ID").ForeignKey("FK_IT_VENDA_LANC_MAN_VENDA");
        }
    }
}
