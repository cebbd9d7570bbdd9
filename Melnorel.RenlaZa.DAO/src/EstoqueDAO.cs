/*
 * Returns stock-record ids in fixed-size batches for callers that walk the daily opening stock in
 * pages.
 */
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.DAO
{
    public class EstoqueDAO : DAO
    {
        public static List<int> RecuperarIDsEstoquesIniciaisDiarios(int menorIDDesejado, int maiorIDDesejado, int qtdMaximaIDs)
        {
            // Both bounds are inclusive, and the result is in ascending order. Only ids are
            // selected, so no entities are loaded into the session. Example: bounds 10 to 50 with
            // a maximum of 3 over ids 12, 20, 31 and 45 gives 12, 20 and 31.
            return DBManager.Sessao.QueryOver<EstoqueInicialDiario>().Where(e => e.Id >= menorIDDesejado && e.Id <= maiorIDDesejado)
                .Select(v => v.Id).OrderBy(v => v.Id).Asc.Take(qtdMaximaIDs).List<int>().ToList();
        }
    }
}
