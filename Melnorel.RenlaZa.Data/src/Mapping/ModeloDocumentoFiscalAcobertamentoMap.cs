/*
 * Maps ModeloDocumentoFiscalAcobertamento to MODELO_DOC_FISCAL_ACOBERTAMENTO with a
 * caller-assigned id and a two-character model code.
 */
using FluentNHibernate.Mapping;
namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ModeloDocumentoFiscalAcobertamentoMap : ClassMap<ModeloDocumentoFiscalAcobertamento>
    {
        public ModeloDocumentoFiscalAcobertamentoMap()
        {
            Table("MODELO_DOC_FISCAL_ACOBERTAMENTO");      
  
            Id (x => x.Id, "MODELO_DOC_FISCAL_ACOB_ID").GeneratedBy.Assigned().UnsavedValue(0);      
       
            // Length(2) sizes MODELO_DOCUMENTO_FISCAL for two characters in generated schema.
            Map(x => x.ModeloDocumentoFiscal, "MODELO_DOCUMENTO_FISCAL").Length(2);
         
        }
    }
}
