/*
 * Maps ItemTrocoOperacao, an item of change given at the till, to ITEM_TROCO_OPERACAO. It maps the
 * form, value and receipt number, links to the Venda, Receita, Quitacao, TrocaFormasPgto and
 * AdiantamentoVale rows, and maps the set of cheques issued.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemTrocoOperacaoMap : ClassMap<ItemTrocoOperacao>
    {
        public ItemTrocoOperacaoMap()
        {
            Table("ITEM_TROCO_OPERACAO");

            Id(x => x.Id, "ITEM_TROCO_OPERACAO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ITEM_TROCO_OPERACAO_ID");
            Map(x => x.NumeroComprovante, "NUM_COMPROVANTE");

            References(x => x.Venda, "VENDA_ID").ForeignKey("FK_ITEM_TROCO_VENDA");
            References(x => x.Receita, "RECEITA_ID").ForeignKey("FK_ITEM_TROCO_RECEITA");
            References(x => x.Quitacao, "QUITACAO_ID").ForeignKey("FK_ITEM_TROCO_QUITACAO");
            References(x => x.TrocaFormasPgto, "TROCA_FORMAS_PGTO_ID").ForeignKey("FK_ITEM_TROCO_TROCA_FP");
            References(x => x.AdiantamentoVale, "ADIANTAMENTO_ID").ForeignKey("FK_ITEM_TROCO_ADTMTO");

            Map(x => x.FormaTrocoNumerica, "FORMA_TROCO");
            Map(x => x.Valor, "VALOR");
            // Because of Inverse, the cheque side writes ITEM_TROCO_OPERACAO_ID, so adding to this
            // set changes nothing in the database until the cheque's own link is set. Cascade.None
            // means each cheque must also be saved on its own.
            HasMany(x => x.ChequesEmitidos).KeyColumn("ITEM_TROCO_OPERACAO_ID").Inverse().AsSet().Cascade.None();
        }
    }
}
