/*
 * Maps ControleEncerrantesPAF to table CONTR_ENCERRANTES_PAF, holding an ENCERRANTE value for a
 * referenced Bico along with three plain id columns under a sequence key.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	#region ControleEncerrantesPAFMap
    public class ControleEncerrantesPAFMap : ClassMap<ControleEncerrantesPAF>
    {
        public ControleEncerrantesPAFMap()
        {
            Table("CONTR_ENCERRANTES_PAF");
            
            Id(x => x.Id, "CONTR_ENCERRANTES_PAF_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_CONTR_ENCERRANTES_PAF_ID");
            References(x => x.Bico, "BICO_ID").ForeignKey("FK_CONTR_ENCERRANTES_PAF_BICO");           
            Map(x => x.Encerrante, "ENCERRANTE");
            // The three ids are scalar columns with no foreign key, so nothing checks them against
            // any table on save.
            Map(x => x.IdUltimaVenda, "ULTIMA_VENDA_ID");
            Map(x => x.IdUltimoAbastecimentoPendente, "ULTIMO_ABAST_PENDENTE_ID");
            Map(x => x.IdUltimaVendaLancamentoManual, "ULTIMA_VENDA_LM_ID");				
        }       
    }
	#endregion ControleEncerrantesPAFMap
}
