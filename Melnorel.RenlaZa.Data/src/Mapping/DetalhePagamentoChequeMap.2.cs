/*
 * Maps DetalhePagamentoCheque to DETALHE_PGTO_CHEQUE with keys from GEN_DETALHE_PGTO_CHEQUE_ID, a
 * Pagamento link, and the set of Cheques carrying its key.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DetalhePagamentoChequeMap : ClassMap<DetalhePagamentoCheque>
    {
        public DetalhePagamentoChequeMap()
        {
            Table("DETALHE_PGTO_CHEQUE");
            Id(x => x.Id,   "DETALHE_PGTO_CHEQUE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_DETALHE_PGTO_CHEQUE_ID");
            References(x => x.Pagamento ,  "PAGAMENTO_ID" ).ForeignKey("FK_DETALHE_CHEQUE_PGTO");
            // This collection uses Inverse with Cascade.All. Saving or deleting this detail
            // carries the operation to its cheques, but each cheque writes DETALHE_PGTO_CHEQUE_ID
            // from its own side.
            HasMany(x => x.Cheques).KeyColumn("DETALHE_PGTO_CHEQUE_ID").Inverse().AsSet().Cascade.All();
        }
    }
}
