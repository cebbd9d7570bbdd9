/*
 * Maps Despesa as the subclass selected by MovimentoCaixa.TipoMovimento.Despesa. Its extra columns
 * sit in a DESPESA table joined on MOVIMENTO_CAIXA_ID: a plain CENTRO_CUSTO_ID, HASH_CODE_PAF_ECF,
 * and a link to DespesaNivel3.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DespesaMap : SubclassMap<Despesa>
    {
        public DespesaMap()
        {
            DiscriminatorValue((int)MovimentoCaixa.TipoMovimento.Despesa);
            Join("DESPESA", j =>
            {
                j.KeyColumn("MOVIMENTO_CAIXA_ID"  );
                j.Map(x => x.IdCentroCusto        , "CENTRO_CUSTO_ID"    );
                j.Map(x => x.HashCodePAFECF             , "HASH_CODE_PAF_ECF"  );    
                j.References(x => x.DespesaNivel3  , "DESPESA_NIVEL3_ID" ).ForeignKey("FK_DESPESA_DESP_NIVEL3");
            });
        }
    }
}
