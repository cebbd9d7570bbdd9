/*
 * Maps ArquivoBlocoXPAFECF to ARQ_BLOCO_X_PAF: a sequence-keyed file record with numeric type and
 * status, reference date, a ReducaoZ link, large text content, receipt guid and SEFAZ reply, and
 * when to query again.
 */
using NHibernate.Mapping.ByCode.Conformist;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate para a entidade ArquivoBlocoXPAFECF
    /// </summary>
    public class ArquivoBlocoXPAFECFMap : ClassMap<ArquivoBlocoXPAFECF>
    {
        /// <summary>
        /// Construtor com o mapeamento
        /// </summary>
        public ArquivoBlocoXPAFECFMap()
        {
            Table("ARQ_BLOCO_X_PAF");

            Id(x => x.Id, "ARQ_BLOCO_X_PAF_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ARQ_BLOCO_X_PAF_ID");

            Map(x => x.TipoArquivoNumerico, "TIPO_ARQ");
            Map(x => x.DataReferencia, "DATA_REF");

            References(x => x.ReducaoZ, "REDUCAO_Z_ID").ForeignKey("FK_ARQ_BLOCO_X_RZ");

            Map(x => x.SituacaoNumerica, "SITUACAO");
            // StringClob with length 1073741823 maps these three columns as large text, so long
            // content is not held to an ordinary string column's limit.
            Map(x => x.Conteudo, "CONTEUDO").CustomType("StringClob").Length(1073741823);
            Map(x => x.GuidRecibo, "GUID_RECIBO").CustomType("StringClob").Length(1073741823);
            Map(x => x.RetornoSefaz, "RETORNO_SEFAZ").CustomType("StringClob").Length(1073741823);
            // DH_PROX_CONSULTA holds the date and time when the next status query is due.
            Map(x => x.DataHoraProximaConsulta, "DH_PROX_CONSULTA");

        }
    }
}
