/*
 * Maps TotalPagamentosCartaoTurno to TOTAL_PGTOS_CARTAO, where each row holds a payment count and
 * total value for one caixa and card pair, with sequence-generated ids.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class TotalPagamentosCartaoTurnoMap : ClassMap<TotalPagamentosCartaoTurno>
    {
        public TotalPagamentosCartaoTurnoMap()
        {
            Table("TOTAL_PGTOS_CARTAO");
            Id(x => x.Id, "TOTAL_PGTOS_CARTAO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TOTAL_PGTOS_CARTAO_ID");

            // Both references are nullable and uncascaded, so the caixa and card rows must already
            // be saved.
            References(x => x.Caixa, "CAIXA_ID").ForeignKey("FK_TOTAL_PGTOS_CARTAO_CAIXA");
            References(x => x.Cartao, "CARTAO_ID").ForeignKey("FK_TOTAL_PGTOS_CARTAO_CARTAO");
            Map(x => x.QuantidadePagamentos, "QTD_PGTOS");
            Map(x => x.ValorTotalPagamentos, "VAL_TOTAL_PGTOS");

        }
    }
}
