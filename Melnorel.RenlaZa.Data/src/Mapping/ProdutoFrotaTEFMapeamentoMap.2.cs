/*
 * Relates a ProdutoFrotaTEF row to a CODIGO_ANP value and to ProdutoNivel1 and Servico records,
 * with keys from sequence GEN_PRODUTO_FROTA_TEF_MAP_ID. Each reference names its foreign key
 * explicitly, so the generated constraints get fixed names.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ProdutoFrotaTEFMapeamentoMap : ClassMap<ProdutoFrotaTEFMapeamento>
    {
        public ProdutoFrotaTEFMapeamentoMap()
            : base()
        {
            Table("PRODUTO_FROTA_TEF_MAP");

            Id(x => x.Id, "PRODUTO_FROTA_TEF_MAP_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PRODUTO_FROTA_TEF_MAP_ID");

            References(x => x.ProdutoFrotaTEF, "PRODUTO_FROTA_TEF_ID")
                .ForeignKey("FK_PRO_FRO_TEF_MAP_PRO_FRO_TEF");

            Map(x => x.CodigoANP, "CODIGO_ANP");
            References(x => x.ProdutoNivel1, "PRODUTO_NIVEL1_ID")
                .ForeignKey("FK_PROD_FROTA_TEF_PROD_NIVEL1");

            References(x => x.Servico, "SERVICO_ID")
                .ForeignKey("FK_PROD_FROTA_TEF_SERVICO");

        }
    }
}
