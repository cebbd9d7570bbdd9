/*
 * Reads payment conditions through the shared NHibernate session: all of them, those of one type,
 * or those of one type whose description starts with given text. The full unfiltered list also
 * fills the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public static class CondicaoPagamento
    {
        public static List<Data.CondicaoPagamento> RecuperarListaCondicoesPagamento()
        {
            return Sistema.Sessao.CreateCriteria(typeof(Data.CondicaoPagamento))
                .List<Data.CondicaoPagamento>().ToList();
        }

        public static List<Data.CondicaoPagamento> RecuperarListaCondicoesPagamento(TiposCondicaoPagamento tipo)
        {
            // The enum is compared through its Int16 value against the mapped numeric property.
            return Sistema.Sessao.CreateCriteria(typeof(Data.CondicaoPagamento))
                            .Add(Restrictions.Eq("TipoCondicaoPagamentoNumerico", (Int16)tipo))
                            .List<Data.CondicaoPagamento>().ToList();
        }

        public static List<Data.CondicaoPagamento> RecuperarListaCondicoesPagamentoPorDescricao(TiposCondicaoPagamento tipo, String descricao)
        {
            var criteria = Sistema.Sessao.CreateCriteria(typeof(Data.CondicaoPagamento))
                                         .Add(Restrictions.Eq("TipoCondicaoPagamentoNumerico", (Int16)tipo));

            // Without a description only the type filter applies. With one, MatchMode.Start turns
            // Like into a prefix match, so "30" finds "30 dias".
            if (!Util.IsNullOrEmpty(descricao))
                criteria.Add(Restrictions.Like("Descricao", descricao, MatchMode.Start));

            return criteria.List<Data.CondicaoPagamento>().ToList();
        }

        internal static void CarregarCondicoesPagamento()
        {
            // Replaces the cached list with every condition, whatever its type.
            CacheDados.CondicoesPagamento = RecuperarListaCondicoesPagamento();
        }
    }
}
