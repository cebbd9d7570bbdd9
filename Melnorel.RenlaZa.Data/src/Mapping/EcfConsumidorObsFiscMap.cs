/*
 * Maps VendaObsFisc to VENDA_OBS_FISC, with up to 5000 characters each for complementary and
 * tax-authority information on a sale.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class EcfConsumidorObsFiscMap : ClassMap<VendaObsFisc>
    {
        public EcfConsumidorObsFiscMap()
        {
            Table("VENDA_OBS_FISC");

            // The key is only the referenced Venda's id, so each sale has at most one row.
            CompositeId()
                .KeyReference(x => x.Venda, "VENDA_ID");

            Map(x => x.InformacaoComplementar, "INF_CPL").Length(5000);
            Map(x => x.InformacaoAdicionalFisco, "INF_AD_FISCO").Length(5000);
        }
    }
}
