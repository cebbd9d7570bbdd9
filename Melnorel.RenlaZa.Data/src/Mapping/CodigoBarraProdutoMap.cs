/*
 * Maps CodigoBarraProduto to COD_BARRA_PRODUTO. New keys come from the GEN_COD_BARRA_PRODUTO
 * sequence. The row has a required code of up to 20 characters, an SN_GTIN column and a
 * many-to-one link to Produto.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class CodigoBarraProdutoMap : ClassMap<CodigoBarraProduto>
    {
        public CodigoBarraProdutoMap()
        {
            Table("COD_BARRA_PRODUTO");
            Id(x => x.Id , "COD_BARRA_PRODUTO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_COD_BARRA_PRODUTO");
            Map(x => x.CodigoBarra, "COD_BARRA").Length(20).Not.Nullable();
            Map(x => x.PadraoGTIN, "SN_GTIN");
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_COD_BARRA_PRODUTO_PROD");
        }
    }
}
