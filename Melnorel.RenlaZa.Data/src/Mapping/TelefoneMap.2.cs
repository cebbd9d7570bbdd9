/*
 * Maps Telefone onto TELEFONE, each row holding a required type, a number of up to 15 characters,
 * an optional 20-character note and a link to its Pessoa.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class TelefoneMap : FluentNHibernate.Mapping.ClassMap<Telefone>
	{
		public TelefoneMap()
		{
			this.Table("TELEFONE");
			this.Id(x => x.Id, "TELEFONE_ID").UnsavedValue(0).GeneratedBy.Assigned();
			this.Map(x => x.TipoTelefone, "TIPO_TELEFONE").Not.Nullable();
			this.Map(x => x.NumeroTelefone, "NUM_TELEFONE").Not.Nullable().Length(15);
			this.Map(x => x.Observacao, "OBSERVACAO").Length(20);
			// The Pessoa reference is nullable, so this mapping does not make the link mandatory.
			this.References(x => x.Pessoa, "PESSOA_ID").ForeignKey("FK_TELEFONE_PESSOA");
		}
	}
}
