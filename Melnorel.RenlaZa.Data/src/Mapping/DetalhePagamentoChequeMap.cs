/*
 * Maps a payment's cheque detail to DETALHE_PGTO_CHEQUE, where one detail row owns the set of
 * cheques used in that payment.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DetalhePagamentoChequeMap : ClassMap<DetalhePagamentoCheque>
    {
        public DetalhePagamentoChequeMap()
        {
            Table("DETALHE_PGTO_CHEQUE");

            Id(x => x.Id, "DETALHE_PGTO_CHEQUE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_DETALHE_PGTO_CHEQUE_ID");

            References(x => x.Pagamento, "PAGAMENTO_ID").ForeignKey("FK_DETALHE_CHEQUE_PGTO");

            // Inverse means each cheque's own row writes DETALHE_PGTO_CHEQUE_ID, and Cascade.All
            // saves, updates and deletes the cheques together with this detail.
            HasMany(x => x.Cheques).KeyColumn("DETALHE_PGTO_CHEQUE_ID").Inverse().AsSet().Cascade.All();
      }
    }
}
