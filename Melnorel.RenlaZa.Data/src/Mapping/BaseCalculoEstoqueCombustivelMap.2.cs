/*
 * Maps BaseCalculoEstoqueCombustivel to table BASE_CALC_ESTOQUE_COMB, linking a Tanque and a
 * Combustivel to date, turno, quantity and timestamp columns under a sequence key.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	#region BaseCalculoEstoqueCombustivelMap 
	public class BaseCalculoEstoqueCombustivelMap : ClassMap<BaseCalculoEstoqueCombustivel>
	{
		public BaseCalculoEstoqueCombustivelMap()
		{
			Table("BASE_CALC_ESTOQUE_COMB");

			Id(x => x.Id, "BASE_CALC_ESTOQUE_COMB_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_BASE_CALC_ESTOQUE_COMB_ID");
			// Both references are many-to-one with named foreign keys and no cascade, so the
			// Tanque and Combustivel must already be persisted when this entity is flushed.
			References(x => x.Tanque, "TANQUE_ID").ForeignKey("FK_BASE_CALC_ESTOQ_COMB_TANQ");
			References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_BASE_CALC_ESTOQ_COMB_COMB");
			Map(x => x.DataMovimentoUltimaMedicaoFisica, "DATA_MOV_ULT_MEDICAO");
			Map(x => x.TurnoMovimentoUltimaMedicaoFisica, "TURNO_MOV_ULT_MEDICAO");
			Map(x => x.QuantidadeUltimaMedicaoFisica, "QTD_ULT_MEDICAO");
			Map(x => x.QuantidadeCompradaAposUltimaMedicaoFisica, "QTD_COMPRA_APOS_ULT_MEDICAO");
			Map(x => x.DataHoraUltimaAtualizacao, "DAT_HORA_ULT_ATUALIZACAO");
        }
    }
	#endregion BaseCalculoEstoqueCombustivelMap 
}
