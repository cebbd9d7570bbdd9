/*
 * Loads the shift meter readings that belong to one till, through the current thread's session.
 */
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.DAO
{
    public class EncerranteTurnoDAO : DAO
    {
        public static IList<EncerranteTurno> ObterEncerranteTurnoPorCaixa(int caixaId)
        {
            // Filters on the till's id. Returns an empty list, not null, when the till has no
            // readings.
            IList<EncerranteTurno> encTurno = DBManager.Sessao.QueryOver<EncerranteTurno>()
                .Where(x => x.Caixa.Id == caixaId)
                .List().ToList();

            return encTurno;
        }


    }

}
