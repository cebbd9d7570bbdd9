/*
 * Maps PerfilBico as the PerfilLogico subclass for PERFIL_LOGICO rows whose TIPO_PERFIL is 3. Its
 * Valores set is cascaded and linked through PERFIL_LOGICO_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PerfilBicoMap : SubclassMap<PerfilBico>
    {
        public PerfilBicoMap()
        {
            DiscriminatorValue(3);
            HasMany(x => x.Valores).KeyColumn("PERFIL_LOGICO_ID").Cascade.All().AsSet();
        }
    }
}
