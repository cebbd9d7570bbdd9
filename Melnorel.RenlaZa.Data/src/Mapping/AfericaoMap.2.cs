/*
 * Maps Afericao to table AFERICAO with a sequence-generated key, many-to-one links to Caixa and
 * Usuario, scalar columns, and a set of ItensAfericao that it owns.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	#region AfericaoMap
	public class AfericaoMap : ClassMap<Afericao>
	{
		public AfericaoMap()
		{
			Table("AFERICAO");

			Id(x => x.Id, "AFERICAO_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_AFERICAO_ID");
			References(x => x.Caixa, "CAIXA_ID").ForeignKey("FK_AFERICAO_CAIXA");
			Map(x => x.DataHoraCPU, "DAT_CPU");
			Map(x => x.DataECF, "DAT_ECF");
			Map(x => x.NumeroCOORelatorioGerencial, "NUM_COO");
			Map(x => x.Observacao, "OBSERVACAO").Length(96);
			Map(x => x.ValorTotal, "VAL_TOTAL");
			Map(x => x.ValorTotalQuantidade, "QTDE_COMBUST");
			References(x => x.Usuario, "USUARIO_ID").ForeignKey("FK_AFERICAO_USUARIO");
			// Inverse means each item's own reference writes AFERICAO_ID; Cascade.All saves,
			// updates and deletes the items along with their Afericao.
			HasMany(x => x.ItensAfericao).KeyColumn("AFERICAO_ID").Inverse().AsSet().Cascade.All();
		}
	}
	#endregion AfericaoMap
}
