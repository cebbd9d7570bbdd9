/*
 * Maps Despesa as the subclass with discriminator value 3, storing its columns in DESPESA joined
 * on MOVIMENTO_CAIXA_ID, and linking each expense to a level-3 category.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DespesaMap : SubclassMap<Despesa>
    {
        public DespesaMap()
        {
            DiscriminatorValue(3);
            Join("DESPESA", m =>
            {
                m.KeyColumn("MOVIMENTO_CAIXA_ID");
                // IdCentroCusto is a bare id with no reference, so nothing loads or checks the row
                // it points to.
                m.Map(x => x.IdCentroCusto, "CENTRO_CUSTO_ID");
                m.Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
                m.References(x => x.DespesaNivel3, "DESPESA_NIVEL3_ID").ForeignKey("FK_DESPESA_DESP_NIVEL3");
            });
        }
    }
}
