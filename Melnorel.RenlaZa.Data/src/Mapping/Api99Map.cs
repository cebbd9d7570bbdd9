/*
 * Maps Api99 onto table API_99, with a sequence-generated id, the URL, key and secret columns, and
 * the environment stored as a number.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data.Mapping.Conventions;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class Api99Map : ClassMap<Api99>
    {
        public Api99Map()
        {
            Table("API_99");
            Id(x => x.Id, "API_ID")
               .UnsavedValue(0)
               .GeneratedBy.Sequence("GEN_API_99_ID");
            Map(x => x.URLCriptografado, "URL")
               .Length(Domains.URL);
            Map(x => x.KeyCriptografado, "CHAVE")
               .Length(1024);
            Map(x => x.SecretCriptografado, "SEGREDO")
               .Length(1024);
            // AmbienteNumerico is persisted as its raw number, so stored codes must keep their
            // meaning.
            Map(x => x.AmbienteNumerico, "AMBIENTE");
        }
    }
}
