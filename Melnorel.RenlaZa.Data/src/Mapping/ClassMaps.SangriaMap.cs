/*
 * Maps Sangria as a subclass whose extra columns live in the SANGRIA table.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class SangriaMap : SubclassMap<Sangria>
    {
        public SangriaMap()
        {
            // Base rows whose discriminator is 2 load as Sangria. Join reads SANGRIA by
            // MOVIMENTO_CAIXA_ID, which holds the base row's key, and saving writes both rows.
            DiscriminatorValue(2);
            Join("SANGRIA", j =>
                {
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
