/*
 * Finds the till where replication should resume, given the movement date and shift of the last
 * replicated till. It first looks later in the same day and then falls back to the first shift of
 * the next day that has a till, using the current thread's session from DBManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.DAO
{
    /// <summary>
    /// Inherits the static helpers of DAO, so callers can also save or load through this type.
    /// </summary>
    public class CaixaDAO : DAO
    {
        /// <summary>
        /// Os parâmetros dataMovimento e turno foram obtidos do último caixa da replicação.
        /// Obtém o caixa da mesma data de movimento com turno igual ou posterior ao informado;
        /// caso não exista, obtém o primeiro caixa (menor turno) da próxima data de movimento.
        /// </summary>
        public static Caixa RecuperarCaixaReplicacaoInicial(DateTime dataMovimento, short turno)
        {
            // Example: date D and shift 3, with shifts 2, 4 and 5 on D, gives shift 4. Shift 3
            // itself is included, so the till already replicated comes back when it still exists.
            // All matching rows are loaded and the first is picked in memory.
            Caixa caixa = DBManager.Sessao.QueryOver<Caixa>().Where(c => c.DataMovimento == dataMovimento && c.Turno >= turno)
                .OrderBy(c => c.Turno).Asc.List().FirstOrDefault();

            // se não obteve caixa na mesma data, obter caixa da próxima data
            if (caixa == null)
            {
                // Runs only when day D has no shift at or after the one given. The earliest later
                // date wins and its lowest shift is taken, with Take(1) limiting the database to
                // one row.
                caixa = DBManager.Sessao.QueryOver<Caixa>().Where(c => c.DataMovimento > dataMovimento).OrderBy(c => c.DataMovimento)
                    .Asc.ThenBy(c => c.Turno).Asc.Take(1).SingleOrDefault();
            }

            // Null when no till exists on or after the given date and shift.
            return caixa;
        }
    }
}
