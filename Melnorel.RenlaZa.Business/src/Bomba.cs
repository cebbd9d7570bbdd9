/*
 * Fetches one pump row by primary key through the shared session, passing the criteria and the
 * value 1 to DAO.
 */
using Melnorel.RenlaZa.Data;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public class Bomba
    {
        public static Data.Bomba RecuperarPorId(int id)
        {
            var criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Bomba))
                .Add(Restrictions.IdEq(id));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Bomba>(Sistema.Sessao, criteria, 1);
        }
    }
}
