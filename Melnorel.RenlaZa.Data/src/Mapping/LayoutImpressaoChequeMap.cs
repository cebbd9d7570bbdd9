/*
 * Maps cheque print layouts to CHEQUE_MODELO_IMPRESSAO. Each layout holds a description, a
 * continuous-form flag, a line count, Y and X print positions for each field on the cheque and an
 * inclusion date. The bank it belongs to is a many-to-one reference. Every other property is a
 * plain column.
 */
using FluentNHibernate.Mapping;
namespace Melnorel.RenlaZa.Data.Mapping
{
    public class LayoutImpressaoChequeMap : ClassMap<LayoutImpressaoCheque>
    {
        public LayoutImpressaoChequeMap()
        {
            Table("CHEQUE_MODELO_IMPRESSAO");      
  
            // Ids are assigned by the caller, so Id must be set before saving. An Id of 0 marks
            // the layout as new and not yet stored.
            Id (x => x.Id, "CHEQUE_MODELO_IMPRESSAO_ID").GeneratedBy.Assigned().UnsavedValue(0);      
       
            Map(x => x.Descricao, "DESCRICAO").Length(40);
            
            Map(x => x.FormularioContinuo, "SN_FORMULARIO_CONTINUO");
            
            Map(x => x.NumeroLinhas, "NUM_LINHAS");
            
            Map(x => x.ValorY, "VALOR_Y");
            
            Map(x => x.ValorX, "VALOR_X");
            
            Map(x => x.Extenso1Y, "EXTENSO1_Y");
            
            Map(x => x.Extenso1X, "EXTENSO1_X");
            
            // Extenso1Tamanho and Extenso2Tamanho go to the _W columns, next to the Y and X
            // positions of the same two lines.
            Map(x => x.Extenso1Tamanho, "EXTENSO1_W");
            
            Map(x => x.Extenso2Y, "EXTENSO2_Y");
            
            Map(x => x.Extenso2X, "EXTENSO2_X");
            
            Map(x => x.Extenso2Tamanho, "EXTENSO2_W");
            
            Map(x => x.NominalY, "NOMINAL_Y");
            
            Map(x => x.NominalX, "NOMINAL_X");
            
            Map(x => x.CidadeY, "CIDADE_Y");
            
            Map(x => x.CidadeX, "CIDADE_X");
            
            Map(x => x.DiaY, "DIA_Y");
            
            Map(x => x.DiaX, "DIA_X");
            
            Map(x => x.MesY, "MES_Y");
            
            Map(x => x.MesX, "MES_X");
            
            Map(x => x.AnoY, "ANO_Y");
            
            Map(x => x.AnoX, "ANO_X");
            
            Map(x => x.ObservacaoY, "OBSERVACAO_Y");
            
            Map(x => x.ObservacaoX, "OBSERVACAO_X");
            
            // Default only sets the column default in generated schema. NHibernate still writes
            // DataInclusao on insert, so a null property is stored as null rather than the current
            // timestamp.
            Map(x => x.DataInclusao, "DAT_INCLUSAO").Default("CURRENT_TIMESTAMP");
         
            // BANCO_ID is loaded as a many-to-one Banco. ForeignKey only names the constraint in
            // generated schema.
            References(x => x.Banco, "BANCO_ID").ForeignKey("FK_CHEQUE_MODELO_IMPR_BANCO");
         
        }
    }
}
