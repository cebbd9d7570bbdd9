/*
 * Maps manual sale entries to VENDA_LANCAMENTO_MANUAL, with the same flag-driven choice of
 * identifier as the sale map and an inverse, non-cascading item collection keyed by
 * VENDA_LANC_MANUAL_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class VendaLancamentoManualMap : ClassMap<VendaLancamentoManual>
    {
        public VendaLancamentoManualMap()
        {
            Table("VENDA_LANCAMENTO_MANUAL");

            if (Data.CacheDados.UFAdotaPAFECF)
            {
                this.Id(x => x.Id, "VENDA_LANC_MANUAL_ID").UnsavedValue(0).GeneratedBy.Assigned();
            }
            else
            {
                // This is GEN_VENDA_ID, the same sequence the sale map uses, so manual entries and
                // sales draw ids from one counter and never receive the same number from it.
                this.Id(x => x.Id, "VENDA_LANC_MANUAL_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_VENDA_ID");
            }

            Map(x => x.Numero, "NUMERO");
            Map(x => x.Serie, "SERIE").Length(3);
            Map(x => x.SubSerie, "SUB_SERIE").Length(3);
            Map(x => x.DataEmissao, "DATA_EMISSAO");
            Map(x => x.Turno, "TURNO_ID");
            Map(x => x.NumeroPDV, "PDV_ID");
            Map(x => x.CPF_CNPJ, "CPF_CNPJ").Length(14);
                                               
            Map(x => x.ValorTotal, "VALOR_TOTAL");
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");

            this.HasMany(x => x.Itens).AsSet().Cascade.None().KeyColumn("VENDA_LANC_MANUAL_ID").Inverse();
        }
    }
}
