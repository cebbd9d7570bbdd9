/*
 * Maps MotivoDesoneracaoICMS to MOTIVO_DESONERACAO_ICMS as a lookup with caller-assigned ids and a
 * required description.
 */
using FluentNHibernate.Mapping;
namespace Melnorel.RenlaZa.Data.Mapping
{
    public class MotivoDesoneracaoICMSMap : ClassMap<MotivoDesoneracaoICMS>
    {
        public MotivoDesoneracaoICMSMap()
        {
            Table("MOTIVO_DESONERACAO_ICMS");      
  
            Id (x => x.Id, "MOTIVO_DESONERACAO_ICMS_ID").GeneratedBy.Assigned().UnsavedValue(0);      
       
            // Not.Nullable makes DESCRICAO NOT NULL in generated schema, sized for 100 characters.
            Map(x => x.Descricao, "DESCRICAO").Length(100).Not.Nullable();
         
        }
    }
}
