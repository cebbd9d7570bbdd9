/*
 * Maps Receita as the subclass with discriminator 4. Its own columns are held in RECEITA, which is
 * joined to the base row on MOVIMENTO_CAIXA_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ReceitaMap : SubclassMap<Receita>
    {
        public ReceitaMap()
        {
            DiscriminatorValue(4);

            Join("RECEITA", j =>
            {
                j.KeyColumn("MOVIMENTO_CAIXA_ID");
                j.Map(x => x.IdCentroCusto, "CENTRO_CUSTO_ID");
                j.Map(x => x.EmitiuComprovanteRecebimentoNaoFiscalEspecifico, "EMITIU_COMPROV_NF_ESPEC");
                j.Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
                j.Map(x => x.EmAndamento, "SN_EM_ANDAMENTO");

                j.References(x => x.TipoReceita, "TIPO_RECEITA_ID")
                 .ForeignKey("FK_RECEITA_TIPO_RECEITA");

                // Both collections are inverse and do not cascade. The child rows own RECEITA_ID,
                // so adding to these sets writes nothing, and each Pagamentos or ItensTroco
                // element must be saved on its own.
                j.HasMany(x => x.Pagamentos)
                 .KeyColumn("RECEITA_ID")
                 .Inverse()
                 .AsSet()
                 .Cascade.None();

                j.HasMany(x => x.ItensTroco)
                 .KeyColumn("RECEITA_ID")
                 .Inverse()
                 .AsSet()
                 .Cascade.None();
            });
        }
    }
}
