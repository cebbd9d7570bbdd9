/*
 * Builds NHibernate criteria queries for Data.Banco on the shared Sistema.Sessao and hands them to
 * DAO helpers, fetching either one bank by id or every bank ordered by ascending id.
 */
using System.Collections.Generic;
using System.Web;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;


namespace Melnorel.RenlaZa.Business
{
    public class Banco
    {
        public static Data.Banco RecuperarPorId(int id)
        {
            ICriteria crit = Sistema.Sessao.CreateCriteria<Data.Banco>().Add(Restrictions.IdEq(id));
            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Banco>(Sistema.Sessao, crit, 1);
        }

        public static List<Data.Banco> RecuperarLista(bool apenasBancosValidos)
        {
            ICriteria crit = Sistema.Sessao.CreateCriteria<Data.Banco>().AddOrder(new Order("Id", true));
            if (apenasBancosValidos)
            {
                // When only valid banks are asked for, the rows with ids 0 and 999 are left out;
                // otherwise the list holds every row.
                crit.Add(Restrictions.Not(Restrictions.IdEq(0))).Add(Restrictions.Not(Restrictions.IdEq(999)));
            }
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Banco>(Sistema.Sessao, crit, 1);
        }
    }
}
