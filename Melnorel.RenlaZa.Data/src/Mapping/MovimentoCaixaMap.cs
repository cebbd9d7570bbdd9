/*
 * Maps cash movements to MOVIMENTO_CAIXA as the root of a table-per-hierarchy mapping. Every
 * movement shares this table, and TIPO_MOVIMENTO_CAIXA decides which class a row loads as. Each
 * row stores ECF data: movement date, COO and CONF numbers and CPU date-time. It also holds a
 * required value, a note and the originating PDV, plus references to employee, current account,
 * Caixa, cash modality and ECF.
 */
using FluentNHibernate.Mapping;
namespace Melnorel.RenlaZa.Data.Mapping
{
    public class MovimentoCaixaMap : ClassMap<MovimentoCaixa>
    {
        public MovimentoCaixaMap()
        {
            Table("MOVIMENTO_CAIXA");   
            
            // A TIPO_MOVIMENTO_CAIXA of 0 loads as MovimentoCaixa itself. AlwaysSelectWithValue
            // makes queries on this class filter to known discriminator values, so rows with an
            // unmapped type are skipped rather than failing to load.
            DiscriminateSubClassesOnColumn<int>("TIPO_MOVIMENTO_CAIXA", 0).AlwaysSelectWithValue();
        
            // The id strategy works as in ManutencaoBicoMap. It is chosen once from
            // CacheDados.UFAdotaPAFECF when the mapping is built.
            if(CacheDados.UFAdotaPAFECF) 
Id (x => x.Id, "MOVIMENTO_CAIXA_ID").GeneratedBy.Assigned().UnsavedValue(0);    
else
   Id (x => x.Id, "MOVIMENTO_CAIXA_ID").GeneratedBy.Sequence("GEN_MOVIMENTO_CAIXA_ID").UnsavedValue(0);      
       
            Map(x => x.DataMovimentoECF, "DAT_MOVIMENTO_ECF");
            
            Map(x => x.NumeroCOO, "NUM_COO");
            
            Map(x => x.NumeroCONF, "NUM_CONF");
            
            Map(x => x.DataHoraCPU, "DAT_HORA_CPU");
            
            // VALOR is NOT NULL, so every movement must carry an amount before it is saved.
            Map(x => x.Valor, "VALOR").Not.Nullable();
            
            Map(x => x.Observacao, "OBSERVACAO").Length(100);
            
            Map(x => x.NumeroPDVOrigem, "PDV_ID_ORIGEM");
            
         
            References(x => x.Funcionario, "FUNCIONARIO_ID").ForeignKey("FK_MOVCAIXA_FUNCIONARIO");
         
            References(x => x.ContaCorrente, "CONTA_CORRENTE_ID").ForeignKey("FK_MOVCAIXA_CONTA_CORRENTE");
         
            References(x => x.Caixa, "CAIXA_ID").ForeignKey("FK_MOVCAIXA_CAIXA");

            // ModalidadeCaixa links the movement to a MODALIDADE_CAIXA row, the per-modality
            // amounts of a Caixa.
            References(x => x.ModalidadeCaixa, "MODALIDADE_CAIXA_ID").ForeignKey("FK_MOVCAIXA_MODCAIXA");

            References(x => x.ECF, "ECF_ID").ForeignKey("FK_MOVCAIXA_ECF");
         
        }
    }
}
