/*
 * Maps the fuel stock calculation base to BASE_CALC_ESTOQUE_COMB: for a tank and a fuel it keeps
 * the date, shift and quantity of the last physical measurement, the quantity bought since then
 * and when the row was last updated.
 */
using FluentNHibernate.Mapping;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate para a entidade BaseCalculoEstoqueCombustivel
    /// </summary>
    public class BaseCalculoEstoqueCombustivelMap : ClassMap<BaseCalculoEstoqueCombustivel>
    {
        /// <summary>
        /// Construtor com o mapeamento
        /// </summary>
        public BaseCalculoEstoqueCombustivelMap()
        {
            Table("BASE_CALC_ESTOQUE_COMB");

            Id(x => x.Id, "BASE_CALC_ESTOQUE_COMB_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_BASE_CALC_ESTOQUE_COMB_ID");

            // Two separate many-to-one links, each storing only its foreign key column.
            References(x => x.Tanque, "TANQUE_ID").ForeignKey("FK_BASE_CALC_ESTOQ_COMB_TANQ");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_BASE_CALC_ESTOQ_COMB_COMB");

            Map(x => x.DataMovimentoUltimaMedicaoFisica, "DATA_MOV_ULT_MEDICAO");
            Map(x => x.TurnoMovimentoUltimaMedicaoFisica, "TURNO_MOV_ULT_MEDICAO");
            Map(x => x.QuantidadeUltimaMedicaoFisica, "QTD_ULT_MEDICAO");
            // Kept in its own column rather than merged into QTD_ULT_MEDICAO, so the measured
            // quantity stays as read.
            Map(x => x.QuantidadeCompradaAposUltimaMedicaoFisica, "QTD_COMPRA_APOS_ULT_MEDICAO");
            Map(x => x.DataHoraUltimaAtualizacao, "DAT_HORA_ULT_ATUALIZACAO");
        }
    }
}
