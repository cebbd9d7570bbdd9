/*
 * Looks up a pump record by primary key through the shared session and returns it through the
 * data-access helper.
 */
namespace Melnorel.RenlaZa.Business
{
	public class Bomba
	{
        public static Data.Bomba RecuperarPorId(int id)
        {
            NHibernate.ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Bomba>()
                .Add(NHibernate.Criterion.Restrictions.IdEq(id));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Bomba>(Sistema.Sessao, criteria, 1);
        }
	}
}
