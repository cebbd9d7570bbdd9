/*
 * Maps PerdaConsumoProprio to PERDA_CONSUMO and ties each record to a sale through VENDA_ID and to
 * a responsible employee through FUNCIONARIO_ID, with a status and a note of up to 100 characters.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PerdaConsumoProprioMap : ClassMap<PerdaConsumoProprio>
    {
        public PerdaConsumoProprioMap()
        {
            Table("PERDA_CONSUMO");
            Id(x => x.Id, "PERDA_CONSUMO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PERDA_CONSUMO_ID");
            References(x => x.RegistroVendaRespectivo, "VENDA_ID").ForeignKey("FK_PERDA_CONSUMO_VENDA");
            Map(x => x.SituacaoNumerica, "SITUACAO");
            Map(x => x.Observacao, "OBSERVACAO").Length(100);
            References(x => x.FuncionarioResponsavel, "FUNCIONARIO_ID").ForeignKey("FK_PERDA_CONSUMO_FUNC");
        }
    }
}
