/*
 * Stores TipoModalidadeCaixa in TIPO_MODALIDADE_CAIXA with caller-assigned ids, a required
 * description of up to 20 characters, a numeric financial nature in CRED_DEB and a usage column.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class TipoModalidadeCaixaMap : ClassMap<TipoModalidadeCaixa>
    {
        public TipoModalidadeCaixaMap()
        {
            Table("TIPO_MODALIDADE_CAIXA");

            Id(x => x.Id, "TIPO_MODALIDADE_CAIXA_ID").UnsavedValue(0).GeneratedBy.Assigned();

            Map(x => x.Descricao, "DESCRICAO").Length(20).Not.Nullable();
            
            Map(x => x.NaturezaFinanceiraNumerica, "CRED_DEB");

            Map(x => x.Utilizado, "SN_UTILIZADO");
        }
    }
}
