/*
 * Maps ListaServicos to LISTA_SERVICOS with caller-assigned ids, a code of up to 10 characters and
 * a description of up to 600.
 */
using FluentNHibernate.Mapping;
namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ListaServicosMap : ClassMap<ListaServicos>
    {
        public ListaServicosMap()
        {
            Table("LISTA_SERVICOS");      
  
            Id (x => x.Id, "LISTA_SERVICOS_ID").GeneratedBy.Assigned().UnsavedValue(0);      
       
            Map(x => x.Codigo, "CODIGO").Length(10);
            
            Map(x => x.Descricao, "DESCRICAO").Length(600);
         
        }
    }
}
