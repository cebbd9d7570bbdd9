/*
 * Maps AgendamentoAlteracaoPreco to table AGENDA_ALTERACAO_PRECO with a sequence key, movement
 * date and turno, three price columns and a many-to-one Produto.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
	#region AgendamentoAlteracaoPrecoMap
	public class AgendamentoAlteracaoPrecoMap : ClassMap<AgendamentoAlteracaoPreco>
	{
		public AgendamentoAlteracaoPrecoMap()
		{
			Table("AGENDA_ALTERACAO_PRECO");

			// UnsavedValue 0 makes an instance whose Id is 0 count as new, so it is inserted with
			// an id taken from the sequence.
			Id(x => x.Id, "AGENDA_ALTERACAO_PRECO_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_AGENDA_ALTERACAO_PRECO_ID");
			Map(x => x.DataMovimento, "DAT_MOVIMENTO");
			Map(x => x.Turno, "TURNO");
            Map(x => x.PrecoAVista, "PRECO_VISTA");
            Map(x => x.PrecoCusto, "PRECO_CUSTO");
            Map(x => x.PrecoPrazo, "PRECO_PRAZO");
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_AGENDA_ALTERACAO_PRECO_PROD");
		}
	}
	#endregion AgendamentoAlteracaoPrecoMap
}
