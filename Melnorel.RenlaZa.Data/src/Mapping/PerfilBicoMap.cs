/*
 * Maps PerfilBico as rows with discriminator value 3 in its base class's table.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PerfilBicoMap : SubclassMap<PerfilBico>
    {
        public PerfilBicoMap()
        {
            DiscriminatorValue(3);

            // The set is not inverse, so NHibernate writes PERFIL_LOGICO_ID on the value rows
            // itself, and Cascade.All saves and deletes them with the profile.
            HasMany(x => x.Valores)
                .KeyColumn("PERFIL_LOGICO_ID")
                .Cascade.All()
                .AsSet();
        }
    }
}
