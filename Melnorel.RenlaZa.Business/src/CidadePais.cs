/*
 * Looks up cities and countries through the shared Sistema.Sessao, using NHibernate criteria and
 * DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree, and builds the seven-digit official city code
 * from the state and city codes.
 */
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;

// classe estática de manipulação das cidades e paises  
namespace Melnorel.RenlaZa.Business
{
    public static class CidadePais
    {
        #region métodos da classe

        public static Cidade RecuperarCidadePorId(int id)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Cidade>()
                .Add(Restrictions.IdEq(id));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Cidade>(Sistema.Sessao, criteria, 3);
        }

        public static Pais RecuperarPaisPorId(int id)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Pais>()
                .Add(Restrictions.IdEq(id));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Pais>(Sistema.Sessao, criteria, 1);
        }

        /// <summary>
        /// Both the city's Codigo and its UF must match for a result.
        /// </summary>
        public static Cidade RecuperarCidadePorCodigoIBGE(int codigoIBGE, string siglaUF)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Cidade>()
                 .Add(Restrictions.Eq("Codigo", codigoIBGE))
                 .Add(Restrictions.Eq("UF", siglaUF)); // parâmetro, sigla da UF

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Cidade>(Sistema.Sessao, criteria, 3);
        }

        public static Cidade RecuperarCidadePorUFNome(string siglaUF, string nome)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Cidade>()
                 .Add(Restrictions.Eq("UF", siglaUF))
                 .Add(Restrictions.Eq("Nome", nome)); // parâmetro, Nome

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Cidade>(Sistema.Sessao, criteria, 3);
        }

        /// <summary>
        /// Returns 0 for a null city or an unknown UF. Otherwise the two-digit state code and
        /// five-digit city code are concatenated: state 12 and city 345 give '1200345', which
        /// becomes 1200345.
        /// </summary>
        public static int ObterCodigoCidadeUFIBGE(Cidade cidade)
        {
            if (cidade == null)
                return 0;

            Data.Estado estado = Estado.GetEstadoPorSigla(cidade.UF);
            if (estado == null)
                return 0;

            return Util.ToInt32(string.Format("{0:00}{1:00000}", estado.Codigo, cidade.Codigo));
        }

        /// <summary>
        /// idCidade is first tried as a database id. If no city is found, or its UF differs from
        /// siglaUF (ignoring case and surrounding spaces), the same number is retried as the city's
        /// Codigo within siglaUF; if that also finds nothing, the result is 0.
        /// </summary>
        public static int ObterCodigoCidadeUFIBGE(int idCidade, string siglaUF)
        {
            Cidade cidade = RecuperarCidadePorId(idCidade);

            if (cidade == null || cidade.UF.ToUpper().Trim() != siglaUF.ToUpper().Trim())
                cidade = RecuperarCidadePorCodigoIBGE(idCidade, siglaUF);

            return ObterCodigoCidadeUFIBGE(cidade);
        }

        #endregion
    }
}
