/*
 * Maps EncerranteAbastecimentoSemAutomacao to ENCERR_ABASTEC_MANUAL, storing a final totalizer
 * reading tied to a sale item, with ids drawn from GEN_ENCERR_ABASTEC_MANUAL_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class EncerranteAbastecimentoSemAutomacaoMap : ClassMap<EncerranteAbastecimentoSemAutomacao>
    {
        public EncerranteAbastecimentoSemAutomacaoMap()
        {
            Table("ENCERR_ABASTEC_MANUAL");

            Id(x => x.Id, "ENCERR_ABASTEC_MANUAL_ID").UnsavedValue(0)
                                                     .GeneratedBy.Sequence("GEN_ENCERR_ABASTEC_MANUAL_ID");

            Map(x => x.EncerranteFinal, "ENCERRANTE_FINAL");
            
            // The sale item is a many-to-one reference with no uniqueness, so several readings may
            // point to the same item.
            References(x => x.ItemVenda, "ITEM_VENDA_ID").ForeignKey("FK_ENCERR_ABASTEC_MANUAL_IV");
        }
    }
}
