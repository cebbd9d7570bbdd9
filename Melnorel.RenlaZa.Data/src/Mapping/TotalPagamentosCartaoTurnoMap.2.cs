/*
 * Maps TotalPagamentosCartaoTurno onto TOTAL_PGTOS_CARTAO as rows linking a Caixa and a Cartao to
 * a payment count and total.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class TotalPagamentosCartaoTurnoMap : FluentNHibernate.Mapping.ClassMap<TotalPagamentosCartaoTurno>
	{
		public TotalPagamentosCartaoTurnoMap()
		{
			this.Table("TOTAL_PGTOS_CARTAO");
			// The sequence value is fetched before the insert, so Id is set as soon as the entity
			// is saved, ahead of the flush.
			this.Id(x => x.Id, "TOTAL_PGTOS_CARTAO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TOTAL_PGTOS_CARTAO_ID");
			this.References(x => x.Caixa, "CAIXA_ID").ForeignKey("FK_TOTAL_PGTOS_CARTAO_CAIXA");
			this.References(x => x.Cartao, "CARTAO_ID").ForeignKey("FK_TOTAL_PGTOS_CARTAO_CARTAO");
			this.Map(x => x.QuantidadePagamentos, "QTD_PGTOS");
			this.Map(x => x.ValorTotalPagamentos, "VAL_TOTAL_PGTOS");
		}
	}
}
