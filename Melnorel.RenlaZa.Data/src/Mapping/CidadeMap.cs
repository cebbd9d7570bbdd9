/*
 * Maps cities to CIDADE with a code, a name, a two-letter state and a country, and ids are
 * assigned by the caller.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class CidadeMap : ClassMap<Cidade>
	{
		public CidadeMap()
		{
			this.Table("CIDADE");
			this.Id(x => x.Id, "CIDADE_ID").UnsavedValue(0).GeneratedBy.Assigned();
			this.Map(x => x.Codigo, "COD_CIDADE");
			this.Map(x => x.Nome, "NOME").Length(60);
			this.Map(x => x.UF, "UF").Length(2);
			
			this.References<Pais>(x => x.Pais, "PAIS_ID").ForeignKey("FK_CIDADE_PAIS");
		}
	}
}
