/*
 * Maps coverage entries to COBERTURA, each with a caller-assigned id and a required description of
 * at most ten characters.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class CoberturaMap : ClassMap<Cobertura>
	{
		public CoberturaMap()
		{
			this.Table("COBERTURA");
			this.Id(x => x.Id, "COBERTURA_ID").UnsavedValue(0).GeneratedBy.Assigned();
			this.Map(x => x.Descricao, "DESCRICAO").Length(10).Not.Nullable();
		}
	}
}
