/*
 * Maps boleto records to the BOLETO table. Ids come from the GEN_BOLETO_ID sequence on insert, and
 * an Id of 0 marks an entity that has not been saved yet.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class BoletoMap : ClassMap<Boleto>
	{
		public BoletoMap()
		{
			this.Table("BOLETO");
			this.Id(x => x.Id, "BOLETO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_BOLETO_ID");
			this.Map(x => x.DataVencimento, "DAT_VENCIMENTO");
			this.Map(x => x.Valor, "VALOR");
			this.Map(x => x.EmpresaId, "EMPRESA_ID");
			this.Map(x => x.PFWinId, "PFWIN_ID");
			this.Map(x => x.Avulso, "SN_AVULSO");

			// Because this and SITUACAO below share one index name, schema generation builds a
			// single composite index over client and situation.
			this.References<Pessoa>(x => x.Cliente, "CLIENTE_ID").ForeignKey("FK_BOLETO_CLIENTE").Index("IDX_BOL_CLIENTE_SITUACAO");
			this.Map(x => x.SituacaoNumerica, "SITUACAO").Index("IDX_BOL_CLIENTE_SITUACAO");
		}
	}
}
