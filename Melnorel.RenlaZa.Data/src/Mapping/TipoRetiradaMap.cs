/*
 * Maps TipoRetirada onto TIPO_RETIRADA with a caller-assigned key, a required 15-character
 * description and an optional abbreviation of up to 5 characters, and SangriaMap references it
 * through TIPO_RETIRADA_ID.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class TipoRetiradaMap : FluentNHibernate.Mapping.ClassMap<TipoRetirada>
	{
		public TipoRetiradaMap()
		{
			this.Table("TIPO_RETIRADA");
			this.Id(x => x.Id, "TIPO_RETIRADA_ID").UnsavedValue(0).GeneratedBy.Assigned();
			this.Map(x => x.Descricao, "DESCRICAO").Length(15).Not.Nullable();
			this.Map(x => x.DescricaoAbreviada, "DESCRICAO_ABREVIADA").Length(5);
		}
	}
}
