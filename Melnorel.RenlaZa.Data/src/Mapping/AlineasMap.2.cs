/*
 * Maps Alineas to table ALINEAS, whose key the application assigns and whose DESCRICAO is required
 * and at most 140 characters.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	#region AlineasMap
	public class AlineasMap : ClassMap<Alineas>
	{
		public AlineasMap()
		{
			Table("ALINEAS");

			Id(x => x.Id, "ALINEAS_ID").UnsavedValue("0").GeneratedBy.Assigned();
			Map(x => x.Descricao, "DESCRICAO").Length(140).Not.Nullable();
		}
	}
	#endregion AlineasMap
}
