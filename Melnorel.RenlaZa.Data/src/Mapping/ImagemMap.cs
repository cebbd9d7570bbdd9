/*
 * Maps Imagem to IMAGEM: an assigned Id where 0 means unsaved, a description of up to 50
 * characters, and the Arquivo column.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ImagemMap : ClassMap<Imagem>
    {
        public ImagemMap()
        {
            this.Table("IMAGEM");

            this.Id(x => x.Id, "IMAGEM_ID").UnsavedValue(0).GeneratedBy.Assigned();
            this.Map(x => x.Descricao, "DESCRICAO").Length(50);
            this.Map(x => x.Arquivo, "ARQUIVO");
        }
    }
}
