/*
 * Maps PerfilCombustivel as the PerfilLogico subclass for PERFIL_LOGICO rows whose TIPO_PERFIL is
 * 2. Its Valores set is cascaded and linked through PERFIL_LOGICO_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PerfilCombustivelMap : SubclassMap<PerfilCombustivel>
    {
        public PerfilCombustivelMap()
        {
            DiscriminatorValue(2);
            HasMany(x => x.Valores).KeyColumn("PERFIL_LOGICO_ID").Cascade.All().AsSet();
        }
    }
}
