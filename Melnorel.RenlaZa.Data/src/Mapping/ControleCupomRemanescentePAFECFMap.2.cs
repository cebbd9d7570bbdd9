/*
 * Maps ControleCupomRemanescentePAFECF to table CONTR_CUPOM_REMAN_PAF: a many-to-one Bico, its
 * ENCERRANTE value and timestamp, and plain id columns that point at last records of several
 * kinds.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	#region ControleCupomRemanescentePAFECFMap
    public class ControleCupomRemanescentePAFECFMap : ClassMap<ControleCupomRemanescentePAFECF>
    {
        public ControleCupomRemanescentePAFECFMap()
        {
            Table("CONTR_CUPOM_REMAN_PAF");
            
            Id(x => x.Id, "CONTR_CUPOM_REMAN_PAF_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_CONTR_CUPOM_REMAN_PAF_ID");
            References(x => x.Bico, "BICO_ID").ForeignKey("FK_CONTR_CUPOM_REMAN_PAF_BICO");           
            Map(x => x.Encerrante, "ENCERRANTE");                                    
            Map(x => x.DataHoraEncerrante, "DAT_HORA_AUTOM_ENCERRANTE");
            // These ids are stored as plain columns, not references, so NHibernate loads no
            // related entity and declares no foreign keys for them, and the calling code must keep
            // them consistent.
            Map(x => x.IdUltimaVendaCupomFiscal, "ULT_VENDA_CUPOM_FISCAL_ID");
            Map(x => x.IdUltimaVendaLancamentoManual, "ULT_VENDA_LANC_MANUAL_ID");        
            Map(x => x.IdUltimaAfericao, "ULT_AFERICAO_ID");
            Map(x => x.IdUltimaManutencaoBico, "ULT_MANUT_BICO_ID");
            Map(x => x.IdUltimoAbastecimentoRecebidoAutomacao, "ULT_ABAST_PENDENTE_ID");
            Map(x => x.IdVendaSaldoRemanescente, "VENDA_SALDO_REMANESC_ID");							
        }       
    }
	#endregion ControleCupomRemanescentePAFECFMap
}
