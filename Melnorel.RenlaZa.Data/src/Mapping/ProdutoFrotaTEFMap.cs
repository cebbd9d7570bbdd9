/*
 * Maps a fleet-card product to PRODUTO_FROTA_TEF with a GEN_PRODUTO_FROTA_TEF_ID sequence Id, the
 * network code paired with that network's product code, a description of up to 50 characters, a
 * branch and a type.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ProdutoFrotaTEFMap : ClassMap<ProdutoFrotaTEF>
    {
        public ProdutoFrotaTEFMap()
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
