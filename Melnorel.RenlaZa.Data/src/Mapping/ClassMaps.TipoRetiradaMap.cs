/*
 * Stores TipoRetirada in TIPO_RETIRADA with caller-assigned ids, a required description of up to
 * 15 characters and an abbreviation of up to 5.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class TipoRetiradaMap : ClassMap<TipoRetirada>
    {
        public TipoRetiradaMap()
        {
            Table("TIPO_RETIRADA");

            Id(x => x.Id, "TIPO_RETIRADA_ID").UnsavedValue(0).GeneratedBy.Assigned();

            Map(x => x.Descricao, "DESCRICAO").Length(15).Not.Nullable();

            Map(x => x.DescricaoAbreviada, "DESCRICAO_ABREVIADA").Length(5);
        }
    }
}
