/*
 * Finds the fuel price in force at a given movement date and shift, taking the latest price
 * recorded at or before that point for one fuel.
 */
using System;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.DAO
{
    public class CombustivelDAO : DAO
    {
        /// <summary>
        /// Example with turno 2 on day D and prices at (D,1), (D,3) and (D-1,4): (D,3) is excluded
        /// and (D,1) is returned. With turno 0 the whole of day D counts, and (D,3) is returned.
        /// </summary>
        public static PrecoCombustivel RecuperarPrecoCombustivelPorDataTurnoIgualOuAnterior(Combustivel combustivel, DateTime dataMovimento, int turno)
        {
            ICriteria criteria = DBManager.Sessao.CreateCriteria<PrecoCombustivel>().Add(Restrictions.Eq("Combustivel", combustivel));

            // Se foi informado o turno, recuperar o preço de combustível com base na data do movimento e no turno.
            if (turno > 0)
            {
                // On the same day only shifts up to the given one count, while any earlier day
                // counts in full.
                criteria.Add(Restrictions.Or(Restrictions.And(Restrictions.Eq("DataMovimento", dataMovimento), Restrictions.Le("Turno", (short)turno)),
                                             Restrictions.Lt("DataMovimento", dataMovimento)));
            }
            else
            {
                // Zero or a negative shift means the whole day, up to its last shift.
                criteria.Add(Restrictions.Le("DataMovimento", dataMovimento));
            }

            // The newest date and then the highest shift come first. Limiting to one row keeps
            // UniqueResult from failing on several matches, and it returns null when none exists.
            criteria.AddOrder(Order.Desc("DataMovimento")).AddOrder(Order.Desc("Turno")).SetMaxResults(1);
            return criteria.UniqueResult<PrecoCombustivel>();
        }
    }
}
