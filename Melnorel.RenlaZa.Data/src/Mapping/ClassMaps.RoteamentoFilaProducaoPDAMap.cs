/*
 * Persists production-queue routing rows in ROTEAMENTO_FILA_PRODUCAO_PDA as four many-to-one
 * links: product, second-level product, PDA and print queue.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class RoteamentoFilaProducaoPDAMap : ClassMap<RoteamentoFilaProducaoPDA>
    {
        public RoteamentoFilaProducaoPDAMap()
        {
            Table("ROTEAMENTO_FILA_PRODUCAO_PDA");

            // An Id of 0 marks an unsaved row, so inserting it takes the next value from the named
            // sequence.
            Id(x => x.Id, "ROTEAMENTO_FILA_PRODUCAO_PDA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ROT_FILA_PRODUCAO_PDA_ID");

            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_ROT_FILA_PROD_PDA_PRODUTO");

            References(x => x.ProdutoNivel2, "PRODUTO_NIVEL2_ID").ForeignKey("FK_ROT_FILA_PROD_PDA_PROD_N2");

            References(x => x.PDA, "PDA_ID").ForeignKey("FK_ROT_FILA_PROD_PDA_PDA");

            References(x => x.FilaImpressaoPDA, "FILA_IMPRESSAO_ID").ForeignKey("FK_ROT_FILA_PROD_PDA_FILA_IMPR");
        }
    }
}
