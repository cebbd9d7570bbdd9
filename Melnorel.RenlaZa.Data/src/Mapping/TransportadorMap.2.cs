/*
 * Maps Transportador as the subclass for discriminator 5, adding no columns or joined table of its
 * own.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class TransportadorMap : FluentNHibernate.Mapping.SubclassMap<Transportador>
	{
		public TransportadorMap()
		{
			DiscriminatorValue(5);
		}
	}
}
