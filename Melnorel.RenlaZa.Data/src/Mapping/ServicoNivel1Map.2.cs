/*
 * Maps ServicoNivel1 onto SERVICO_NIVEL1 with a caller-assigned key, a required 20-character
 * description, and a credit-account id kept as a plain value rather than a reference.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class ServicoNivel1Map : FluentNHibernate.Mapping.ClassMap<ServicoNivel1>
	{
		public ServicoNivel1Map()
		{
			this.Table("SERVICO_NIVEL1");
			this.Id(x => x.Id, "SERVICO_NIVEL1_ID").UnsavedValue(0).GeneratedBy.Assigned();
			this.Map(x => x.Descricao, "DESCRICAO").Length(20).Not.Nullable();
			this.Map(x => x.IdContaContabilCredito, "CONTA_ID_CREDITO");
		}
	}
}
