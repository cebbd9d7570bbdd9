/*
 * Maps DetalhePagamentoCartaFrete to DETALHE_PGTO_CARTA_FRETE, linking one payment to a set of
 * freight letters kept in their own table.
 */
using System.Linq;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DetalhePagamentoCartaFreteMap : ClassMap<DetalhePagamentoCartaFrete>
    {
        public DetalhePagamentoCartaFreteMap()
        {

            Table("DETALHE_PGTO_CARTA_FRETE");

            Id(x => x.Id, "DETALHE_PGTO_CARTA_FRETE_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_DETALHE_PGTO_CARTA_FRETE_ID");

            References(x => x.Pagamento, "PAGAMENTO_ID").ForeignKey("FK_DETALHE_CARTA_FRETE_PGTO");

            // Inverse leaves writing DETALHE_PGTO_CARTA_FRETE_ID to the letter's own mapping.
            // Cascade.All saves and deletes letters along with the parent, but removing a letter
            // from the set does not delete its row.
            HasMany(x => x.CartasFrete).KeyColumn("DETALHE_PGTO_CARTA_FRETE_ID").Inverse().AsSet().Cascade.All();
        }
    }
}
