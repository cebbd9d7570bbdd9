/*
 * Maps PerfilGenerico as the PerfilLogico subclass for PERFIL_LOGICO rows whose TIPO_PERFIL is 1.
 * Its Valores set is cascaded and linked through PERFIL_LOGICO_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PerfilGenericoMap : SubclassMap<PerfilGenerico>
    {
        public PerfilGenericoMap()
        {
            DiscriminatorValue(1);
            HasMany(x => x.Valores).KeyColumn("PERFIL_LOGICO_ID").Cascade.All().AsSet();
        }
    }
}
