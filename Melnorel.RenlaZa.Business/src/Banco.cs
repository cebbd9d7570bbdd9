/*
 * Reads banks by id or as a list, always through Sistema.Sessao, with results passed through the
 * DAO unproxy helpers.
 */
using Melnorel.RenlaZa.Data;
using NHibernate.Criterion;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business
{
    public class Banco
    {
        public static Data.Banco RecuperarPorId(int id)
        {
            var criteria = Sistema.Sessao.CreateCriteria<Data.Banco>()
                .Add(Restrictions.IdEq(id));

           return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Banco>(Sistema.Sessao, criteria, 1);
        } 

        public static List<Data.Banco> RecuperarLista(bool apenasBancosValidos)
        {
            // Ordered by Id ascending. With apenasBancosValidos, the rows with Id 0 and 999 are
            // left out; otherwise every bank is returned.
            var criteria = Sistema.Sessao.CreateCriteria<Data.Banco>().AddOrder(new Order("Id", true));

            if (apenasBancosValidos)
            {
                criteria.Add(Restrictions.Not(Restrictions.IdEq(0)))   //Nao 'outros'
                                .Add(Restrictions.Not(Restrictions.IdEq(999))); //Nao 'Sem Cadastro'
            }
            
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Banco>(Sistema.Sessao, criteria, 1);
        }
    }
}
