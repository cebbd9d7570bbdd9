/*
 * Maps DocumentoECF to its table, mapping the document's counters, dates, hash and its ECF, and
 * choosing the id strategy from CacheDados.UFAdotaPAFECF at the moment the map is built.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DocumentoECFMap : ClassMap<DocumentoECF>
    {
        public DocumentoECFMap()
        {
            this.Table("DOCUMENTO_ECF");
            // The flag is read once, in the constructor, so the strategy chosen holds for the
            // configuration built from this map. When it is true, callers must set Id themselves
            // before saving; otherwise the database sequence supplies it on insert.
            if (CacheDados.UFAdotaPAFECF)
            {
                Id(x => x.Id, "DOCUMENTO_ECF_ID").UnsavedValue(0).GeneratedBy.Assigned();
            }
            else
            {
                Id(x => x.Id, "DOCUMENTO_ECF_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_DOCUMENTO_ECF_ID");
            }

            this.Map(x => x.TipoNumerico, "TIPO");
            this.Map(x => x.ContadorOrdemOperacao, "CONTADOR_ORDEM_OPERACAO");
            this.Map(x => x.ContadorRelatorioGerencial, "CONTADOR_RELATORIO_GERENCIAL");
            this.Map(x => x.ContadorOperacaoNaoFiscal, "CONTADOR_OPERACAO_NAO_FISCAL");
            this.Map(x => x.ContadorComprovanteCreditoDebito, "CONTADOR_COMPROV_CRED_DEB");
            this.Map(x => x.DataMovimentoECF, "DATA_ECF");
            this.Map(x => x.DataHoraEncerramentoDocumento, "DATA_HORA_ENCERRAMENTO");
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
            this.Map(x => x.ContadorEspecificoRelatorioGerencial, "CONTADOR_ESPECIFICO_RELATORIO");
            this.References(x => x.ECF, "ECF_ID").ForeignKey("FK_ECF_DOCUMENTO_ECF");
        }
    }
}
