/*
 * Maps each line of a pending invoice that covers a coupon to ITEM_NF_CUPOM_PENDENTE. Each line
 * holds an item number, quantity, unit price and total, and is linked to fuel, nozzle, parent
 * invoice and automation dispense rows.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemNotaFiscalAcobertamentoCupomPendenteMap : ClassMap<ItemNotaFiscalAcobertamentoCupomPendente>
    {
        public ItemNotaFiscalAcobertamentoCupomPendenteMap()
        {
            Table("ITEM_NF_CUPOM_PENDENTE");

            Id(x => x.Id, "ITEM_NF_CUPOM_PENDENTE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ITEM_NF_CUPOM_PENDENTE_ID");
            // NUMERO_ITEM is stored as given, and nothing here keeps it unique within an invoice.
            Map(x => x.NumeroItem, "NUMERO_ITEM");
            Map(x => x.Quantidade, "QTDE");
            Map(x => x.PrecoUnitario, "PRECO_UNIT");
            Map(x => x.ValorTotal, "VALOR_TOTAL");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ITEM_NF_CUPOM_PENDENTE_COMB");
            References(x => x.Bico, "BICO_ID").ForeignKey("FK_ITEM_NF_CUPOM_PENDENTE_BICO");
            // NF_CUPOM_PENDENTE_ID is the only link from a line to its pending invoice.
            References(x => x.NotaFiscalAcobertamentoCupomPendente, "NF_CUPOM_PENDENTE_ID").ForeignKey("FK_ITEM_NF_CUPOM_PENDENTE_NF");
            References(x => x.AbastecimentoAutomacao, "ABAST_AUTOMACAO_ID").ForeignKey("FK_ITEM_NF_CUPOM_PENDENTE_ABAST");
        }
    }
}
