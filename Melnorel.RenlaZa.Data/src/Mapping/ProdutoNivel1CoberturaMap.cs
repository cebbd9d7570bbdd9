/*
 * Maps the PRODUTO_NIVEL1_COBERTURA link table, where each row has a sequence-generated Id and
 * joins one level-1 product to one coverage through two named foreign keys. No uniqueness is
 * declared here.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ProdutoNivel1CoberturaMap : ClassMap<ProdutoNivel1Cobertura>
    {
        public ProdutoNivel1CoberturaMap()
        {
            Table("PRODUTO_NIVEL1_COBERTURA");

            Id(x => x.Id, "PRODUTO_NIVEL1_COBERTURA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PRODUTO_NIVEL1_COBERTURA_ID");
            References(x => x.ProdutoNivel1, "PRODUTO_NIVEL1_ID").ForeignKey("FK_PRODUTO_NIVEL1_COB_N1");
            References(x => x.Cobertura, "COBERTURA_ID").ForeignKey("FK_PRODUTO_NIVEL1_COB_COB");
        }
    }
}
