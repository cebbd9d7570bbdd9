/*
 * Maps an e-mail attachment to ANEXO_EMAIL with a sequence key, numeric attachment type, the file
 * content, its name and the owning e-mail record.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate para a entidade AnexoEmail
    /// </summary>
    public class AnexoEmailMap : ClassMap<AnexoEmail>
    {
        /// <summary>
        /// Construtor com o mapeamento
        /// </summary>
        public AnexoEmailMap()
        {
            Table("ANEXO_EMAIL");

            Id(x => x.Id, "ANEXO_EMAIL_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ANEXO_EMAIL_ID");

            Map(x => x.TipoAnexoNumerico, "TIPO_ANEXO");
            // The Serializable type stores the property as a serialized binary value, so Arquivo
            // must be serializable.
            Map(x => x.Arquivo, "ARQUIVO").CustomType("Serializable");
            Map(x => x.NomeArquivo, "NOME_ARQUIVO").Length(100);

            // The attachment row holds the ENVIO_EMAIL_ID foreign key.
            References(x => x.Email, "ENVIO_EMAIL_ID").ForeignKey("FK_ANEXO_EMAIL_ENVIO_EMAIL");
        }
    }
}
