/*
 * Maps OrdemProducao to ORDEM_PRODUCAO, linking each order to one Tarefa through TAREFA_ID and to
 * a set of Itens keyed by ORDEM_PRODUCAO_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class OrdemProducaoMap : ClassMap<OrdemProducao>
    {
        public OrdemProducaoMap()
        {
            Table("ORDEM_PRODUCAO");

            Id(x => x.Id, "ORDEM_PRODUCAO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ORDEM_PRODUCAO_ID");

            Map(x => x.Numero, "NUMERO");
            Map(x => x.SituacaoNumerica, "SITUACAO");

            References(x => x.Tarefa, "TAREFA_ID").ForeignKey("FK_ORDEM_PRODUCAO_TAREFA");
            // The Itens side is inverse and does not cascade, so items are inserted, updated and
            // deleted on their own.
            HasMany(x => x.Itens)
                .KeyColumn("ORDEM_PRODUCAO_ID")
                .Inverse()
                .AsSet()
                .Cascade.None();
        }
    }
}
