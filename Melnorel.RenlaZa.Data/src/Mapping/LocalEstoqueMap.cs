/*
 * Maps stock locations to LOCAL_ESTOQUE with caller-assigned ids, a 25-character description and a
 * many-to-one Cobertura read through COBERTURA_ID.
 */
using FluentNHibernate.Mapping;
namespace Melnorel.RenlaZa.Data.Mapping
{
    public class LocalEstoqueMap : ClassMap<LocalEstoque>
    {
        public LocalEstoqueMap()
        {
            Table("LOCAL_ESTOQUE");      
  
            Id (x => x.Id, "LOCAL_ESTOQUE_ID").GeneratedBy.Assigned().UnsavedValue(0);      
       
            Map(x => x.Descricao, "DESCRICAO").Length(25);
         
            References(x => x.Cobertura, "COBERTURA_ID").ForeignKey("FK_LOCAL_ESTOQUE_COB");
         
        }
    }
}
