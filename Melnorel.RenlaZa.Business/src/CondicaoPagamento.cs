/*
 * Reads payment conditions through NHibernate criteria on the shared Sistema.Sessao: every
 * Data.CondicaoPagamento, those of one type, or those of one type whose description starts with
 * given text. Each query runs at once and returns a new List. Reloading the cache stores the
 * unfiltered list in CacheDados.CondicoesPagamento, replacing whatever list was there.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe de negócio de Condições de Pagamento.
    /// </summary>
    public static class CondicaoPagamento
    {
        /// <summary>
        ///  Recuperar Lista de condições de pagamento.
        /// </summary>
        public static List<Data.CondicaoPagamento> RecuperarListaCondicoesPagamento()
        {
            var criteria = Sistema.Sessao.CreateCriteria<Data.CondicaoPagamento>();

            // ToList copies the IList that NHibernate returns into the List type the signature
            // promises.
            return criteria.List<Data.CondicaoPagamento>().ToList();
        }
        /// <summary>
        /// Recuperar a lista de condições de pagamento a partir do tipo.
        /// </summary>
        public static List<Data.CondicaoPagamento> RecuperarListaCondicoesPagamento(TiposCondicaoPagamento tipo)
        {
            // The enum is cast to short because the filter compares against the numeric property
            // TipoCondicaoPagamentoNumerico, not against the enum itself.
            var criteria = Sistema.Sessao.CreateCriteria<Data.CondicaoPagamento>().
                Add(Restrictions.Eq("TipoCondicaoPagamentoNumerico", (short)tipo));

            return criteria.List<Data.CondicaoPagamento>().ToList();
        }

        /// <summary>
        /// Recuperar a lista de condições de pagamento por tipo e descrição.
        /// </summary>
        public static List<Data.CondicaoPagamento> RecuperarListaCondicoesPagamentoPorDescricao(TiposCondicaoPagamento tipo,
                                                                                                      string descricao)
        {
            var criteria = Sistema.Sessao.CreateCriteria<Data.CondicaoPagamento>().
                Add(Restrictions.Eq("TipoCondicaoPagamentoNumerico", (short)tipo));

            // MatchMode.Start turns the text into a prefix pattern, so "Cart" matches "Cartão" but
            // not "Vale Cartão"; with null or empty text the filter is skipped and every condition
            // of the type is returned.
            if (!descricao.IsNullOrEmpty()) criteria.Add(Restrictions.Like("Descricao", descricao, MatchMode.Start));

            return criteria.List<Data.CondicaoPagamento>().ToList();
        }
        /// <summary>
        /// Recarregar cache das condições de pagamento.
        /// </summary>
        internal static void CarregarCondicoesPagamento()
        {
            CacheDados.CondicoesPagamento = RecuperarListaCondicoesPagamento();
        }
    }
}
