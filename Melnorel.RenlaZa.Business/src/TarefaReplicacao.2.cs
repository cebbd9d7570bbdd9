/*
 * Reads pending replication tasks through NHibernate criteria and returns them in ascending Id
 * order. Both public queries extend the projected criteria built by obterCriteriaPesquisa, so the
 * results hold only Id, Operacao, Tabela and ChavePrimaria. One query returns every task after the
 * last replicated Id. The other also brings back older tasks that still have unresolved
 * CaixaParaRetaguarda failures, capped at 1000 rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Business
{
    public class TarefaReplicacao
    {
        /// <summary>
        /// Recupera as últimas solicitações de replicação, de acordo com a banch informada.
        /// </summary>
        /// <param name="sessao"></param>
        /// <param name="ultimoIdReplicado"></param>
        /// <returns></returns>
        public static List<Data.TarefaReplicacao> RecuperarReplicacoesPendentes(ISession sessao, int ultimoIdReplicado)
        {
            // The comparison is strictly greater than, so the task equal to ultimoIdReplicado is
            // not returned again; for example, 40 yields 41, 42 and onward, with no row limit.
            return obterCriteriaPesquisa(sessao).Add(Restrictions.Gt("Id", ultimoIdReplicado))
                .AddOrder(new Order("Id", true)).List<Data.TarefaReplicacao>().ToList();
        }

        /// <summary>
        /// Recupera as últimas solicitações de replicação e as que falharam na replicação do caixa para a retaguarda.
        /// </summary>
        /// <param name="sessao"></param>
        /// <param name="ultimoIdReplicado"></param>
        /// <returns></returns>
        public static List<Data.TarefaReplicacao> RecuperarReplicacoesPendentesEComFalha_OrigemCaixa(ISession sessao, int ultimoIdReplicado)
        {
            // Subquery selecting IdTarefaReplicacao from ReplicacaoFalha rows that are unresolved
            // and in the CaixaParaRetaguarda direction.
            DetachedCriteria dc = DetachedCriteria.For<ReplicacaoFalha>();
            dc.SetProjection(Data.Extensions.SetAlias("this.IdTarefaReplicacao"));
            dc.Add(Restrictions.Eq("this.Resolvida", false));
            dc.Add(Restrictions.Eq("this.SentidoReplicacaoNumerico", (short)(Data.Enum.SentidosReplicacao.CaixaParaRetaguarda)));

            // Takes tasks above the last Id, plus tasks at or below it that appear in the failure
            // subquery; for example, last Id 40 with failed task 12 gives 12, 41, 42 and onward,
            // up to 1000 rows.
            return obterCriteriaPesquisa(sessao)
                .Add(Restrictions.Or(Restrictions.Gt(@"this.Id", ultimoIdReplicado), Restrictions.And(Restrictions.Le(@"this.Id", ultimoIdReplicado), Subqueries.PropertyIn(@"this.Id", dc))))
                .AddOrder(new Order(@"this.Id", true))
                .SetMaxResults(1000).List<Data.TarefaReplicacao>().ToList();
        }

        /// <summary>
        /// Shared base criteria that callers extend with restrictions and ordering. The transformer
        /// maps each projected alias onto a new Data.TarefaReplicacao, leaving its other properties
        /// at their defaults.
        /// </summary>
        private static ICriteria obterCriteriaPesquisa(ISession sessao)
        {
            return sessao.CreateCriteria<Data.TarefaReplicacao>()
                .SetProjection(
                    Projections.ProjectionList()
                        .Add(Data.Extensions.SetAlias("this.Id"))
                        .Add(Data.Extensions.SetAlias("this.Operacao"))
                        .Add(Data.Extensions.SetAlias("this.Tabela"))
                        .Add(Data.Extensions.SetAlias("this.ChavePrimaria"))
                )
                .SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(Data.TarefaReplicacao)));
        }
    }
}
