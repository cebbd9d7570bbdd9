/*
 * Maps change given in an operation to ITEM_TROCO_OPERACAO, storing a value and a numeric change
 * form. The row references the Venda, Receita, Quitacao, TrocaFormasPgto or AdiantamentoVale it
 * belongs to.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemTrocoOperacaoMap : ClassMap<ItemTrocoOperacao>
    {
        public ItemTrocoOperacaoMap()
        {
            Table("ITEM_TROCO_OPERACAO");
            Id(x => x.Id, "ITEM_TROCO_OPERACAO_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_ITEM_TROCO_OPERACAO_ID");
            Map(x => x.NumeroComprovante, "NUM_COMPROVANTE");
            References(x => x.Venda, "VENDA_ID").ForeignKey("FK_ITEM_TROCO_VENDA");
            References(x => x.Receita, "RECEITA_ID").ForeignKey("FK_ITEM_TROCO_RECEITA");
            References(x => x.Quitacao, "QUITACAO_ID").ForeignKey("FK_ITEM_TROCO_QUITACAO");
            References(x => x.TrocaFormasPgto, "TROCA_FORMAS_PGTO_ID").ForeignKey("FK_ITEM_TROCO_TROCA_FP");
            // Inverse means the cheque side owns ITEM_TROCO_OPERACAO_ID, so adding a cheque to
            // this set writes nothing. Each cheque must hold the link and be saved itself. AsSet
            // keeps no duplicates.
            HasMany(x => x.ChequesEmitidos).KeyColumn("ITEM_TROCO_OPERACAO_ID").Inverse().AsSet().Cascade.None();
            References(x => x.AdiantamentoVale, "ADIANTAMENTO_ID").ForeignKey("FK_ITEM_TROCO_ADTMTO");
            Map(x => x.FormaTrocoNumerica, "FORMA_TROCO");
            Map(x => x.Valor, "VALOR");
        }
    }
}
