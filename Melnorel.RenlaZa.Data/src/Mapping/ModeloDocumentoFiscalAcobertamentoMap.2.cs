/*
 * Maps ModeloDocumentoFiscalAcobertamento onto MODELO_DOC_FISCAL_ACOBERTAMENTO with a key from a
 * sequence and a single two-character column.
 */
#region using

using FluentNHibernate.Mapping;

#endregion using

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Entidade MODELO_DOC_FISCAL_ACOBERTAMENTO, Mapeado na tabela: MODELO_DOC_FISCAL_ACOBERTAMENTO
    /// </summary>
    public class ModeloDocumentoFiscalAcobertamentoMap : ClassMap<ModeloDocumentoFiscalAcobertamento>
    {
        public ModeloDocumentoFiscalAcobertamentoMap()
        {
            Table("MODELO_DOC_FISCAL_ACOBERTAMENTO");

            Id(x => x.Id, "MODELO_DOC_FISCAL_ACOB_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_MODELO_DOC_FISCAL_ACOB_ID");
            // Length(2) makes MODELO_DOCUMENTO_FISCAL a two-character column when NHibernate
            // exports the schema.
            Map(x => x.ModeloDocumentoFiscal, "MODELO_DOCUMENTO_FISCAL").Length(2);
        }
    }
}
