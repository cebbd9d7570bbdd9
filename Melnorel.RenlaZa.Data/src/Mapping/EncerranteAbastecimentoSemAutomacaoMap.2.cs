/*
 * Maps EncerranteAbastecimentoSemAutomacao to table ENCERR_ABASTEC_MANUAL: a sequence-keyed final
 * meter reading linked to one sale item through ITEM_VENDA_ID.
 */
using FluentNHibernate.Mapping;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class EncerranteAbastecimentoSemAutomacaoMap : ClassMap<EncerranteAbastecimentoSemAutomacao>
    {
        public EncerranteAbastecimentoSemAutomacaoMap()
        {
            Table("ENCERR_ABASTEC_MANUAL");
            Id(x => x.Id, "ENCERR_ABASTEC_MANUAL_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ENCERR_ABASTEC_MANUAL_ID");
            Map(x => x.EncerranteFinal, "ENCERRANTE_FINAL");
            References(x => x.ItemVenda, "ITEM_VENDA_ID").ForeignKey("FK_ENCERR_ABASTEC_MANUAL_IV");
        }
    }
}
