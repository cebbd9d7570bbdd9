/*
 * Maps ItemNotaFiscalAcobertamentoCupomPendente to ITEM_NF_CUPOM_PENDENTE, with ids from the
 * GEN_ITEM_NF_CUPOM_PENDENTE_ID sequence. Each row is a numbered item with quantity, unit price
 * and total, linked to its parent NotaFiscalAcobertamentoCupomPendente and to a Combustivel, a
 * Bico and an AbastecimentoAutomacao.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemNotaFiscalAcobertamentoCupomPendenteMap : ClassMap<ItemNotaFiscalAcobertamentoCupomPendente>
    {
        public ItemNotaFiscalAcobertamentoCupomPendenteMap()
        {
            Table("ITEM_NF_CUPOM_PENDENTE");
            Id(x => x.Id).Column("ITEM_NF_CUPOM_PENDENTE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ITEM_NF_CUPOM_PENDENTE_ID");
            Map(x => x.NumeroItem).Column("NUMERO_ITEM");
            Map(x => x.Quantidade).Column("QTDE");
            Map(x => x.PrecoUnitario).Column("PRECO_UNIT");
            Map(x => x.ValorTotal).Column("VALOR_TOTAL");
            References<Combustivel>(x => x.Combustivel).Column("COMBUSTIVEL_ID").ForeignKey("FK_ITEM_NF_CUPOM_PENDENTE_COMB");
            References<Bico>(x => x.Bico).Column("BICO_ID").ForeignKey("FK_ITEM_NF_CUPOM_PENDENTE_BICO");
            References<NotaFiscalAcobertamentoCupomPendente>(x => x.NotaFiscalAcobertamentoCupomPendente).Column("NF_CUPOM_PENDENTE_ID").ForeignKey("FK_ITEM_NF_CUPOM_PENDENTE_NF");
            // No cascade is set here, so saving an item does not save a new
            // AbastecimentoAutomacao, and that record must already be persisted.
            References<AbastecimentoAutomacao>(x => x.AbastecimentoAutomacao).Column("ABAST_AUTOMACAO_ID").ForeignKey("FK_ITEM_NF_CUPOM_PENDENTE_ABAST");
        }
    }
}
