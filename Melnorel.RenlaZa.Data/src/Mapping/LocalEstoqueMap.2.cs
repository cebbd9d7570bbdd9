/*
 * Maps LocalEstoque onto LOCAL_ESTOQUE with a caller-assigned key, a 25-character description and
 * a many-to-one link to Cobertura.
 */
#region using

using FluentNHibernate.Mapping;

#endregion using

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class LocalEstoqueMap : ClassMap<LocalEstoque>
    {
        public LocalEstoqueMap()
        {
            Table("LOCAL_ESTOQUE");

            Id(x => x.Id, "LOCAL_ESTOQUE_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.Descricao, "DESCRICAO").Length(25);

            // COBERTURA_ID holds the key of the referenced Cobertura, and FK_LOCAL_ESTOQUE_COB is
            // the constraint name used when NHibernate exports the schema.
            References(x => x.Cobertura, "COBERTURA_ID").ForeignKey("FK_LOCAL_ESTOQUE_COB");
        }
    }
}
