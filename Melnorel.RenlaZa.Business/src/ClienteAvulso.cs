/*
 * Loads one walk-in customer by primary key. Cidade is joined through a left outer join, so a
 * customer with no city still loads.
 */
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;

namespace Melnorel.RenlaZa.Business
{
    public class ClienteAvulso
    {
        public static Melnorel.RenlaZa.Data.ClienteAvulso RecuperarPorID(int id)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.ClienteAvulso>()
                .CreateAlias("Cidade", "Cidade", JoinType.LeftOuterJoin);
            criteria.Add(Restrictions.IdEq(id));

            // UniqueResult gives null when no row has this id.
            Melnorel.RenlaZa.Data.ClienteAvulso clienteAvulso = criteria.UniqueResult<Melnorel.RenlaZa.Data.ClienteAvulso>();

            return clienteAvulso;
        }
    }
}
