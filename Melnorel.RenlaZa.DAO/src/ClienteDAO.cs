/*
 * Reads active customers in ascending id pages through the current thread's session, so a caller
 * can walk the table in fixed-size batches.
 */
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.DAO
{
    public class ClienteDAO : DAO
    {
        public static List<Cliente> RecuperarClientesAtivos(int menorIDDesejado, int qtdMaxima)
        {
            // The lower bound is inclusive. To read the next page without repeating the last
            // customer, the caller must pass the highest id returned plus one. Inactive customers
            // are skipped, so a page can jump over ids.
            return DBManager.Sessao.QueryOver<Cliente>().Where(x => x.Id >= menorIDDesejado && x.Ativo)
                .OrderBy(x => x.Id).Asc.Take(qtdMaxima).List().ToList();
        }
    }
}
