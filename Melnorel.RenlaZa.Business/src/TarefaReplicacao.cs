/*
 * Reads replication tasks as light objects that carry only Id, Operacao, Tabela and ChavePrimaria.
 * Both public queries start from the criteria that obterCriteriaPesquisa builds, add their own
 * filter and ordering, and return a List.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public class TarefaReplicacao
    {
        #region Métodos

        /// <summary>
        /// Returns every task whose Id is above ultimoIdReplicado, in ascending Id order and with
        /// no row limit. With ultimoIdReplicado 500, tasks 501, 502 and so on come back.
        /// </summary>
        public static List<Data.TarefaReplicacao> RecuperarReplicacoesPendentes(ISession sessao, Int32 ultimoIdReplicado)
        {
            ICriteria resultado = obterCriteriaPesquisa(sessao)
                .Add(Restrictions.Gt("Id", ultimoIdReplicado))
                .AddOrder(Order.Asc("Id"));

            var tarefasBloco = resultado.List<Data.TarefaReplicacao>();

            return tarefasBloco.ToList();
        }

        /// <summary>
        /// Adds retries to the new tasks. With ultimoIdReplicado 500 and an unresolved failure for
        /// task 320, the result is 320, then 501 onward, all in ascending order.
        /// </summary>
        public static List<Data.TarefaReplicacao> RecuperarReplicacoesPendentesEComFalha_OrigemCaixa(ISession sessao, Int32 ultimoIdReplicado)
        {
            var subfalha = DetachedCriteria.For<Data.ReplicacaoFalha>();
            subfalha.SetProjection(Extensions.SetAlias("this.IdTarefaReplicacao"));
            subfalha.Add(Restrictions.Eq("this.Resolvida", false));
            //Apenas de origem do caixa
            subfalha.Add(Restrictions.Eq("this.SentidoReplicacaoNumerico", (Int16)SentidosReplicacao.CaixaParaRetaguarda));

            // Because of the ascending order and the row cap, older failed tasks take places in
            // each block before the new ones.
            ICriteria resultado = obterCriteriaPesquisa(sessao)
                .Add(Restrictions.Or(
                                Restrictions.Gt("this.Id", ultimoIdReplicado),
                                Restrictions.And(
                                                Restrictions.Le("this.Id", ultimoIdReplicado),
                                                Subqueries.PropertyIn("this.Id", subfalha)
                                                )
                                    ))
                .AddOrder(Order.Asc("this.Id"))
                //IMPORTANTE: allow 1000 limit to prevent memory saturation
                .SetMaxResults(1000);

            var tarefasBloco = resultado.List<Data.TarefaReplicacao>();

            return tarefasBloco.ToList();
        }

        private static ICriteria obterCriteriaPesquisa(ISession sessao)
        {
            // Each projection alias must match a Data.TarefaReplicacao property for
            // AliasToBeanResultTransformer to set it. Properties that are not projected stay at
            // their defaults.
            ICriteria resultado = sessao.CreateCriteria<Data.TarefaReplicacao>()
                .SetProjection(
                    Extensions.SetAlias("this.Id"),
                    Extensions.SetAlias("this.Operacao"),
                    Extensions.SetAlias("this.Tabela"),
                    Extensions.SetAlias("this.ChavePrimaria")
                )
                .SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.TarefaReplicacao)));

            return resultado;
        }

        #endregion
    }
}
