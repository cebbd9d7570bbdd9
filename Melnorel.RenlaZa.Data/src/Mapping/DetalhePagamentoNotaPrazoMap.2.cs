/*
 * Maps DetalhePagamentoNotaPrazo to its table with a sequence-generated id and many-to-one links
 * to a Pagamento and a SubTipoPrazo.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DetalhePagamentoNotaPrazoMap : ClassMap<DetalhePagamentoNotaPrazo>
    {
        public DetalhePagamentoNotaPrazoMap()
        {
            this.Table("DETALHE_PGTO_NOTA_PRAZO");
            this.Id(x => x.Id, "DETALHE_PGTO_NOTA_PRAZO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_DETALHE_PGTO_NOTA_PRAZO_ID");

            this.References(x => x.Pagamento, "PAGAMENTO_ID").ForeignKey("FK_DET_NT_PRAZO_PGTO");
            this.References(x => x.SubTipoPrazo, "SUB_TIPO_PRAZO_ID").ForeignKey("FK_DET_NT_PRAZO_SUB_TIPO_PRAZO");

            // This one-to-one is matched through Requisicao's own DetalhePagamentoNotaPrazo
            // property, and Cascade.All carries saves and deletes of this row over to that
            // Requisicao.
            this.HasOne(x => x.Requisicao).PropertyRef(y => y.DetalhePagamentoNotaPrazo).Cascade.All();

        }
    }
}
