/*
 * Names the foreign key of every joined table after the entity type. For an entity Venda, the key
 * constraint becomes FK_VENDA, whatever table the join targets.
 */
using System;

using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.Instances;

namespace Melnorel.RenlaZa.Data.Mapping.Conventions
{
    /// <summary>
    /// Defini a convenção de nomenclatura para as chaves estrangeiras em Tables Mapeadas por Join
    /// </summary>
    public class Join :  IJoinConvention
    {

        public void Apply(IJoinInstance instance)
        {
            instance.Key.ForeignKey(
                string.Format("FK_{0}", instance.EntityType.Name.ToUpper()));
        }
    }
}
