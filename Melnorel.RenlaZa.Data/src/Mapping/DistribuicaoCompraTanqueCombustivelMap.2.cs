/*
 * Maps DistribuicaoCompraTanqueCombustivel to table DISTRIB_COMPRA_TANQ_COMB, recording a purchase
 * date, shift and quantity against one tank and one fuel.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DistribuicaoCompraTanqueCombustivelMap : ClassMap<DistribuicaoCompraTanqueCombustivel>
    {
        public DistribuicaoCompraTanqueCombustivelMap()
        {
            Table("DISTRIB_COMPRA_TANQ_COMB");
            // The caller assigns the key, and an Id of 0 marks an instance that has not been saved
            // yet.
            Id(x => x.Id, "DISTRIB_COMPRA_TANQ_COMB_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.DataCompra, "DAT_COMPRA");
            Map(x => x.Turno, "TURNO_ID");
            Map(x => x.Quantidade, "QUANTIDADE");
            References(x => x.Tanque, "TANQUE_ID").ForeignKey("FK_DISTRIB_COMPRA_TANQ");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_DISTRIB_COMPRA_COMB");
        }
    }
}
