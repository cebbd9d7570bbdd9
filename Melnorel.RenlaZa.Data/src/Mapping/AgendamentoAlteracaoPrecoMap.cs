/*
 * Maps a scheduled price change to AGENDA_ALTERACAO_PRECO: for one product, the movement date and
 * shift plus cash, cost and term prices, keyed by a sequence.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate para a entidade AgendamentoAlteracaoPreco
    /// </summary>
    public class AgendamentoAlteracaoPrecoMap : ClassMap<AgendamentoAlteracaoPreco>
    {
        /// <summary>
        /// Construtor com o mapeamento
        /// </summary>
        public AgendamentoAlteracaoPrecoMap()
        {
            Table("AGENDA_ALTERACAO_PRECO");
            // Id 0 means not yet saved; the key then comes from GEN_AGENDA_ALTERACAO_PRECO_ID.
            Id(x => x.Id, "AGENDA_ALTERACAO_PRECO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_AGENDA_ALTERACAO_PRECO_ID");
            Map(x => x.DataMovimento, "DAT_MOVIMENTO");
            Map(x => x.Turno, "TURNO");
            Map(x => x.PrecoAVista, "PRECO_VISTA");
            Map(x => x.PrecoCusto, "PRECO_CUSTO");
            Map(x => x.PrecoPrazo, "PRECO_PRAZO");
            // Only the PRODUTO_ID foreign key is stored; the product is loaded through it.
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_AGENDA_ALTERACAO_PRECO_PROD");
        }
    }
}
