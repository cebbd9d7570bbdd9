/*
 * Maps Receita as a subclass of the cash-movement hierarchy. Base rows whose discriminator equals
 * the Receita movement type take their extra columns from RECEITA, joined on MOVIMENTO_CAIXA_ID.
 */
using System.Linq;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ReceitaMap : SubclassMap<Receita>
    {
        public ReceitaMap()
        {
            // The enum is cast to int, so the discriminator column holds the member's numeric
            // value.
            this.DiscriminatorValue(((int)MovimentoCaixaTipo.Receita));

            base.Join("RECEITA", j =>
            {
                j.KeyColumn("MOVIMENTO_CAIXA_ID");

                j.Map(x => x.IdCentroCusto, "CENTRO_CUSTO_ID");

                j.Map(x => x.EmitiuComprovanteRecebimentoNaoFiscalEspecifico, "EMITIU_COMPROV_NF_ESPEC");

                j.Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");

                j.Map(x => x.EmAndamento, "SN_EM_ANDAMENTO");

                j.References(x => x.TipoReceita, "TIPO_RECEITA_ID")
                    .ForeignKey("FK_RECEITA_TIPO_RECEITA");

                // Payments and change items share the RECEITA_ID key, and both collections are
                // inverse with no cascade, so each child is saved through its own session call.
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
