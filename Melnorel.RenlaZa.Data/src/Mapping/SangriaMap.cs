/*
 * Maps Sangria as the subclass whose rows carry discriminator 2, with its own fields kept in
 * SANGRIA and joined one-to-one to the base row.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class SangriaMap : FluentNHibernate.Mapping.SubclassMap<Sangria>
	{
		public SangriaMap()
		{
			DiscriminatorValue(2);
			Join("SANGRIA", j =>
			{
				// SANGRIA's MOVIMENTO_CAIXA_ID holds the base row's key, so both rows share one
				// id.
				j.KeyColumn("MOVIMENTO_CAIXA_ID");
				j.Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
				j.Map(x => x.IdReciboQuitacaoOrigem, "RECIBO_QUITACAO_ID");
				j.Map(x => x.TipoSangriaNumerico, "TIPO_SANGRIA");
				j.References(x => x.TipoRetirada, "TIPO_RETIRADA_ID").ForeignKey("FK_SANGRIA_TIPO_RETIRADA");
				j.References(x => x.ColetaSangria, "COLETA_SANGRIA_ID").ForeignKey("FK_SANGRIA_COLETA");
			});
		}
	}
}
