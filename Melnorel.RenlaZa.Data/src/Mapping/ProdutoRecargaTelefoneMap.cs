/*
 * Maps a phone top-up product to PRODUTO_RECARGA_TEL with a sequence-generated Id and a name of up
 * to 50 characters.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ProdutoRecargaTelefoneMap : ClassMap<ProdutoRecargaTelefone>
    {
        public ProdutoRecargaTelefoneMap()
        {
            Table("PRODUTO_RECARGA_TEL");

            Id(x => x.Id, "PRODUTO_RECARGA_TEL_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PRODUTO_RECARGA_TEL_ID");
            Map(x => x.Nome, "NOME").Length(50);

            // The operator foreign key and the code share the IDX_OPER_CODIGO index name, which
            // gives one composite index over operator and code.
            References(x => x.Operadora, "OPERADORA_TELEFONIA_ID").ForeignKey("FK_PRODUTO_RECARGA_TEL_OPER").Index("IDX_OPER_CODIGO");
            Map(x => x.Codigo, "CODIGO").Length(10).Index("IDX_OPER_CODIGO");
        }
    }
}
