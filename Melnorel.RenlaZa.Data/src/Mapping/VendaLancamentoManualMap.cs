/*
 * Maps manually entered sales to VENDA_LANCAMENTO_MANUAL, with their number, series, issue date,
 * shift, PDV, customer document, total and PAF hash. The sale's items are keyed by
 * VENDA_LANC_MANUAL_ID; the item side owns that key, and saving a sale never cascades to its
 * items.
 */
using FluentNHibernate.Mapping;


namespace Melnorel.RenlaZa.Data.Mapping
{
    public class VendaLancamentoManualMap : ClassMap<VendaLancamentoManual>
    {
        public VendaLancamentoManualMap()
        {
            Table( "VENDA_LANCAMENTO_MANUAL" );

            // Same id rule as VendaMap: under PAF-ECF the application assigns the id, and
            // otherwise it is drawn from GEN_VENDA_ID, the sequence that also numbers sales.
            if ( CacheDados.UFAdotaPAFECF ) {
                Id( x => x.Id, "VENDA_LANC_MANUAL_ID" ).UnsavedValue(0).GeneratedBy.Assigned();
            }
            else {
                Id( x => x.Id, "VENDA_LANC_MANUAL_ID" ).UnsavedValue( 0 ).GeneratedBy.Sequence( "GEN_VENDA_ID" );                
            }

            Map( x => x.Numero, "NUMERO" );
            Map( x => x.Serie, "SERIE" ).Length(3);
            Map( x => x.SubSerie, "SUB_SERIE" ).Length(3);

            Map( x => x.DataEmissao, "DATA_EMISSAO" );

            // The shift and the PDV are stored as plain values, not as references, so no
            // foreign-key constraint is declared for them.
            Map( x => x.Turno, "TURNO_ID" );

            Map( x => x.NumeroPDV, "PDV_ID" );

            Map( x => x.CPF_CNPJ, "CPF_CNPJ" ).Length(14);

            Map( x => x.ValorTotal, "VALOR_TOTAL" );

            Map( x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF" );

            HasMany( x => x.Itens ).KeyColumn( "VENDA_LANC_MANUAL_ID" ).Inverse().AsSet().Cascade.None();                            
        }
    }
}
