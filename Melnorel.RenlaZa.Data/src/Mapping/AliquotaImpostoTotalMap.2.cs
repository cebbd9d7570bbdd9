/*
 * Maps AliquotaImpostoTotal to table ALIQUOTA_IMPOSTO_TOTAL, with rate columns, UF, EXCECAO and a
 * many-to-one PlanilhaImpostoTotal.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	#region AliquotaImpostoTotalMap
	public class AliquotaImpostoTotalMap : ClassMap<AliquotaImpostoTotal>
	{
		public AliquotaImpostoTotalMap()
		{
			Table("ALIQUOTA_IMPOSTO_TOTAL");

			// With Assigned, no generator supplies Id, so the application must set it before
			// saving.
			Id(x => x.Id, "ALIQUOTA_IMPOSTO_TOTAL_ID").GeneratedBy.Assigned();
			// The index name is used by schema generation and does not change how rows are loaded.
			Map(x => x.Codigo, "CODIGO").Index("ALIQUOTA_IMPOSTO_TOTAL_IDX1");
			Map(x => x.Excecao, "EXCECAO").Length(5);
			Map(x => x.TipoTabela, "TIPO_TABELA");
			Map(x => x.AliquotaNacional, "ALIQUOTA_NACIONAL");
			Map(x => x.AliquotaImportada, "ALIQUOTA_IMPORTADA");
			Map(x => x.AliquotaEstadual, "ALIQUOTA_ESTADUAL");
			Map(x => x.AliquotaMunicipal, "ALIQUOTA_MUNICIPAL");
			Map(x => x.UF, "UF").Length(2);
			References(x => x.PlanilhaImpostoTotal, "PLANILHA_IMPOSTO_TOTAL_ID").ForeignKey("FK_ALIQ_IMPOSTO_TOTAL_PLANILHA");
		}
	}
	#endregion AliquotaImpostoTotalMap
}
