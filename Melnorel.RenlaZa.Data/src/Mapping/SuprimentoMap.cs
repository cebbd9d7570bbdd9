/*
 * Maps Suprimento as the subclass with discriminator 1, keeping its hash column in a joined
 * SUPRIMENTO table whose MOVIMENTO_CAIXA_ID holds the base row's key.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class SuprimentoMap : SubclassMap<Suprimento>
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
