/*
 * Maps ItemNfCombSujTribMono, which stores an import indicator, an origin UF and a
 * PER_UF_ORIG_COMB value for one ItemVenda, with keys from GEN_IT_NF_CB_SJ_TB_MN_ID.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemNfCombSujTribMonoMap : ClassMap<ItemNfCombSujTribMono>
    {
        public ItemNfCombSujTribMonoMap()
        {
            Table("ITEM_NF_COMB_SUJ_TRIB_MONO");

            Id(x => x.Id, "IT_NF_CB_SJ_TR_MN_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_IT_NF_CB_SJ_TB_MN_ID");
            Map(x => x.IndicadorImportacaoNumerico, "IND_IMPORT");
            Map(x => x.UF, "UF_ORIG_COMB");
            Map(x => x.perUfOrigComb, "PER_UF_ORIG_COMB");
            // No cascade is declared, so the ItemVenda must be saved before this row references
            // it.
            References(x => x.ItemVenda).Column("ITEM_VENDA_ID").ForeignKey("FK_IT_NF_CB_SJ_TR_MN_IT_V_ID");
        }
    }
}
