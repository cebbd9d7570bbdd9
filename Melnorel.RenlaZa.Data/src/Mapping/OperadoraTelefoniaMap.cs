/*
 * Maps OperadoraTelefonia to OPERADORA_TELEFONIA with a sequence key and two length-limited string
 * columns.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class OperadoraTelefoniaMap : ClassMap<OperadoraTelefonia>
    {
        public OperadoraTelefoniaMap()
        {
            Table("OPERADORA_TELEFONIA");

            Id(x => x.Id, "OPERADORA_TELEFONIA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_OPERADORA_TELEFONIA_ID");

            // The 10-character length sizes the column in schema export, which also builds index
            // IDX_CODIGO over it.
            Map(x => x.Codigo, "CODIGO").Length(10).Index("IDX_CODIGO");
            Map(x => x.Nome, "NOME").Length(50);
        }
    }
}
