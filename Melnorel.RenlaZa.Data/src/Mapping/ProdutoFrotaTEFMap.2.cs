/*
 * Maps fleet-card products to PRODUTO_FROTA_TEF as one flat row per product, keyed from sequence
 * GEN_PRODUTO_FROTA_TEF_ID. Each row holds the network code, the product code within that network,
 * a description of up to 50 characters, and Ramo and Tipo values.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ProdutoFrotaTEFMap : ClassMap<ProdutoFrotaTEF>
    {
        public ProdutoFrotaTEFMap()
            : base()
        {
            Table("PRODUTO_FROTA_TEF");

            Id(x => x.Id, "PRODUTO_FROTA_TEF_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PRODUTO_FROTA_TEF_ID");

            Map(x => x.CodigoRede, "CODIGO_REDE");
            Map(x => x.CodigoProdutoRede, "CODIGO_PRODUTO_REDE");
            Map(x => x.Descricao, "DESCRICAO").Length(50);
            Map(x => x.Ramo, "RAMO");
            Map(x => x.Tipo, "TIPO");

        }
    }
}
