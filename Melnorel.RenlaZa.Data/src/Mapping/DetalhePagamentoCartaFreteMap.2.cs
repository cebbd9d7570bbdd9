/*
 * Maps DetalhePagamentoCartaFrete as a sequence-keyed row tied to one Pagamento, and the row owns
 * a set of CartasFrete.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DetalhePagamentoCartaFreteMap : ClassMap<DetalhePagamentoCartaFrete>
    {
        public DetalhePagamentoCartaFreteMap()
        {
            Table("DETALHE_PGTO_CARTA_FRETE");
            Id(x => x.Id, "DETALHE_PGTO_CARTA_FRETE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_DETALHE_PGTO_CARTA_FRETE_ID");
            References(x => x.Pagamento, "PAGAMENTO_ID").ForeignKey("FK_DETALHE_CARTA_FRETE_PGTO");
            // Inverse leaves each child to write DETALHE_PGTO_CARTA_FRETE_ID itself. Cascade.All
            // saves, updates and deletes the children together with this row.
            HasMany(x => x.CartasFrete).KeyColumn("DETALHE_PGTO_CARTA_FRETE_ID").Inverse().AsSet().Cascade.All();
        }
    }
}
