/*
 * Maps the COMPONENTE table, linking a parent product to a component product with a quantity, so
 * one product can be built from other products.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ComponenteMap : ClassMap<Componente>
    {

        public ComponenteMap()
        {
            Table("COMPONENTE");

            // UnsavedValue(0) makes NHibernate treat an entity with Id 0 as new, and such an
            // entity gets its key from the GEN_COMPONENTE_ID sequence when it is saved.
            Id(x => x.Id, "COMPONENTE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_COMPONENTE_ID");

            Map(x => x.Quantidade, "QTD_COMPONENTE");

            References(r => r.ProdutoPai, "PRODUTO_ID").ForeignKey("FK_COMPONENTE_PROD_PAI");

            References(r => r.ProdutoComponente, "PRODUTO_COMPONENTE_ID").ForeignKey("FK_COMPONENTE_PROD_COMP");

        }

    }
}
