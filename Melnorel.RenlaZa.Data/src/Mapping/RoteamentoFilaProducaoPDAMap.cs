/*
 * Maps RoteamentoFilaProducaoPDA to its table with a sequence-generated id and four many-to-one
 * references: Produto, ProdutoNivel2, PDA and FilaImpressaoPDA, each stored as a foreign key
 * column.
 */
using FluentNHibernate.Mapping;
namespace Melnorel.RenlaZa.Data.Mapping
{
    public class RoteamentoFilaProducaoPDAMap : ClassMap<RoteamentoFilaProducaoPDA>
    {
        public RoteamentoFilaProducaoPDAMap()
        {
            Table("ROTEAMENTO_FILA_PRODUCAO_PDA");

            Id(x => x.Id, "ROTEAMENTO_FILA_PRODUCAO_PDA_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_ROT_FILA_PRODUCAO_PDA_ID");
            
            // Each reference resolves the related entity from its key column. The ForeignKey names
            // only apply to schema generated from these mappings.
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_ROT_FILA_PROD_PDA_PRODUTO");
            References(x => x.ProdutoNivel2, "PRODUTO_NIVEL2_ID").ForeignKey("FK_ROT_FILA_PROD_PDA_PROD_N2");
            References(x => x.PDA, "PDA_ID").ForeignKey("FK_ROT_FILA_PROD_PDA_PDA");
            References(x => x.FilaImpressaoPDA, "FILA_IMPRESSAO_ID").ForeignKey("FK_ROT_FILA_PROD_PDA_FILA_IMPR");
        }
    }
}
