/*
 * Stores each pairing of a ProdutoNivel1 with a Cobertura as its own PRODUTO_NIVEL1_COBERTURA row,
 * keyed from a sequence. Each link is therefore an entity that can be loaded, saved and deleted by
 * itself.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ProdutoNivel1CoberturaMap : ClassMap<ProdutoNivel1Cobertura>
    {
        public ProdutoNivel1CoberturaMap()
            : base()
        {
            Table("PRODUTO_NIVEL1_COBERTURA");

            Id(x => x.Id, "PRODUTO_NIVEL1_COBERTURA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PRODUTO_NIVEL1_COBERTURA_ID");

            References(x => x.ProdutoNivel1, "PRODUTO_NIVEL1_ID")
                .ForeignKey("FK_PRODUTO_NIVEL1_COB_N1");

            References(x => x.Cobertura, "COBERTURA_ID")
                .ForeignKey("FK_PRODUTO_NIVEL1_COB_COB");
        }
    }
}
