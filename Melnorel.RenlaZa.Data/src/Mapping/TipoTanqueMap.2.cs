/*
 * Maps TipoTanque onto TIPO_TANQUE with a caller-assigned key, a required 20-character description
 * and a nullable capacity, and TanqueMap links tanks here through TIPO_TANQUE_ID.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class TipoTanqueMap : FluentNHibernate.Mapping.ClassMap<TipoTanque>
	{
		public TipoTanqueMap()
		{
			this.Table("TIPO_TANQUE");
			this.Id(x => x.Id, "TIPO_TANQUE_ID").UnsavedValue(0).GeneratedBy.Assigned();
			this.Map(x => x.Descricao, "DESCRICAO").Not.Nullable().Length(20);
			this.Map(x => x.Capacidade, "CAPACIDADE");
		}
	}
}
