/*
 * Maps UnidadeMedida to UNIDADE_MEDIDA with a description of up to 15 characters and a
 * three-character sigla.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class UnidadeMedidaMap : ClassMap<UnidadeMedida>
    {
        public UnidadeMedidaMap() 
        {
            Table("UNIDADE_MEDIDA");

            // Assigned means the caller sets Id before saving; no sequence is involved.
            Id(x => x.Id, "UNIDADE_MEDIDA_ID")
                .GeneratedBy.Assigned();

            Map(x => x.Descricao, "DESCRICAO")
                .Length(15);

            Map(x => x.Sigla, "SIGLA")
                .Length(3);

        }
    }
}
