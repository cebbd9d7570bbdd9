/*
 * Maps CupomFiscal as a subclass whose rows carry discriminator value 3, with its own columns kept
 * in table CUPOM_FISCAL and joined through DOCUMENTO_FISCAL_ID.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	#region CupomFiscalMap
	public class CupomFiscalMap : SubclassMap<CupomFiscal>
	{
		public CupomFiscalMap()
		{
			DiscriminatorValue(3);
			Join("CUPOM_FISCAL", j =>
			{
				// DOCUMENTO_FISCAL_ID carries the parent row's id, which joins one CUPOM_FISCAL
				// row to each CupomFiscal.
				j.KeyColumn("DOCUMENTO_FISCAL_ID");
                j.Map(x => x.ContadorOrdemOperacao, "COO");
                j.Map(x => x.ContadorCuponsFiscais, "CCF");
				j.Map(x => x.DataHoraAberturaECF, "DATA_HORA_ABERT_ECF");
                j.References(x => x.ECF, "ECF_ID").ForeignKey("FK_CUPOM_FISCAL_ECF");
			});
		}
	}
	#endregion CupomFiscalMap
}
