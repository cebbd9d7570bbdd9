/*
 * Provides queries for services (Data.Servico) over the shared Sistema.Sessao. RecuperarTodos and
 * ObterServicosTicketCarTEFDedicado use projections with FullAliasToBeanResultTransformer. Their
 * results are therefore new Data.Servico objects that carry only the projected columns, not loaded
 * entities. RecuperarPorId loads a full entity and passes it through DAO.UnproxyTree.
 */
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business {
	public class Servico {
		#region CRUD
		/// <summary>
		/// Método responsável por RecuperarPorId
		/// </summary>
		public static Data.Servico RecuperarPorId(int id) {
			return DAO.UnproxyTree<Data.Servico>(Sistema.Sessao.CreateCriteria<Data.Servico>().Add(Restrictions.IdEq(id)).UniqueResult<Data.Servico>());
		}

		/// <summary>
		/// Método responsável por RecuperarTodos
		/// </summary>
		public static List<Data.Servico> RecuperarTodos(string campoOrdenacao) {
			// Each result carries only the projected fields, including the Id and Descricao of
			// ServicoNivel1.
			ICriteria criteria = obterCriteriaPesquisa().SetResultTransformer(new FullAliasToBeanResultTransformer(typeof (Data.Servico)));

			criteria.Add(Restrictions.Eq("Ativo", true));

			// campoOrdenacao is a property path sorted in ascending order; a null or blank value
			// skips ordering.
			if (!campoOrdenacao.IsNullOrTrimEmpty()) {
				criteria.AddOrder(new Order(campoOrdenacao, true));
			}

			IList<Data.Servico> listaServicos = criteria.List<Data.Servico>();
			// An empty result returns null rather than an empty list, so callers must check for
			// null.
			if (listaServicos.IsNullOrEmpty()) {
				return null;
			}

			return listaServicos.ToList();
		}

		/// <summary>
		/// Obtém os critérios de pesquisa
		/// </summary>
		private static ICriteria obterCriteriaPesquisa() {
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

			// The left outer join keeps services that have no ServicoNivel1; their ServicoNivel1
			// fields come back null. The projection refers to the alias defined here.
			criteria.CreateAlias("ServicoNivel1", "ServicoNivel1", NHibernate.SqlCommand.JoinType.LeftOuterJoin);

			return criteria;
		}


		/// <summary>
		/// Obtem a lista de serviços que estão disponíveis para vender no caixa via TicketCar do TEFDedicado
		/// </summary>
		public static List<ProdutoTicket> ObterServicosTicketCarTEFDedicado() {
			List<ProdutoTicket> listaRetorno = new List<ProdutoTicket>();
			ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Servico>()
			.SetProjection(
				"this.Id".SetAlias(),
				"this.Descricao".SetAlias(),
				"this.PrecoVendaVista".SetAlias(),
				"this.CodigoTicketTefDedicado".SetAlias(),
				"this.Ativo".SetAlias()
			);

			criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Servico)));
			criteria.Add(Restrictions.Eq("this.Ativo", true));
			// IsNotNull combined with Gt 0 admits only active services with a positive ticket
			// code.
			criteria.Add(Restrictions.IsNotNull("this.CodigoTicketTefDedicado"));
			criteria.Add(Restrictions.Gt("this.CodigoTicketTefDedicado", 0));
			IList<Data.Servico> listaServicos = criteria.List<Data.Servico>();
			if (!listaServicos.IsNullOrEmpty()) {
				foreach (Data.Servico s in listaServicos) {
					// Id is the fiscal item code from Venda.ObterCodigoFiscalItem, not the
					// service's database Id. PrecoVendaVista is converted to double.
					ProdutoTicket produtoTicketAux = new ProdutoTicket {
						Id = Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Servico, s),
						Descricao = s.Descricao,
						CodHost = s.CodigoTicketTefDedicado.GetValueOrDefault(),
						PrecoUnitario = (double)s.PrecoVendaVista
					};
					listaRetorno.Add(produtoTicketAux);
				}
			}


			// Returns an empty list, never null, when nothing matches, which differs from
			// RecuperarTodos.
			return listaRetorno.ToList();
		}


		/// <summary>
		/// Método responsável por RecuperarTodosServicoNivel1
		/// </summary>
		public static List<ServicoNivel1> RecuperarTodosServicoNivel1() {
			// Returns all ServicoNivel1 rows, unfiltered and unordered, as full entities.
			return Sistema.Sessao.CreateCriteria<ServicoNivel1>().List<ServicoNivel1>().ToList();
		}
		#endregion
	}
}
