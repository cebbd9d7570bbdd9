/*
 * Maps a payment's credit-sale detail to DETALHE_PGTO_NOTA_PRAZO, linking it to its payment and
 * credit subtype, with a one-to-one Requisicao.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DetalhePagamentoNotaPrazoMap : ClassMap<DetalhePagamentoNotaPrazo>
    {
        public DetalhePagamentoNotaPrazoMap()
        {
            Table("DETALHE_PGTO_NOTA_PRAZO");

            Id(x => x.Id, "DETALHE_PGTO_NOTA_PRAZO_ID").UnsavedValue(0).GeneratedBy.Sequence(
                "GEN_DETALHE_PGTO_NOTA_PRAZO_ID");

            References(x => x.Pagamento, "PAGAMENTO_ID").ForeignKey("FK_DET_NT_PRAZO_PGTO");

            References(x => x.SubTipoPrazo, "SUB_TIPO_PRAZO_ID").ForeignKey("FK_DET_NT_PRAZO_SUB_TIPO_PRAZO");

            // PropertyRef matches the Requisicao through its DetalhePagamentoNotaPrazo property
            // instead of by primary key, and Cascade.All saves and deletes the requisition with
            // this detail.
            HasOne(x => x.Requisicao).PropertyRef(y => y.DetalhePagamentoNotaPrazo).Cascade.All();
        }
    }
}
