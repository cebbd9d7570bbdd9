/*
 * Maps the link rows that record which employee joined which cash session and when, and these rows
 * form the child side of the Caixa's ResponsaveisCaixa set.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class CaixaResponsavelMap : ClassMap<CaixaResponsavel>
	{
		public CaixaResponsavelMap()
		{
			this.Table("CAIXA_RESPONSAVEL");
			this.Id(x => x.Id, "CAIXA_RESPONSAVEL_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_CAIXA_RESPONSAVEL_ID");
			this.Map(x => x.DataHoraEntradaCPU, "DAT_HORA_ENTRADA");

			// This reference is what writes CAIXA_ID, since the parent collection is inverse.
			this.References<Caixa>(x => x.Caixa, "CAIXA_ID").ForeignKey("FK_CAIXA_RESP_CAIXA");
			this.References<Funcionario>(x => x.Funcionario, "FUNCIONARIO_ID").ForeignKey("FK_CAIXA_RESP_FUNC");
		}
	}
}
