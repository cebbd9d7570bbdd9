using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Funcionalidades relacionadas à ContaCorrente.
    /// </summary>
    public class ContaCorrente
    {
        /// <summary>
        /// Recupera registros de ContaCorrente dado os parametros.
        /// </summary>
        /// <param name="tipos">Tipos de ContaCorrente.</param>
        /// <param name="recuperarInativas">Recuperar Inativos.</param>
        /// <param name="campoOrdenacao">Campo utilizado na ordenação.</param>
        /// <returns>Lista de ContaCorrente selecionados junto a sessão do processo.</returns>
        public static List<Data.ContaCorrente> RecuperarLista(List<int> tipos, bool recuperarInativas, string campoOrdenacao)
        {
            // The projection aliases from obterCriteriaPesquisa must match the property names of
            // Data.ContaCorrente, or FullAliasToBeanResultTransformer cannot fill the objects.
            ICriteria criteria = obterCriteriaPesquisa().SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.ContaCorrente)));

            // A null or empty type list adds no filter, so every type is returned.
            if (!Util.IsNullOrEmpty(tipos))
                criteria.Add(Restrictions.In("Tipo", tipos.ToArray()));

            if (!recuperarInativas)
                criteria.Add(Restrictions.Eq("Ativo", true));

            // The order field is a property name on ContaCorrente; a blank value leaves the order
            // unset.
            if (!Util.IsNullOrTrimEmpty(campoOrdenacao))
                criteria.AddOrder(new Order(campoOrdenacao, true));

            IList<Data.ContaCorrente> registros = criteria.List<Data.ContaCorrente>();

            // An empty result returns null, not an empty list, so callers must check for null.
            if (Util.IsNullOrEmpty(registros))
                return null;

            return registros.ToList();
        }

        /// <summary>
        /// Recupera conta corrente pelo ID.
        /// </summary>
        /// <param name="id">ID ContaCorrente.</param>
        /// <returns>ContaCorrente.</returns>
        public static Data.ContaCorrente RecuperarPorId(int id)
        {
            return DAO.UnproxyTree<Data.ContaCorrente>(
                Sistema.Sessao
                .CreateCriteria<Data.ContaCorrente>()
                .Add(Restrictions.IdEq(id))
                .UniqueResult<Data.ContaCorrente>()
            );
        }

        /// <summary>
        /// Recupera conta corrente pelo banco, pela agencia e pela conta.
        /// </summary>
        /// <param name="bancoId">ID Banco.</param>
        /// <param name="numeroAgencia">Número da Agencia.</param>
        /// <param name="numeroConta">Número da Conta.</param>
        /// <returns>ContaCorrente.</returns>
        public static Data.ContaCorrente RecuperarPorBancoAgenciaConta(int bancoId, int numeroAgencia, int numeroConta)
        {
            // Only the bank is filtered in the database; agency and account are compared in memory
            // after their digits are extracted.
            IList<Data.ContaCorrente> contasCorrente = Sistema.Sessao.CreateCriteria<Data.ContaCorrente>()
                .Add(NHibernate.Criterion.Restrictions.Eq("Banco.Id", bancoId))
                .List<Data.ContaCorrente>();

            if (!Util.IsNullOrEmpty(contasCorrente))
            {
                // Stored numbers may hold punctuation, so only the digits are compared as
                // integers. For example "0123-4" becomes 1234, and a leading zero is lost, so
                // "0012" and "12" match.
                contasCorrente = contasCorrente
                    .Where(c =>
                        !Util.IsNullOrTrimEmpty(c.NumeroContaCorrente) &&
                        Util.ToInt32(Util.ObterApenasNumeros(c.NumeroContaCorrente)) == numeroConta &&
                        !Util.IsNullOrTrimEmpty(c.NumeroAgencia) &&
                        Util.ToInt32(Util.ObterApenasNumeros(c.NumeroAgencia)) == numeroAgencia
                    ).ToList();
            }

            if (Util.IsNullOrEmpty(contasCorrente))
                return null;

            // When several accounts match, the first one the query returns is used; no order is
            // set.
            return contasCorrente.First();
        }

        /// <summary>
        /// Obtêm o criteria pesquisa.
        /// </summary>
        /// <returns>Criteria com as projeções da ContaCorrente e do Banco.</returns>
        private static ICriteria obterCriteriaPesquisa()
        {
            // Only the columns below are projected, so the returned objects carry only these
            // fields and are not session entities.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.ContaCorrente>();

            List<IProjection> projections = new List<IProjection>();
            projections.Add("this.Id".SetAlias());
            projections.Add("this.Descricao".SetAlias());
            projections.Add("this.NumeroAgencia".SetAlias());
            projections.Add("this.NumeroContaCorrente".SetAlias());
            projections.Add("this.Tipo".SetAlias());
            projections.Add("this.Ativo".SetAlias());

            // A left outer join keeps accounts that have no bank; Banco.Id and Banco.NomeBanco are
            // null for them.
            criteria.CreateAlias("this.Banco", "Banco", JoinType.LeftOuterJoin);
            projections.Add("Banco.Id".SetAlias());
            projections.Add("Banco.NomeBanco".SetAlias());

            criteria.SetProjection(projections.ToArray());

            return criteria;
        }
        /// <summary>
        /// Recupera caixa primeira conta tipo caixa.
        /// </summary>
        /// <returns>ContaCorrente.</returns>
        public static Data.ContaCorrente RecuperarPrimeiraContaTipoCaixa()
        {
            // Tipo 3 is the account type this method treats as a cash account. Accounts with no
            // Cobertura, or with the current Sistema.NumeroCobertura, qualify, and the lowest Id
            // wins.
            return obterCriteriaPesquisa()
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.ContaCorrente)))
                .Add(Restrictions.Eq("Tipo", 3))
                .Add(Restrictions.Eq("Ativo", true))
                .Add(Restrictions.Or(
                    Restrictions.IsNull("Cobertura"),
                    Restrictions.Eq("Cobertura.Id", Sistema.NumeroCobertura)))
                .AddOrder(new Order("Id", true))
                .SetMaxResults(1)
                .UniqueResult<Data.ContaCorrente>();
        }

        /// <summary>
        /// Recupera conta corrente configurada para o tipo TROCO.
        /// </summary>
        /// <param name="recuperarSangria">Determina se deve recuperar a conta de troco configurada para sangria ou suprimento.</param>
        /// <returns>ContaCorrente.</returns>
        public static Data.ContaCorrente RecuperarContaConfiguradaTipoTroco(bool recuperarSangria)
        {
            // The account Id is kept in the Valor column of PerfilEmpresa, under profile 138 for
            // withdrawals or profile 139 for top-ups.
            DetachedCriteria criteriaContaCorrente = DetachedCriteria.For<Data.PerfilEmpresa>();
            criteriaContaCorrente.SetProjection("this.Valor".SetAlias());

            if (recuperarSangria)
                criteriaContaCorrente.Add(Restrictions.Eq("PerfilId", 138));
            else
                criteriaContaCorrente.Add(Restrictions.Eq("PerfilId", 139));

            ICriteria c = obterCriteriaPesquisa().SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.ContaCorrente)));

            c.Add(Subqueries.PropertyIn("Id", criteriaContaCorrente));

            // UniqueResult throws if more than one account matches, and returns null if the
            // profile is not set.
            return c.UniqueResult<Data.ContaCorrente>();
        }
    }
}
