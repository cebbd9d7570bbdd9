/*
 * Looks up people by magnetic card number through NHibernate criteria on the card entity joined to
 * its person. RecuperarPessoaPorCartaoMagnetico clears the shared session first and then filters
 * out restricted people, and also conveniados whose conveniador is restricted, returning null for
 * any filtered or unmatched card. obterCriteriaPesquisa builds a projection of the card's Id,
 * number, person and percentage.
 */
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using AMS.Profile;
using System.IO.Ports;
using NHibernate.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public class CartaoMagnetico
    {
        public static Data.Pessoa RecuperarPessoaPorCartaoMagnetico(string cartao)
        {
            // The session is cleared first so the query reads current rows rather than entities
            // already cached in the shared session.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            var criteria = Sistema.Sessao.CreateCriteria<Data.CartaoMagnetico>();
            // The inner join drops cards with no person, and the alias lets the next restriction
            // reach Pessoa.Restricao.
            criteria.CreateAlias("Pessoa", "Pessoa", JoinType.InnerJoin);
            criteria.Add(Restrictions.Eq("NumeroCartao", cartao));
            criteria.Add(Restrictions.Eq("Pessoa.Restricao", false));

            var lista = criteria.List<Data.CartaoMagnetico>();
            if (lista == null || lista.Count == 0 || lista[0].Pessoa == null) return null;
            // Only the first match is used, so if a number appears on several cards the database
            // order decides which person is returned.
            var item = DAO.UnproxyTree<Data.CartaoMagnetico>(lista[0]);

            if (item != null && item.Pessoa is Data.Conveniado && ((Data.Conveniado)item.Pessoa).Conveniador.Restricao)
                return null;

            return item.Pessoa;
        }

        private static ICriteria obterCriteriaPesquisa()
        {
            return Sistema.Sessao.CreateCriteria<Data.CartaoMagnetico>()
                .SetProjection(
                    Projections.Property("Id").SetAlias("this.Id"),
                    Projections.Property("NumeroCartao").SetAlias("this.NumeroCartao"),
                    Projections.Property("Pessoa").SetAlias("this.Pessoa"),
                    Projections.Property("PercentualDescontoAcrescimo").SetAlias("this.PercentualDescontoAcrescimo"));
        }
    }
}
