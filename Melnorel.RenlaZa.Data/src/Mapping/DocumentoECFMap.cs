/*
 * Maps fiscal printer documents to DOCUMENTO_ECF: the document type, the operation, report,
 * non-fiscal and credit-debit counters, the movement date, the closing time, a hash, and the
 * owning ECF. The key generator is chosen when this constructor runs, so CacheDados.UFAdotaPAFECF
 * must already be set before the mapping is built, and changing it later has no effect on that
 * built mapping.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DocumentoECFMap : ClassMap<DocumentoECF>
    {

        public DocumentoECFMap()
        {
            Table("DOCUMENTO_ECF");

            // Caso seja uma UF que adote a PAF-ECF, não irá utilizar a sequencia de banco na chave primária.
            if (CacheDados.UFAdotaPAFECF)
            {
                // In this branch NHibernate creates no key, so the code that saves a document must
                // set Id itself.
                Id(x => x.Id, "DOCUMENTO_ECF_ID").UnsavedValue(0).GeneratedBy.Assigned();
            }
            else
            {
                // When the flag is false, new documents with Id 0 take their key from the
                // GEN_DOCUMENTO_ECF_ID sequence.
                Id(x => x.Id, "DOCUMENTO_ECF_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_DOCUMENTO_ECF_ID");   
            }

            Map(x => x.TipoNumerico, "TIPO");

            Map(x => x.ContadorOrdemOperacao, "CONTADOR_ORDEM_OPERACAO");

            Map(x => x.ContadorRelatorioGerencial, "CONTADOR_RELATORIO_GERENCIAL");

            Map(x => x.ContadorOperacaoNaoFiscal, "CONTADOR_OPERACAO_NAO_FISCAL");

            Map(x => x.ContadorComprovanteCreditoDebito, "CONTADOR_COMPROV_CRED_DEB");

            Map(x => x.DataMovimentoECF, "DATA_ECF");

            Map(x => x.DataHoraEncerramentoDocumento, "DATA_HORA_ENCERRAMENTO");

            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");

            Map(x => x.ContadorEspecificoRelatorioGerencial, "CONTADOR_ESPECIFICO_RELATORIO");

            References(x => x.ECF, "ECF_ID").ForeignKey("FK_ECF_DOCUMENTO_ECF");
        }
    }
}
