/*
 * Deletes pending fuelings in one transaction, lists pending fuelings open for sale at this
 * checkout, picks out old ones, and rebuilds manual sale items linked to automated fuelings. The
 * chain of RecuperarListaAbastecimentosPendentes overloads fills in defaults until the last one
 * builds an NHibernate criteria. That criteria filters by status, nozzle, pump area, id bound and
 * age, then keeps only the newest rows up to a cap. The old-fuelings search reuses that list and
 * filters it in memory, while the manual-item search queries by the date range of the given
 * fuelings and matches results back by id.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Reports;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security;
using Melnorel.RenlaZa.UI;

namespace Melnorel.RenlaZa.Business
{
    public partial class Abastecimento
    {
        private static System.Data.DataSet datasetXML;
        private static System.Collections.Generic.List<RetornoAlteracaoPrecoBico> resultadoAlteracaoPrecosAutomacao;

        /// <summary>
        /// Exclui da base de dados a lista de abastecimentos pendentes informada.
        /// </summary>
        /// <param name="abastecimentosPendentes">Lista de abastecimentos pendentes a serem excluídos.</param>
		public static void ExcluirListaAbastecimentosPendentes(System.Collections.Generic.List<Melnorel.RenlaZa.Data.AbastecimentoPendente> abastecimentosPendentes)
		{
			// Every deletion is collected here first so that all of them run in a single
			// transactional call at the end; an empty input list yields an empty command list.
			System.Collections.Generic.List<Melnorel.RenlaZa.Data.ComandoBD> listaExclusao = new System.Collections.Generic.List<Melnorel.RenlaZa.Data.ComandoBD>();
			
			foreach (Melnorel.RenlaZa.Data.AbastecimentoPendente abastecimentoPendente in abastecimentosPendentes)
			{
				// Any linked employee, client or automated fueling whose Id is zero or negative is
				// replaced by null, so the delete command only carries references with positive
				// ids.
				if (abastecimentoPendente.Funcionario != null && !(abastecimentoPendente.Funcionario.Id > 0))
					abastecimentoPendente.Funcionario = null;
                if (abastecimentoPendente.ClienteConveniado != null && !(abastecimentoPendente.ClienteConveniado.Id > 0))
					abastecimentoPendente.ClienteConveniado = null;
				if (abastecimentoPendente.AbastecimentoAutomacao != null && !(abastecimentoPendente.AbastecimentoAutomacao.Id > 0))
					abastecimentoPendente.AbastecimentoAutomacao = null; 

				// Runs after the references are cleared, so it sees the pending fueling in its
				// cleaned form.
				PrepararAbastecimentoPendenteParaBaixa(abastecimentoPendente);

				listaExclusao.Add(new Melnorel.RenlaZa.Data.ComandoBD()
				{
					Objeto = abastecimentoPendente,
					TipoComando = Melnorel.RenlaZa.Data.TipoComandoBD.Excluir
				});
			}
 
			// All deletes go to the DAO together as one transaction.
			DAO.ExecutarComandosTransacionados(listaExclusao);
		}
        
        /// <summary>
        /// Pesquisa abastecimentos que podem ser utilizados na tela de venda, de acordo com o nº da cobertura do PDV e os bicos disponíveis para venda neste PDV.
        /// </summary>
        /// <param name="apenasBicosDisponiveisParaVendaNestePDV">Recupera apenas os abastecimentos relativos aos bicos ligados na cobertura do PDV.</param>
        /// <returns>Uma lista de abastecimentos pendentes, na cobertura do PDV, ordenada pela data e hora.</returns>
        public static System.Collections.Generic.List<Melnorel.RenlaZa.Data.AbastecimentoPendente> RecuperarListaAbastecimentosPendentes(bool apenasBicosDisponiveisParaVendaNestePDV)
        {
			// Defaults to leaving out fuelings reserved for sale.
			return RecuperarListaAbastecimentosPendentes(apenasBicosDisponiveisParaVendaNestePDV, false);
		}
		
		/// <summary>
        /// Pesquisa abastecimentos que podem ser utilizados na tela de venda, de acordo com o nº da cobertura do PDV e os bicos disponíveis para venda neste PDV.
        /// </summary>
        /// <param name="apenasBicosDisponiveisParaVendaNestePDV">Recupera apenas os abastecimentos relativos aos bicos ligados na cobertura do PDV.</param>
        /// <param name="recuperarAbastecimentosReservadosParaVenda">Recupera, também, os abastecimentos que estão na situação 'Reservado para venda'.</param>
        /// <returns>Uma lista de abastecimentos pendentes, na cobertura do PDV, ordenada pela data e hora.</returns>
        public static System.Collections.Generic.List<Melnorel.RenlaZa.Data.AbastecimentoPendente> RecuperarListaAbastecimentosPendentes(bool apenasBicosDisponiveisParaVendaNestePDV, bool recuperarAbastecimentosReservadosParaVenda)
        {
			// Zero nozzle and zero cap mean no nozzle filter and the configured cap, and all
			// fields are loaded rather than only the main ones.
			return RecuperarListaAbastecimentosPendentes(apenasBicosDisponiveisParaVendaNestePDV, 0, 0, false, recuperarAbastecimentosReservadosParaVenda);
		}

		/// <summary>
        /// Pesquisa abastecimentos que podem ser utilizados na tela de venda, de acordo com o nº da cobertura do PDV e os bicos disponíveis para venda neste PDV.
        /// </summary>
        /// <param name="apenasBicosDisponiveisParaVendaNestePDV">Recupera apenas os abastecimentos relativos aos bicos ligados na cobertura do PDV.</param>
        /// <param name="recuperarAbastecimentosReservadosParaVenda">Recupera, também, os abastecimentos que estão na situação 'Reservado para venda'.</param>
        /// <returns>Uma lista de abastecimentos pendentes, na cobertura do PDV, ordenada pela data e hora.</returns>
		public static System.Collections.Generic.List<Melnorel.RenlaZa.Data.AbastecimentoPendente> RecuperarListaAbastecimentosPendentes(bool apenasBicosDisponiveisParaVendaNestePDV, int numeroBico, int qtdMaximaAbastecimentos, bool apenasCamposPrincipais, bool recuperarAbastecimentosReservadosParaVenda)
		{
			// Clears the session by default.
			return RecuperarListaAbastecimentosPendentes(apenasBicosDisponiveisParaVendaNestePDV, numeroBico, qtdMaximaAbastecimentos, apenasCamposPrincipais, recuperarAbastecimentosReservadosParaVenda, true);
		}

		public static System.Collections.Generic.List<Melnorel.RenlaZa.Data.AbastecimentoPendente> RecuperarListaAbastecimentosPendentes(bool apenasBicosDisponiveisParaVendaNestePDV, int numeroBico, int qtdMaximaAbastecimentos, bool apenasCamposPrincipais, bool recuperarAbastecimentosReservadosParaVenda, bool limparSessao)
		{
			// A zero id bound means no upper limit on Id.
			return RecuperarListaAbastecimentosPendentes(apenasBicosDisponiveisParaVendaNestePDV, numeroBico, qtdMaximaAbastecimentos, apenasCamposPrincipais, recuperarAbastecimentosReservadosParaVenda, limparSessao, 0);
		}
		
		/// <summary>
        /// Pesquisa abastecimentos que podem ser utilizados na tela de venda, de acordo com o nº da cobertura do PDV e os bicos disponíveis para venda neste PDV.
        /// </summary>
        /// <param name="apenasBicosDisponiveisParaVendaNestePDV">Recupera apenas os abastecimentos relativos aos bicos ligados na cobertura do PDV.</param>
        /// <param name="recuperarAbastecimentosReservadosParaVenda">Recupera, também, os abastecimentos que estão na situação 'Reservado para venda'.</param>
        /// <returns>Uma lista de abastecimentos pendentes, na cobertura do PDV, ordenada pela data e hora.</returns>
		public static System.Collections.Generic.List<Melnorel.RenlaZa.Data.AbastecimentoPendente> RecuperarListaAbastecimentosPendentes(bool apenasBicosDisponiveisParaVendaNestePDV, int numeroBico, int qtdMaximaAbastecimentos, bool apenasCamposPrincipais, bool recuperarAbastecimentosReservadosParaVenda, bool limparSessao, int idUltimoAbastecimentoAConsiderar)
        {
            // Stays true through every shorter overload, so only callers that pass false skip
            // clearing the shared session before the query.
            if (limparSessao)
                DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

			// The restrictions below on "b.Id", "b.Cobertura.Id" and "b.BicoFora" depend on this
			// criteria defining the alias b. The transformer maps the projected aliases onto
			// AbastecimentoPendente objects.
			NHibernate.ICriteria criteria = obterCriteriaPesquisa(apenasCamposPrincipais).SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Melnorel.RenlaZa.Data.AbastecimentoPendente)));
			
			System.Collections.Generic.IList<Melnorel.RenlaZa.Data.AbastecimentoPendente> lista;

			// Status 0 and a null status are always accepted. The only difference between the
			// branches is that status 1 is also accepted here, which the parameter doc calls
			// reserved for sale.
			if (recuperarAbastecimentosReservadosParaVenda)
			{
				NHibernate.Criterion.Disjunction disjuncao = new NHibernate.Criterion.Disjunction();
				disjuncao.Add(NHibernate.Criterion.Restrictions.Eq("SituacaoNumerica", (short)0));
				disjuncao.Add(NHibernate.Criterion.Restrictions.Eq("SituacaoNumerica", (short)1));
				disjuncao.Add(NHibernate.Criterion.Restrictions.IsNull("SituacaoNumerica"));

				criteria.Add(disjuncao);
			}
			else
				criteria.Add(NHibernate.Criterion.Restrictions.Or(
					NHibernate.Criterion.Restrictions.Eq("SituacaoNumerica", (short)0),
					NHibernate.Criterion.Restrictions.IsNull("SituacaoNumerica")));

			// The cached nozzle list is loaded only when it is still null, so later calls reuse it
			// until something resets the cache.
			if (apenasBicosDisponiveisParaVendaNestePDV)
			{
				if (CacheDados.ListaBicosDisponiveisParaVendaNestePDV == null)
					Bico.CarregarListaBicosDisponiveisParaVendaNestePDV();

				System.Collections.Generic.List<int> idsBicosRelacionados = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(CacheDados.ListaBicosDisponiveisParaVendaNestePDV, (Melnorel.RenlaZa.Data.Bico b) => b.Id));

				criteria.Add(NHibernate.Criterion.Restrictions.In("b.Id", idsBicosRelacionados));
			}

			// A positive nozzle number narrows the search to that single nozzle. Zero or a
			// negative number leaves the search across all nozzles.
			if (numeroBico > 0)
				criteria.Add(NHibernate.Criterion.Restrictions.Eq("Bico.Id", numeroBico));

			// Keeps fuelings whose nozzle belongs to this checkout's pump area or has no area at
			// all, and drops nozzles flagged BicoFora.
			criteria.Add(NHibernate.Criterion.Restrictions.Or(NHibernate.Criterion.Restrictions.Eq("b.Cobertura.Id", Sistema.NumeroCobertura), NHibernate.Criterion.Restrictions.IsNull("b.Cobertura.Id")));
			criteria.Add(NHibernate.Criterion.Restrictions.Eq("b.BicoFora", false));
			
			// The bound is inclusive. For example, 1200 keeps ids up to and including 1200.
			if (idUltimoAbastecimentoAConsiderar > 0)
				criteria.Add(NHibernate.Criterion.Restrictions.Le("Id", idUltimoAbastecimentoAConsiderar));
				
			// The cap comes from the first of three sources that is positive: the parameter, then
			// the system setting, then 500. For example, passing 0 while the setting is 0 gives
			// 500.
			if (!(qtdMaximaAbastecimentos > 0))
			{
				qtdMaximaAbastecimentos = Sistema.QuantidadeMaximaAbastecimentosPendentesSimultaneos;
				if (!(qtdMaximaAbastecimentos > 0))
					qtdMaximaAbastecimentos = 500;
			}

			// The age limit applies only when VersaoPAFECF is false. With a profile value of 3,
			// only fuelings whose DataHoraAutomacao is at or after now minus three days are kept.
			// A value of zero or less adds no age filter.
			if (!Melnorel.RenlaZa.Data.CacheDados.VersaoPAFECF)
			{
				var valorPerfilLeituraAbastecimento = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico((PerfisLogicos)Data.Enum.PerfisLogicos.GC_VALIDACAO_DIAS_LEITURA_ABASTECIMENTO));
				if (valorPerfilLeituraAbastecimento > 0)
				{
					DateTime dataInicioValidacao = DateTime.Now.AddDays(valorPerfilLeituraAbastecimento * -1);
					criteria.Add(NHibernate.Criterion.Restrictions.Ge("DataHoraAutomacao", dataInicioValidacao));
				}
			}

			// The cap and the descending order on DataHoraAutomacao work together, so the query
			// returns the newest fuelings up to the cap.
			criteria.SetMaxResults(qtdMaximaAbastecimentos);
			criteria.AddOrder(new NHibernate.Criterion.Order("DataHoraAutomacao", false));

			lista = DAO.RecuperarListaObjetosComCriteria<Melnorel.RenlaZa.Data.AbastecimentoPendente>(Sistema.Sessao, criteria);

			// The refresh time is recorded as soon as the query returns, even when the result is
			// null.
			Melnorel.RenlaZa.Data.CacheDados.DataHoraUltimaAtualizacaoAbastecimentos=DateTime.Now;

			// A null result from the DAO is passed on as null, and validation is skipped.
			if (lista == null)
				return null;

			// Only a non-null list is handed to validarCoerenciaDadosAbastecimentos.
			return validarCoerenciaDadosAbastecimentos(System.Linq.Enumerable.ToList(lista));
		}

       /// <summary>
        /// Recupera uma lista de abastecimento cuja data/hora seja MENOR que o intervalo definido (em horas) e que aparecem em pista. 
        /// Usado no processamento de abastecimentos antigos
        /// </summary>
        /// <param name="limiteHoras">Período de tempo, em horas, a partir do qual os abastecimentos são considerados antigos</param>
        /// <param name="numeroMaximoAbastecimentos">Número máximo de abastecimentos a serem recuperados</param>
        /// <returns>Uma lista de até "numeroMaximoAbastecimentos" abastecimentos pendentes cujas data/hora de abastecimento sejam anteriores a "limiteHoras" horas atrás</returns>
        public static System.Collections.Generic.List<Melnorel.RenlaZa.Data.AbastecimentoPendente> RecuperarListaAbastecimentosPendentesAntigos(int limiteHoras, int numeroMaximoAbastecimentos)
        {
            // The called overload also clears the session by default, so the session is cleared
            // once here and again inside it.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            // The search uses this checkout's nozzles and leaves out reserved fuelings. The cap is
            // applied after the age test below.
            System.Collections.Generic.List<Melnorel.RenlaZa.Data.AbastecimentoPendente> lista = RecuperarListaAbastecimentosPendentes(true, 0, int.MaxValue, false, false);
			// Keeps only the fetched rows older than the limit and sorts them oldest first. With a
			// cap of 100 and a limit of 2 hours, the result holds up to the 100 oldest fuelings
			// that are more than 2 hours old.
			lista = lista.Where(ap => ap.DataHoraAutomacao < DateTime.Now.AddHours(-limiteHoras)).OrderBy(ap => ap.DataHoraAutomacao)
				.Take(numeroMaximoAbastecimentos > 0 ? numeroMaximoAbastecimentos : (Sistema.QuantidadeMaximaAbastecimentosPendentesSimultaneos > 0 ? Sistema.QuantidadeMaximaAbastecimentosPendentesSimultaneos : 500)).ToList();
            // The filtered list goes through validarCoerenciaDadosAbastecimentos a second time.
            return validarCoerenciaDadosAbastecimentos(lista);
        }                

		/// <summary>
		/// Recupera, com base nos abastecimentos informados, uma lista de itens de vendas de lançamento manual, 
		/// que estão associadas a estes abastecimentos.
		/// </summary>
		/// <param name="abastecimentosAutomacao">Abastecimentos para pesquisar os itens de venda associados.</param>
		/// <returns>Uma lista de itens de venda de lançamento manual associardas aos abastecimentos informados.</returns>
		public static System.Collections.Generic.List<Melnorel.RenlaZa.Data.ItemVendaLancamentoManual> RecuperarItemVendaManualComAbastecimentoAutomacao(System.Collections.Generic.List<Melnorel.RenlaZa.Data.AbastecimentoAutomacao> abastecimentosAutomacao)
		{
			// A null or empty input returns an empty list, not null.
			if (Util.IsNullOrEmpty(abastecimentosAutomacao))
				return new System.Collections.Generic.List<Melnorel.RenlaZa.Data.ItemVendaLancamentoManual>();
		
			System.Collections.Generic.List<Melnorel.RenlaZa.Data.ItemVendaLancamentoManual> listaPersonalizada = null;
			
			//Ordenação local antes de realizar a pesquisa dos itens de venda associados aos abastecimentos informados.
			abastecimentosAutomacao = abastecimentosAutomacao.OrderBy(aa => aa.DataHora).ToList();
			// After sorting, the first and last DataHora set an inclusive time window. The query
			// searches by that window and not by the ids themselves.
			DateTime dataHoraPrimeiroAbastecimento = abastecimentosAutomacao.First().DataHora;
			DateTime dataHoraUltimoAbastecimento = abastecimentosAutomacao.Last().DataHora;
		
			//Pesquisa e lista os ids de abastecimentos de lançamento manual e venda associados à venda personalizada.
			var listaAgrupada = from i in DAO.Query<Melnorel.RenlaZa.Data.ItemVendaLancamentoManual>(Sistema.Sessao)
			                    where i.Abastecimento != null
			                    	&& i.Abastecimento.DataHora >= dataHoraPrimeiroAbastecimento
			                    	&& i.Abastecimento.DataHora <= dataHoraUltimoAbastecimento
			                    select new
			                    {
										// Only quantity, issue date and fueling id are projected.
										// Rows may belong to fuelings that fall inside the window
										// but are not in the input list.
										i.Quantidade,
									    i.VendaLancamentoManual.DataEmissao,
									    idAutomacao = i.Abastecimento.Id
			                    	};

			// The result list is created only when the query finds rows, so a query with no rows
			// makes the method return null, unlike the empty-input case.
			if (listaAgrupada.Count() > 0)
				listaPersonalizada = new System.Collections.Generic.List<Melnorel.RenlaZa.Data.ItemVendaLancamentoManual>();

			foreach (var itemVendaManualSelecionada in listaAgrupada)
			{
				// The item is a new, detached object filled from the projected values, not the
				// stored entity.
				Melnorel.RenlaZa.Data.ItemVendaLancamentoManual itemDaVenda = new Melnorel.RenlaZa.Data.ItemVendaLancamentoManual();
				itemDaVenda.Quantidade = itemVendaManualSelecionada.Quantidade;
				// Links each row back to the input fueling with the same id.
				itemDaVenda.Abastecimento = abastecimentosAutomacao.Where(aa => aa.Id == itemVendaManualSelecionada.idAutomacao).FirstOrDefault();

				// Skips rows from the time window whose fueling is not in the input list.
				if (itemDaVenda.Abastecimento == null)
					continue;
				itemDaVenda.Combustivel = itemDaVenda.Abastecimento.Combustivel;
				itemDaVenda.Bico = itemDaVenda.Abastecimento.Bico;
				// The new sale object carries only the issue date taken from the query.
				itemDaVenda.VendaLancamentoManual = new Melnorel.RenlaZa.Data.VendaLancamentoManual();
				itemDaVenda.VendaLancamentoManual.DataEmissao = itemVendaManualSelecionada.DataEmissao;

				listaPersonalizada.Add(itemDaVenda);
			}
			
			// Can be null when the query finds no rows, or an empty list when rows were found but
			// none matched an input fueling.
			return listaPersonalizada;
		}
	}
}
