/*
 * Looks up bank and cash accounts through NHibernate criteria on Sistema.Sessao. Most searches
 * share obterCriteriaPesquisa, which projects a fixed set of account columns plus the left-joined
 * bank's id and name, and use FullAliasToBeanResultTransformer to rebuild flat Data.ContaCorrente
 * objects from those aliases. Callers then narrow the query by type, active flag, coverage, or the
 * account id stored in a company profile parameter. RecuperarPorId and
 * RecuperarPorBancoAgenciaConta load full entities instead.
 */
#region Uses

using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data.Enum;

#endregion

namespace Melnorel.RenlaZa.Business
{
    public class ContaCorrente
    {
        /// <summary>
        /// A null or empty tipos means no type filter. When campoOrdenacao is given, results are
        /// ordered ascending by that property. An empty result is returned as null, not as an empty
        /// list.
        /// </summary>
        public static List<Data.ContaCorrente> RecuperarLista(List<int> tipos,
                                                               bool recuperarInativas, string campoOrdenacao)
        {
            ICriteria criteria = obterCriteriaPesquisa();

            // The projection yields raw rows; the transformer maps each alias back onto the
            // matching property, including the nested Banco.
            criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.ContaCorrente)));

            if (!Util.IsNullOrEmpty(tipos))
                criteria.Add(Restrictions.In("Tipo", tipos.ToArray()));

            if (!recuperarInativas)
                criteria.Add(Restrictions.Eq("Ativo", true));

            if(!Util.IsNullOrTrimEmpty(campoOrdenacao))
                criteria.AddOrder(new Order(campoOrdenacao, true));

            IList<Data.ContaCorrente> retorno = criteria.List<Data.ContaCorrente>();

            if(Util.IsNullOrEmpty(retorno))
                return null;

            return new List<Data.ContaCorrente>(retorno);
        }

        public static Data.ContaCorrente RecuperarPorId(int id)
        {
            var crit = Sistema.Sessao.CreateCriteria<Data.ContaCorrente>().
                Add(Restrictions.IdEq(id));

            // Loads the full mapped entity, not the projection, and passes it through
            // DAO.UnproxyTree before returning it.
            return DAO.UnproxyTree<Data.ContaCorrente>(crit.UniqueResult<Data.ContaCorrente>());
        }

        public static Data.ContaCorrente RecuperarPorBancoAgenciaConta(int bancoId, int numeroAgencia, int numeroConta)
        {
            // Only the bank is filtered in SQL. Agency and account are compared in memory after
            // their stored text goes through Util.ObterApenasNumeros and Util.ToInt32, and
            // accounts with a blank agency or account number never match.
            var crit = Sistema.Sessao.CreateCriteria<Data.ContaCorrente>().Add(Restrictions.Eq("Banco.Id", bancoId));

            IList<Data.ContaCorrente> lista = crit.List<Data.ContaCorrente>();
            if (!Util.IsNullOrEmpty(lista))
            {
                lista = new List<Data.ContaCorrente>(
                    lista.Where(c =>
                        (!Util.IsNullOrTrimEmpty(c.NumeroContaCorrente)
                        && (Util.ToInt32(Util.ObterApenasNumeros(c.NumeroContaCorrente)) == numeroConta))
                        && (!Util.IsNullOrTrimEmpty(c.NumeroAgencia)
                        && (Util.ToInt32(Util.ObterApenasNumeros(c.NumeroAgencia)) == numeroAgencia)))
                    );
            }

            if (Util.IsNullOrEmpty(lista))
                return null;

            // Returns the first match in list order; no ordering is applied.
            return lista[0];
        }

        private static ICriteria obterCriteriaPesquisa()
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.ContaCorrente>();

            List<IProjection> propriedades = new List<IProjection>();
            propriedades.Add("this.Id".SetAlias());
            propriedades.Add("this.Descricao".SetAlias());
            propriedades.Add("this.NumeroAgencia".SetAlias());
            propriedades.Add("this.NumeroContaCorrente".SetAlias());
            propriedades.Add("this.Tipo".SetAlias());
            propriedades.Add("this.Ativo".SetAlias());

            // A left join keeps accounts that have no bank, which come back with empty Banco
            // fields.
            criteria.CreateAlias("this.Banco", "Banco", NHibernate.SqlCommand.JoinType.LeftOuterJoin);
            propriedades.Add("Banco.Id".SetAlias());
            propriedades.Add("Banco.NomeBanco".SetAlias());

            // Only the projected properties are filled on the resulting objects; every other
            // property keeps its default.
            criteria.SetProjection(propriedades.ToArray());

            return criteria;
        }

        public static Data.ContaCorrente RecuperarPrimeiraContaTipoCaixa()
        {
            // Active physical-cash accounts whose coverage is unset or equals
            // Sistema.NumeroCobertura, lowest Id first. SetMaxResults(1) keeps UniqueResult from
            // failing when several accounts qualify.
            ICriteria criteria = obterCriteriaPesquisa().
                SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.ContaCorrente))).
                Add(Restrictions.Eq("Tipo", (int)TiposContaCorrente.CaixaFisico)).
                Add(Restrictions.Eq("Ativo", true)).
                Add(Restrictions.Or(Restrictions.IsNull("Cobertura"),
                                    Restrictions.Eq("Cobertura.Id", Sistema.NumeroCobertura))).
                AddOrder(new Order("Id", true)).
                SetMaxResults(1);

            return criteria.UniqueResult<Data.ContaCorrente>();
        }

        public static Data.ContaCorrente RecuperarContaConfiguradaTipoTroco(bool recuperarSangria)
        {
            // The subquery reads the Valor of the profile parameter for either sangria or
            // suprimento, and the account whose Id is in those values is returned, or null when
            // none matches.
            DetachedCriteria subQuery = DetachedCriteria.For<Data.PerfilEmpresa>();
            subQuery.SetProjection("this.Valor".SetAlias());

            if (recuperarSangria)
                subQuery.Add(Restrictions.Eq("PerfilId", (int)Entidades.ParametrosOperacaoSistema.ContaTipoTrocoSangria));
            else
                subQuery.Add(Restrictions.Eq("PerfilId", (int)Entidades.ParametrosOperacaoSistema.ContaTipoTrocoSuprimento));

            ICriteria criteria = obterCriteriaPesquisa().SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.ContaCorrente)));
            criteria.Add(Subqueries.PropertyIn("Id", subQuery));

            return criteria.UniqueResult<Data.ContaCorrente>();
        }
    }
}
