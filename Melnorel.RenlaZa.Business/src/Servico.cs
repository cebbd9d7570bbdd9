/*
 * Reads services through the shared NHibernate session. The listing queries project only the
 * columns they need and rebuild light Data.Servico objects from the aliased values, while
 * RecuperarPorId loads a full entity and passes it through UnproxyTree.
 * ObterServicosTicketCarTEFDedicado turns active services that have a positive dedicated-TEF
 * ticket code into ProdutoTicket entries, taking each item code from Venda.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public class Servico
    {
        #region "Métodos privados"
        /// <summary>
        /// Builds the projection used by the listings: the projected paths, including the
        /// first-level group's Id and Descricao reached through the join below, are what the
        /// caller's result transformer maps onto Data.Servico.
        /// </summary>
        private static ICriteria obterCriteriaPesquisa()
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Servico>()
                .SetProjection(
                    "this.Id".SetAlias(),
                    "this.Descricao".SetAlias(),
                    "this.PrecoVendaVista".SetAlias(),
                    "this.Ativo".SetAlias(),
                    "this.TipoTributacaoNumerico".SetAlias(),
                    "this.PercentualISSQN".SetAlias(),
                    "ServicoNivel1.Id".SetAlias(),
                    "ServicoNivel1.Descricao".SetAlias()
                    );

            // The left outer join keeps services that have no ServicoNivel1.
            criteria.CreateAlias("ServicoNivel1", "ServicoNivel1", NHibernate.SqlCommand.JoinType.LeftOuterJoin);

            return criteria;
        }
        #endregion

        #region "Métodos públicos"
        public static Data.Servico RecuperarPorId(Int32 id)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Servico>()
                .Add(Restrictions.IdEq(id));
            // The loaded entity goes through UnproxyTree before it is returned.
            return DAO.UnproxyTree<Data.Servico>(criteria.UniqueResult<Data.Servico>());
        }

        public static List<Data.Servico> RecuperarTodos(String campoOrdenacao)
        {
            ICriteria criteria = obterCriteriaPesquisa()
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Servico)));
            // Only active services are listed.
            criteria.Add(Restrictions.Eq("Ativo", true));

            // campoOrdenacao is passed to Order as a property name with ascending order; a blank
            // value means no ordering is added.
            if (!Util.IsNullOrTrimEmpty(campoOrdenacao))
                criteria.AddOrder(new Order(campoOrdenacao, true));

            IList<Data.Servico> listaServicos = criteria.List<Data.Servico>();
            // Returns null rather than an empty list when nothing matches, so callers must check
            // for null.
            if (Util.IsNullOrEmpty(listaServicos))
                return null;

            return listaServicos.ToList();
        }

        public static List<ProdutoTicket> ObterServicosTicketCarTEFDedicado()
        {
            List<ProdutoTicket> l_PrdTickets = new List<ProdutoTicket>();
            ICriteria c = Sistema.Sessao.CreateCriteria<Data.Servico>()
                .SetProjection(
                    "this.Id".SetAlias(),
                    "this.Descricao".SetAlias(),
                    "this.PrecoVendaVista".SetAlias(),
                    "this.CodigoTicketTefDedicado".SetAlias(),
                    "this.Ativo".SetAlias()
                );

            c.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Servico)));
            c.Add(Restrictions.Eq("this.Ativo", true));
            c.Add(Restrictions.IsNotNull("this.CodigoTicketTefDedicado"));
            // Together with IsNotNull, this excludes both missing and zero ticket codes.
            c.Add(Restrictions.Gt("this.CodigoTicketTefDedicado", 0));

            IList<Data.Servico> lst = c.List<Data.Servico>();
            if (!Util.IsNullOrEmpty(lst))
            {
                foreach (Data.Servico s in lst)
                {
                    ProdutoTicket p = new ProdutoTicket();
                    p.Id = Venda.ObterCodigoFiscalItem(Data.Enum.TiposEntidadeItemVenda.Servico, s);
                    p.Descricao = s.Descricao;
                    // The query has already excluded null codes, so the default value is not
                    // reached here.
                    p.CodHost = s.CodigoTicketTefDedicado.GetValueOrDefault();
                    p.PrecoUnitario = (Double)s.PrecoVendaVista;
                    l_PrdTickets.Add(p);
                }
            }
            // Never returns null: the list is empty when no service qualifies.
            return l_PrdTickets.ToList();
        }

        public static List<Data.ServicoNivel1> RecuperarTodosServicoNivel1()
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.ServicoNivel1>();

            return criteria.List<Data.ServicoNivel1>().ToList();
        }
        #endregion
    }
}
