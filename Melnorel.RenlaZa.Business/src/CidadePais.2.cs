/*
 * Looks up cities and countries through criteria queries on the shared session, either by id or,
 * for cities, by code plus state abbreviation, and builds a single number from the state code and
 * the city code. The integer overload of ObterCodigoCidadeUFIBGE first treats its argument as a
 * city id. If that finds nothing, or finds a city in another state, it treats the argument as the
 * city code instead.
 */
using System;
using Melnorel.RenlaZa.Data;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public static class CidadePais
    {
        public static Cidade RecuperarCidadePorId(int id)
        {
            NHibernate.ICriteria crit = Sistema.Sessao.CreateCriteria<Cidade>()
                .Add(NHibernate.Criterion.Restrictions.IdEq(id));

            Cidade ret = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Cidade>(Sistema.Sessao, crit, 3);
            return ret;
        }
        public static Pais RecuperarPaisPorId(int id)
        {
            NHibernate.ICriteria crit = Sistema.Sessao.CreateCriteria<Pais>()
                .Add(NHibernate.Criterion.Restrictions.IdEq(id));

            Pais ret = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Pais>(Sistema.Sessao, crit, 1);
            return ret;
        }

        /// <summary>
        /// Filters on both the city code and the state abbreviation, so the same code under another
        /// state abbreviation is not matched.
        /// </summary>
        public static Cidade RecuperarCidadePorCodigoIBGE(int codigoIBGE, string siglaUF)
        {
            NHibernate.ICriteria crit = Sistema.Sessao.CreateCriteria<Cidade>()
                .Add(NHibernate.Criterion.Restrictions.Eq("Codigo", codigoIBGE))
                .Add(NHibernate.Criterion.Restrictions.Eq("UF", siglaUF));

            Cidade ret = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Cidade>(Sistema.Sessao, crit, 3);
            return ret;
        }

        /// <summary>
        /// Returns 0 when the city is null or its state abbreviation finds no state. Otherwise it
        /// pads the state code to two digits and the city code to five, then concatenates them:
        /// state 31 and city 6200 give "31" + "06200", which is 3106200.
        /// </summary>
        public static int ObterCodigoCidadeUFIBGE(Cidade cidade)
        {
            if (cidade == null)
                return 0;

            Data.Estado estado = Estado.GetEstadoPorSigla(cidade.UF);
            if (estado == null)
                return 0;

            //Obtém o código numérico completo para a cidade, incluindo UF (31=MG, 21=PE, etc)
            int codigoCidadeCompleto = string.Format("{0:00}{1:00000}", estado.Codigo, cidade.Codigo).ToInt32();

            return codigoCidadeCompleto;
        }

        public static int ObterCodigoCidadeUFIBGE(int idCidade, string siglaUF)
        {
            Cidade cidade = CidadePais.RecuperarCidadePorId(idCidade);
            // Case and surrounding spaces are ignored when the states are compared. The fallback
            // lookup can still return null, and the call below then yields 0.
            if (cidade == null || cidade.UF.ToUpper().Trim() != siglaUF.ToUpper().Trim())
            {
                cidade = CidadePais.RecuperarCidadePorCodigoIBGE(idCidade, siglaUF);
            }

            return CidadePais.ObterCodigoCidadeUFIBGE(cidade);
        }
    }
}
