/*
 * Finds the person who owns a magnetic card number. It returns null when no card matches, when the
 * person is restricted, or when the person is a Conveniado whose Conveniador is restricted. The
 * person check runs inside the query, while the Conveniador check runs after loading.
 */
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using System.Collections.Generic;
using DAO = Melnorel.RenlaZa.Data.DAO;

namespace Melnorel.RenlaZa.Business
{
    public class CartaoMagnetico
    {
        public static Pessoa RecuperarPessoaPorCartaoMagnetico(string cartao)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.CartaoMagnetico>();
            // The inner join drops cards that have no linked person.
            criteria.CreateAlias("Pessoa", "Pessoa", JoinType.InnerJoin);
            criteria.Add(Restrictions.Eq("NumeroCartao", cartao));
            criteria.Add(Restrictions.Eq("Pessoa.Restricao", false));
            IList<Melnorel.RenlaZa.Data.CartaoMagnetico> lista = criteria.List<Melnorel.RenlaZa.Data.CartaoMagnetico>();
            // If several cards share the number, only the first row is used.
            if (lista != null && lista.Count > 0 && lista[0].Pessoa != null)
            {
                var cartaoMagnetico = DAO.UnproxyTree<Melnorel.RenlaZa.Data.CartaoMagnetico>(lista[0]);
                if (cartaoMagnetico != null && (cartaoMagnetico.Pessoa as Conveniado) != null)
                {
                    Conveniado conveniado = (cartaoMagnetico.Pessoa as Conveniado);
                    // Any person type other than Conveniado is returned without a further check.
                    if (conveniado.Conveniador.Restricao) return null;
                }
                return cartaoMagnetico.Pessoa;
            }
            return null;
        }
    }
}
