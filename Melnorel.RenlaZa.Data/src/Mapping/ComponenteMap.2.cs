/*
 * Maps Componente to COMPONENTE with keys from GEN_COMPONENTE_ID, a quantity, and two many-to-one
 * links. ProdutoPai uses PRODUTO_ID and ProdutoComponente uses PRODUTO_COMPONENTE_ID, each with
 * its own foreign key name.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ComponenteMap : ClassMap<Componente>
    {
        public ComponenteMap()
        {
            Table("COMPONENTE");
            Id(x => x.Id , "COMPONENTE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_COMPONENTE_ID");
            Map(x => x.Quantidade , "QTD_COMPONENTE");
            References(x => x.ProdutoPai ,"PRODUTO_ID").ForeignKey("FK_COMPONENTE_PROD_PAI");
            References(x => x.ProdutoComponente ,"PRODUTO_COMPONENTE_ID").ForeignKey("FK_COMPONENTE_PROD_COMP");
        }
    }
}
