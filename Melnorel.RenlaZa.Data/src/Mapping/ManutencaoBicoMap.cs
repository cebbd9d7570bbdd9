/*
 * Maps nozzle maintenance records to MANUTENCAO_BICO. Each record holds the movement date, shift
 * and PDV, when and why the work happened, and the intervention number. It also holds the company
 * CNPJ, the technician's CPF and name, the seals removed and applied, and EncerranteAnterior and
 * EncerrantePosterior. The rest are a record type, justification, measures taken, last-change
 * time, a PAF-ECF hash and the nozzle through BICO_ID.
 */
using FluentNHibernate.Mapping;
namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ManutencaoBicoMap : ClassMap<ManutencaoBico>
    {
        public ManutencaoBicoMap()
        {
            Table("MANUTENCAO_BICO");      
  
            // The id strategy is fixed when this constructor runs while the configuration is
            // built. When CacheDados.UFAdotaPAFECF is true the caller assigns ids; otherwise they
            // come from GEN_MANUTENCAO_BICO_ID. The flag must be set before the session factory is
            // built, because changing it later does not change the mapping.
            if(CacheDados.UFAdotaPAFECF) 
Id (x => x.Id, "MANUTENCAO_BICO_ID").GeneratedBy.Assigned().UnsavedValue(0);    
else
   Id (x => x.Id, "MANUTENCAO_BICO_ID").GeneratedBy.Sequence("GEN_MANUTENCAO_BICO_ID").UnsavedValue(0);      
       
            Map(x => x.DataMovimento, "DAT_MOVIMENTO");
            
            Map(x => x.Turno, "TURNO_ID");
            
            Map(x => x.NumeroPDV, "PDV_ID");
            
            Map(x => x.DataHora, "DATA_HORA");
            
            Map(x => x.Motivo, "MOTIVO").Length(50);
            
            Map(x => x.NumeroIntervencao, "NUMERO_INTERVENCAO");
            
            // CNPJ and CPF columns are sized 14 and 11, room for the digits alone without
            // punctuation.
            Map(x => x.CNPJ_Empresa, "CNPJ_EMPRESA").Length(14);
            
            Map(x => x.CPF_Tecnico, "CPF_TECNICO").Length(11);
            
            Map(x => x.NomeTecnico, "NOME_TECNICO").Length(30);
            
            Map(x => x.NumeroLacreRemovido, "NUMERO_LACRE_REMOVIDO").Length(15);
            
            Map(x => x.NumeroLacreAplicado, "NUMERO_LACRE_APLICADO").Length(15);
            
            Map(x => x.EncerranteAnterior, "ENCERRANTE_ANTERIOR");
            
            Map(x => x.EncerrantePosterior, "ENCERRANTE_POSTERIOR");
            
            Map(x => x.TipoRegistroManutencaoBicoNumerico, "TIPO_REGISTRO");
            
            Map(x => x.JustificativaOcorrencia, "JUSTIFICATIVA").Length(120);
            
            Map(x => x.MedidasAdotadas, "MEDIDAS_ADOTADAS").Length(120);
            
            Map(x => x.DataHoraUltimaAlteracao, "DH_ULT_ALTERACAO");
            
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
         
            // BICO_ID is loaded as a many-to-one Bico with a named foreign key.
            References(x => x.Bico, "BICO_ID").ForeignKey("FK_MANUTENCAO_BICO_BICO");
         
        }
    }
}
