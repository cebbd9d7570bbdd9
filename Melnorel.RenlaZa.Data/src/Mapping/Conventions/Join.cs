/*
 * Names the key constraint of every join mapping FK_ plus the entity's uppercased name, so the
 * entity Venda gets FK_VENDA.
 */
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.Instances;

namespace Melnorel.RenlaZa.Data.Mapping.Conventions
{
    public class Join : IJoinConvention
    {
        public void Apply(IJoinInstance instance)
        {
            instance.Key.ForeignKey(string.Format("FK_{0}", instance.EntityType.Name.ToUpper()));
        }
    }
}
