/*
 * Maps DistribuicaoCompraTanqueCombustivel to DISTRIB_COMPRA_TANQ_COMB, recording how much of a
 * fuel purchase on a given date and shift went into a given tank, with the fuel referenced
 * separately.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DistribuicaoCompraTanqueCombustivelMap : ClassMap<DistribuicaoCompraTanqueCombustivel>
    {
        public DistribuicaoCompraTanqueCombustivelMap()
        {

            Table("DISTRIB_COMPRA_TANQ_COMB");

            // Ids are assigned by the caller, and a row with Id 0 is treated as new.
            Id(x => x.Id, "DISTRIB_COMPRA_TANQ_COMB_ID")
                .UnsavedValue(0)
                .GeneratedBy.Assigned();

            Map(x => x.DataCompra, "DAT_COMPRA");
            // Turno is a plain value in TURNO_ID, not a reference, so no foreign key ties it to
            // another table.
            Map(x => x.Turno, "TURNO_ID");
            Map(x => x.Quantidade, "QUANTIDADE");
            References(x => x.Tanque, "TANQUE_ID").ForeignKey("FK_DISTRIB_COMPRA_TANQ");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_DISTRIB_COMPRA_COMB");

        }
    }
}
