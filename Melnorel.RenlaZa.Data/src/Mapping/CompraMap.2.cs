/*
 * Maps Compra to table COMPRA with an assigned key and a set of Itens keyed by COMPRA_ID.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	#region CompraMap
	public class CompraMap : ClassMap<Compra>
	{
		public CompraMap()
		{
			Table("COMPRA");

			Id(x => x.Id, "COMPRA_ID").UnsavedValue("0").GeneratedBy.Assigned();
			Map(x => x.DataMovimento, "DAT_MOVIMENTO");
			Map(x => x.TurnoMovimento, "TURNO_ID");
			// Cascade.Delete deletes the Itens along with their Compra but never saves them, so
			// new items need their own save.
			HasMany(x => x.Itens).KeyColumn("COMPRA_ID").Inverse().AsSet().Cascade.Delete();
		}
	}
	#endregion CompraMap
}
