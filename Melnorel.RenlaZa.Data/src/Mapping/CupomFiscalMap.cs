/*
 * Maps CupomFiscal as a subclass of DocumentoFiscal. Rows whose TIPO_DOCUMENTO is 3 load as
 * CupomFiscal, and their COO, CCF, ECF opening time and ECF come from a CUPOM_FISCAL row joined on
 * DOCUMENTO_FISCAL_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class CupomFiscalMap : SubclassMap<CupomFiscal>
    {
        public CupomFiscalMap()
        {
            DiscriminatorValue(3);

            // On insert, Join writes the base columns to DOCUMENTO_FISCAL and a CUPOM_FISCAL row
            // that shares the same id.
            Join("CUPOM_FISCAL", j =>
            {
                j.KeyColumn("DOCUMENTO_FISCAL_ID");
                j.Map(x => x.ContadorOrdemOperacao, "COO");
                j.Map(x => x.ContadorCuponsFiscais, "CCF");
                j.Map(x => x.DataHoraAberturaECF, "DATA_HORA_ABERT_ECF");
                j.References(x => x.ECF, "ECF_ID").ForeignKey("FK_CUPOM_FISCAL_ECF");
            });
        }
    }
}
