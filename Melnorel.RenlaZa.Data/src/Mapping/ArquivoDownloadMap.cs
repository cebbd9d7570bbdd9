/*
 * Maps ArquivoDownload to ARQUIVO_DOWNLOAD with a local sequence key, the ID_ARQUIVO_ADM
 * identifier, a numeric category, a version string of up to 20 characters, a name and the
 * serialized file body.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate para a entidade ArquivoDownload
    /// </summary>
    public class ArquivoDownloadMap : ClassMap<ArquivoDownload>
    {
        /// <summary>
        /// Construtor com o mapeamento
        /// </summary>
        public ArquivoDownloadMap()
        {
            Table("ARQUIVO_DOWNLOAD");

            Id(x => x.Id, "ARQUIVO_DOWNLOAD_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ARQUIVO_DOWNLOAD_ID");

            // Indexed apart from the local key, so a file can be found by the ID_ARQUIVO_ADM value
            // alone.
            Map(x => x.IdArquivoADM, "ID_ARQUIVO_ADM").Index("ARQUIVO_DOWNLOAD_IDX1");
            Map(x => x.CategoriaNumerico, "CATEGORIA");
            Map(x => x.VersaoString, "VERSAO").Length(20);
            Map(x => x.Nome, "NOME").Length(100);
            Map(x => x.Arquivo, "ARQUIVO").CustomType("Serializable");

        }
    }
}
