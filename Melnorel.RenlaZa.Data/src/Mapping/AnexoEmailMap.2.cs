/*
 * Maps AnexoEmail to table ANEXO_EMAIL, with each attachment referencing its Email through
 * ENVIO_EMAIL_ID.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	#region AnexoEmailMap
	public class AnexoEmailMap : ClassMap<AnexoEmail>
	{
		public AnexoEmailMap()
		{
			Table("ANEXO_EMAIL");

			Id(x => x.Id, "ANEXO_EMAIL_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_ANEXO_EMAIL_ID");
			Map(x => x.TipoAnexoNumerico, "TIPO_ANEXO");
			// The Serializable custom type stores the Arquivo value as the binary serialization of
			// the object.
			Map(x => x.Arquivo, "ARQUIVO").CustomType("Serializable");
			Map(x => x.NomeArquivo, "NOME_ARQUIVO").Length(100);
			References(x => x.Email, "ENVIO_EMAIL_ID").ForeignKey("FK_ANEXO_EMAIL_ENVIO_EMAIL");
		}
	}
	#endregion AnexoEmailMap
}
