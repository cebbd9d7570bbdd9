using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business {
	/// <summary>
	/// Classe de business para entidade Requisicao
	/// </summary>
	public class Requisicao {

        #region -------------> Requisição

        /// <summary>
        /// Recuperar lista de requisições/notas no estado ABERTO de um determinado cliente
        /// </summary>
        /// <param name="idCliente"></param>
        /// <returns></returns>
        public static List<Data.Requisicao> RecuperarNotasAbertoPorCliente(int idCliente) {
            // Open notes of the given client, newest movement date first; uses the
            // application-wide session rather than one passed in.
            ICriteria criteriaNotasCliente = Sistema.Sessao.CreateCriteria<Data.Requisicao>()
                .Add(Restrictions.Eq("this.Cliente.Id", idCliente))
                .Add(Restrictions.Eq("this.SituacaoNumerica", (short)SituacoesRequisicao.Aberto))
                .AddOrder(new Order("this.DataMovimento", false));

            // The last argument is passed as 1 to the unproxy helper; the returned entities are
            // taken from that helper, not from the plain criteria list.
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Requisicao>(Sistema.Sessao, criteriaNotasCliente, 1);
        }

        #endregion
    }
}
