/*
 * Maps phone top-up products to PRODUTO_RECARGA_TEL, with sequence keys and names of up to 50
 * characters.
 */
using System;
using System.Linq;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ProdutoRecargaTelefoneMap : ClassMap<ProdutoRecargaTelefone>
    {
        public ProdutoRecargaTelefoneMap()
            : base()
        {
            Table("PRODUTO_RECARGA_TEL");

            Id(x => x.Id, "PRODUTO_RECARGA_TEL_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PRODUTO_RECARGA_TEL_ID");
            Map(x => x.Nome, "NOME").Length(50);

            // The operator reference and CODIGO both name IDX_OPER_CODIGO, so schema generation
            // builds one composite index for finding a product by operator and code.
            References(x => x.Operadora, "OPERADORA_TELEFONIA_ID")
                .ForeignKey("FK_PRODUTO_RECARGA_TEL_OPER")
                .Index("IDX_OPER_CODIGO");

            Map(x => x.Codigo, "CODIGO").Length(10).Index("IDX_OPER_CODIGO");
        }
    }
}
