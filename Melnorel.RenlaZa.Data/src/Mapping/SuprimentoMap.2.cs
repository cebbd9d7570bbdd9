/*
 * Maps Suprimento as the subclass with discriminator 1, storing only its hash in SUPRIMENTO, which
 * is joined on MOVIMENTO_CAIXA_ID, the base row's key.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class SuprimentoMap : FluentNHibernate.Mapping.SubclassMap<Suprimento>
	{
		public SuprimentoMap()
		{
			DiscriminatorValue(1);
			Join("SUPRIMENTO", j =>
			{
				j.KeyColumn("MOVIMENTO_CAIXA_ID");
				j.Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
			});
		}
	}
}
