/*
 * Resolves scanned barcodes to the vehicle or person they belong to. Queries join Pessoa and
 * Veiculo with left outer joins, so codes with no person still match. Codes whose person is
 * restricted are excluded, and so are codes of a Conveniado whose Conveniador is restricted. The
 * single lookup returns the owning object itself, while the batch lookup returns the CodigoBarra
 * entries. Each lookup calls LimparSessaoAcessoBancoDados on the shared session before querying.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;
using System.Collections;
using NHibernate.SqlCommand;
using NHibernate.Cfg;

namespace Melnorel.RenlaZa.Business
{
    public class CodigoBarras
    {

        #region Funções e Métodos

        public static object RecuperarObjetoPorCodigoBarras(string codigoBarras)
        {
            Business.DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            var criteria = Sistema.Sessao.CreateCriteria(typeof(Data.CodigoBarra));
            criteria.CreateAlias("Pessoa", "Pessoa", JoinType.LeftOuterJoin);
            criteria.CreateAlias("Veiculo", "Veiculo", JoinType.LeftOuterJoin);
            criteria.Add(Restrictions.Eq("Codigo", codigoBarras));
            // The Or keeps codes that have no person as well as codes whose person is not
            // restricted.
            criteria.Add(Restrictions.Or(Restrictions.IsNull("Pessoa.Id"), Restrictions.Eq("Pessoa.Restricao", false)));


            IList<CodigoBarra> lstCodigoBarra = criteria.List<CodigoBarra>();

            if (lstCodigoBarra == null || lstCodigoBarra.Count == 0)
                return null;

            // When several rows share the code, only the first is used.
            CodigoBarra codigoBarra = DAO.UnproxyTree<CodigoBarra>(lstCodigoBarra[0]);

            if (codigoBarra != null && codigoBarra.Pessoa is Conveniado && ((Conveniado)codigoBarra.Pessoa).Conveniador.Restricao)
                return null;

            // A vehicle takes precedence over a person; the result is null when the code has
            // neither.
            return codigoBarra.Veiculo ?? (object)codigoBarra.Pessoa;
        }

        /// <summary>
        /// Returns null when nothing matches. A match that belongs to a covenant member whose
        /// conveniador is restricted is left out; the other entries are kept.
        /// </summary>
        public static List<CodigoBarra> RecuperarObjetosPorCodigosBarras(List<string> codigosBarras)
        {
            Business.DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            var criteria = Sistema.Sessao.CreateCriteria(typeof(Data.CodigoBarra));
            criteria.CreateAlias("Pessoa", "Pessoa", JoinType.LeftOuterJoin);
            criteria.CreateAlias("Veiculo", "Veiculo", JoinType.LeftOuterJoin);
            criteria.Add(Restrictions.In("Codigo", codigosBarras));
            criteria.Add(Restrictions.Or(Restrictions.IsNull("Pessoa.Id"), Restrictions.Eq("Pessoa.Restricao", false)));

            IList<CodigoBarra> lstCodigosBarras = criteria.List<CodigoBarra>();

            if (lstCodigosBarras == null || lstCodigosBarras.Count == 0)
                return null;

            List<CodigoBarra> lstRetorno = new List<CodigoBarra>();
            // Entries with neither a vehicle nor a person are dropped, so an empty list rather
            // than null can be returned when every match is filtered out.
            foreach (CodigoBarra codigoBarraIndividual in lstCodigosBarras)
            {
                CodigoBarra codigoBarra = DAO.UnproxyTree<CodigoBarra>(codigoBarraIndividual);
                if (codigoBarra != null && codigoBarra.Pessoa is Conveniado && ((Conveniado)codigoBarra.Pessoa).Conveniador.Restricao)
                    continue;

                object objRetorno = codigoBarra.Veiculo ?? (object)codigoBarra.Pessoa;
                if (objRetorno != null)
                    lstRetorno.Add(codigoBarra);
            }

            return lstRetorno;
        }

        /// <summary>
        /// Builds a CodigoBarra criteria projecting id, code, person, the person's Restricao and
        /// vehicle, each through Data.Extensions.SetAlias.
        /// </summary>
        private static ICriteria obterCriteriaPesquisa()
        {
            ICriteria retorno = Sistema.Sessao.CreateCriteria(typeof(Data.CodigoBarra))
                .SetProjection(
                    Data.Extensions.SetAlias("this.Id"),
                    Data.Extensions.SetAlias("this.Codigo"),
                    Data.Extensions.SetAlias("this.Pessoa"),
                    Data.Extensions.SetAlias("this.Pessoa.Restricao"),
                    Data.Extensions.SetAlias("this.Veiculo"));

            return retorno;
        }
        #endregion
    }
}
