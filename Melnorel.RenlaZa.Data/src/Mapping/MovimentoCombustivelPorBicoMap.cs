/*
 * Maps per-nozzle fuel movements to MOV_COMBUST_BICO. For a nozzle, date and shift, each row holds
 * the previous shift's and the current EncerranteFinal, the calibration total and the variation
 * from maintenance. It also holds the quantity sold without automation, an open-cashier flag, a
 * PFWin id, the last update time and a creation type.
 */
using FluentNHibernate.Mapping;
namespace Melnorel.RenlaZa.Data.Mapping
{
    public class MovimentoCombustivelPorBicoMap : ClassMap<MovimentoCombustivelPorBico>
    {
        public MovimentoCombustivelPorBicoMap()
        {
            Table("MOV_COMBUST_BICO");      
  
            // Ids come from GEN_MOV_COMBUST_BICO_ID on save, with 0 as the unsaved marker.
            Id (x => x.Id, "MOV_COMBUST_BICO_ID").GeneratedBy.Sequence("GEN_MOV_COMBUST_BICO_ID").UnsavedValue(0);      
       
            References(x => x.Bico, "BICO_ID").ForeignKey("FK_MOV_COMBUST_BICO_BICO");
         
            Map(x => x.DataMovimento, "DATA_MOV");
            
            Map(x => x.TurnoMovimento, "TURNO_MOV");
            
            // The previous shift's closing reading is stored on this row too, so a shift's figures
            // do not depend on loading the prior row.
            Map(x => x.EncerranteFinalTurnoAnterior, "ENCERRANTE_FINAL_TURNO_ANT");
            
            Map(x => x.EncerranteFinal, "ENCERRANTE_FINAL");
            
            Map(x => x.TotalAfericoes, "QTD_AFERICOES");
            
            Map(x => x.QuantidadeVariacaoPorManutencao, "QTD_VARIACAO_MANUT");
            
            Map(x => x.QuantidadeTotalVendidaSemAutomacao, "QTD_VENDIDA_SEM_AUTOMACAO");
            
            Map(x => x.CaixaAberto, "CAIXA_ABERTO");
            
            // Unlike MEDICAO_FISICA, PFWIN_ID has no index here.
            Map(x => x.PFWinId, "PFWIN_ID");
            
            Map(x => x.DataHoraUltimaAtualizacao, "DAT_HORA_ULT_ATUALIZACAO");
            
            Map(x => x.TipoCriacaoLinhaNumerico, "TIPO_CRIACAO");
         
        }
    }
}
