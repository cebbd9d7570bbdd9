/*
 * Maps a combo group item to TB_COMBO_GRUPO_ITEM, tying one product to a group and its combo with
 * the product description and barcode.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ComboGrupoItemMap : ClassMap<ComboGrupoItem>
    {
        public ComboGrupoItemMap()
        {
            Table("TB_COMBO_GRUPO_ITEM");

            References(x => x.ComboMix, "ID_COMBO_MIX").ForeignKey("FK_COMBO_MIX_ITEM").Index("IDX_COMBO_MIX_ITEM").Not.Nullable();
            References(x => x.ComboGrupo, "ID_GRUPO_MIX").ForeignKey("FK_COMBO_GRUPO_ITEM").Index("IDX_COMBO_GRUPO_ITEM").Not.Nullable();
            // The assigned key is ID_PRODUTO alone, so a product can appear in only one row of
            // this table across all groups and combos.
            Id(x => x.ProdutoId, "ID_PRODUTO").GeneratedBy.Assigned().Not.Nullable();
            // Produto is linked through a different column, ID_PRODUTO_BELTARO, not through the
            // ID_PRODUTO key.
            References(x => x.Produto, "ID_PRODUTO_BELTARO").ForeignKey("FK_PRODUTO_BELTARO_ITEM").Index("IDX_PRODUTO_BELTARO_ITEM").Not.Nullable();
            Map(x => x.DescricaoProduto, "DESC_PRODUTO").Length(100).Not.Nullable();
            // Barcode limited to 13 characters.
            Map(x => x.CodBarras, "COD_BARRA").Length(13).Not.Nullable();
        }
    }
}
