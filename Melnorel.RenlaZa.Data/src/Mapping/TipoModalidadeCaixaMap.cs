/*
 * Maps TipoModalidadeCaixa onto TIPO_MODALIDADE_CAIXA with a caller-assigned key, a required
 * 20-character description, a numeric CRED_DEB value and a nullable used flag.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class TipoModalidadeCaixaMap : FluentNHibernate.Mapping.ClassMap<TipoModalidadeCaixa>
	{
		public TipoModalidadeCaixaMap()
		{
			this.Table("TIPO_MODALIDADE_CAIXA");
			this.Id(x => x.Id, "TIPO_MODALIDADE_CAIXA_ID").UnsavedValue(0).GeneratedBy.Assigned();
			this.Map(x => x.Descricao, "DESCRICAO").Length(20).Not.Nullable();
            this.Map(x => x.NaturezaFinanceiraNumerica, "CRED_DEB");
			this.Map(x => x.Utilizado, "SN_UTILIZADO");
		}
	}
}
