/*
 * Maps Transportador as the subclass with discriminator 5, adding no columns of its own.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class TransportadorMap : SubclassMap<Transportador>
    {
        public TransportadorMap()
        {
            DiscriminatorValue(5);
        }
    }
}
