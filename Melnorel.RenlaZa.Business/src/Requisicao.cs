/*
 * Lists a customer's open requisitions through the shared Sistema.Sessao instead of a passed-in
 * session, returning them via a DAO helper that unproxies the entity tree.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business
{
    public class Requisicao
    {
        public static List<Data.Requisicao> RecuperarNotasAbertoPorCliente(int idCliente)
        {
            // Order(..., false) sorts descending, so the latest DataMovimento comes first.
            var criteria = Sistema.Sessao.CreateCriteria<Data.Requisicao>()
               .Add(NHibernate.Criterion.Restrictions.Eq("this.Cliente.Id", idCliente))
               .Add(NHibernate.Criterion.Restrictions.Eq("this.SituacaoNumerica", (short)SituacoesRequisicao.Aberto))
               .AddOrder(new NHibernate.Criterion.Order("this.DataMovimento", false));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Requisicao>(Sistema.Sessao, criteria, 1);
        }
    }
}
