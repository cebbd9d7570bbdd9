/*
 * Maps Imagem to table IMAGEM with a caller-assigned key, a 50-character description, and ARQUIVO,
 * for which no length is set.
 */
using FluentNHibernate.Mapping;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ImagemMap : ClassMap<Imagem>
    {
        public ImagemMap()
        {
            Table("IMAGEM");
            Id(x => x.Id, "IMAGEM_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.Descricao, "DESCRICAO").Length(50);
            Map(x => x.Arquivo, "ARQUIVO");
        }
    }
}
