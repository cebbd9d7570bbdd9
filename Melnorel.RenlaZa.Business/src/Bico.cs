/*
 * Queries nozzles, their last meter readings, shift readings, maintenance records and
 * offline-communication checks through NHibernate, using the shared Sistema.Sessao unless a
 * session is passed in. Most nozzle queries apply the same two filters. The nozzle's coverage must
 * match the terminal's or be unset, and the nozzle must not be deactivated on or before the
 * current cash register's business date and shift. The terminal restriction is applied afterwards
 * in memory from a per-nozzle profile list. BloquearBicoComDescontinuidadeEncerrante drives the
 * meter-gap workflow: it gathers flagged fuelings, measures each gap, prompts the operator, then
 * writes all changes in one transactional batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using System.Windows.Input;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Stateless static class whose methods read shared globals such as Sistema.Sessao,
    /// Sistema.UltimoCaixa, Sistema.NumeroTerminal and CacheDados, so results depend on which cash
    /// register and terminal are current when called. Overloads chain with default arguments into
    /// one full implementation, so behaviour changes belong in the last overload of each chain.
    /// </summary>
    public class Bico
    {
        /// <summary>
        /// Método responsável por recuperar a entidade UltimoEncerranteBico de acordo com o bico informado
        /// </summary>
        /// <param name="idBico">id do Bico do qual deseja encontrar o UltimoEncerranteBico</param>
        public static UltimoEncerranteBico RecuperarUltimoEncerranteBico(int idBico)
        {
            // Defaults to clearing the session, so the reading is fetched fresh from the database
            // and returned unproxied.
            return RecuperarUltimoEncerranteBico(idBico, true);
        }
        
        /// <summary>
        /// Método responsável por recuperar a entidade UltimoEncerranteBico de acordo com o bico informado
        /// </summary>
        /// <param name="idBico">id do Bico do qual deseja encontrar o UltimoEncerranteBico</param>
        public static UltimoEncerranteBico RecuperarUltimoEncerranteBico(int idBico, Boolean limparSessao)
        {
            // With limparSessao the session is cleared first and the result is unproxied, so it no
            // longer depends on lazy loading. Otherwise the entity comes straight from the current
            // session, still attached and possibly proxied.
            if (limparSessao)
            {
                // Melhoria de Desempenho (Limpar sessão para evitar lazy loads desnecessários e não consultar dados que não foram alterados no banco de dados)
                DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
                ICriteria pesqUltimoEncerranteBico = Sistema.Sessao.CreateCriteria<UltimoEncerranteBico>();
                pesqUltimoEncerranteBico.Add(Restrictions.Eq("this.Bico.Id", idBico));
                // UniqueResult throws if more than one row matches the nozzle and returns null
                // when none exists. PrepararComandoAtualizacaoUltimoEncerranteBico relies on that
                // null to create a new reading.
                UltimoEncerranteBico ultimoEncerranteBico = pesqUltimoEncerranteBico.UniqueResult<UltimoEncerranteBico>();
                return DAO.UnproxyTree<UltimoEncerranteBico>(ultimoEncerranteBico);
            }
            else
            {
                // Take(1) caps the query at one row, so duplicate rows for a nozzle never make
                // SingleOrDefault throw here, unlike the cleared-session branch.
                UltimoEncerranteBico ultimoEncBico = Sistema.Sessao.QueryOver<UltimoEncerranteBico>().Where(u => u.Bico.Id == idBico).Take(1).SingleOrDefault();
                return ultimoEncBico;
            }
        }

        public static Data.Bico RecuperarPorId(int idBico)
        {
            // Defaults to applying the terminal restriction.
            return RecuperarPorId(idBico,true);
        }

        public static List<Data.Bico> RecuperarBicosPorTanque(int idTanque)
        {
            // Filters only by tank. Coverage and deactivation are not checked and the session is
            // not cleared, so deactivated nozzles and already-loaded instances can be returned.
            List<Data.Bico> bicos = DAO.Query<Data.Bico>(Sistema.Sessao).Where(b => b.Tanque.Id == idTanque).ToList();
            return bicos;
        }

        public static Data.Bico RecuperarPorId(Int32 id, Boolean apenasBicosDisponiveisNestePDV)
        {
            // Melhoria de Desempenho (Limpar sessão para evitar lazy loads desnecessários e não consultar dados que não foram alterados no banco de dados)
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria pesqBico = Sistema.Sessao.CreateCriteria<Data.Bico>();
            // Besides the id, the nozzle must belong to this terminal's coverage or have no
            // coverage set. Otherwise the query returns null even for an existing id.
            pesqBico.Add(Restrictions.IdEq(id));
            //#17037 - PFSOA - Venda deve ser feita somente com Bicos da Cobertura que o terminal está associado
            pesqBico.Add(Restrictions.Or(Restrictions.Eq("this.Cobertura.Id", Sistema.NumeroCobertura), Restrictions.IsNull("this.Cobertura.Id")));
            
            // The deactivation filter is only added when a cash register is known; with none,
            // deactivated nozzles are returned too. With a register on date D shift 2, a nozzle
            // deactivated on D shift 3 or on any later date passes. One deactivated on D shift 2
            // or earlier is excluded.
            if (Sistema.UltimoCaixa != null)
            {
                pesqBico.Add(Restrictions.Disjunction()
                    .Add(Restrictions.IsNull("this.DataMovimentoDesativacao"))
                    .Add(Restrictions.Gt("this.DataMovimentoDesativacao", Sistema.UltimoCaixa.DataMovimento.Date))
                    .Add(Restrictions.And(Restrictions.Eq("this.DataMovimentoDesativacao", Sistema.UltimoCaixa.DataMovimento.Date), Restrictions.Gt("this.TurnoDesativacao", Sistema.UltimoCaixa.Turno))));
            }

            // The terminal check runs before the query, so when it rejects the nozzle the nozzle
            // itself is never read from the database.
            if (apenasBicosDisponiveisNestePDV)
            {
                string perfilBico = LeituraPerfis.LerValorPerfilBico(Data.Enum.PerfisLogicos.TERMINAIS_QUE_PODEM_UTILIZAR_BICO, id);
                // The profile value is a list of terminal numbers separated by commas or
                // semicolons. Empty entries are dropped, so "3;;5" yields 3 and 5.
                string[] numerosTerminais = (perfilBico ?? string.Empty).Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                List<Int16> numerosTerminaisInt16 = new List<Int16>();
                foreach (String numeroTerminal in numerosTerminais)
                {
                    numerosTerminaisInt16.Add(Util.ToInt16(numeroTerminal));
                }
                // Null is returned here when this terminal's number appears in the list: with
                // profile "3;5", terminal 5 gets null and terminal 4 gets the nozzle. An empty
                // list never causes a null return at this point.
                if (!Util.IsNullOrEmpty(numerosTerminais) && numerosTerminaisInt16.Contains(Sistema.NumeroTerminal))
                {
                    // Não lista a descrição para o PDV atual
                    return null;
                }
            }

            // UniqueResult returns null when the id, coverage or deactivation filters exclude the
            // nozzle. The result is unproxied so callers can keep using it after the session is
            // cleared.
            Data.Bico bicoRetorno = pesqBico.UniqueResult<Data.Bico>();
            return DAO.UnproxyTree<Data.Bico>(bicoRetorno);
        }
        
        /// <summary>
        /// Método responsável por devolver a relação de todos os bicos da base de dados.
        /// </summary>
        /// <param name="recuperarObjetosCompletosParaPersistencia">TRUE -> Recupera entidades completas de Bico para que estas entidades possam ser utilizadas para alterar a lista alterações ou deleções de bicos e salvar no banco depois. FALSE -> Recupera entidades de Bico com os campos necessários apenas para apresentar os dados em uma grid.</param>
        public static List<Data.Bico> RecuperarTodos(bool recuperarObjetosCompletosParaPersistencia)
        {
            // Defaults: apply the terminal restriction, order by Id only, clear the session and
            // restrict to this terminal's coverage.
            return RecuperarTodos(recuperarObjetosCompletosParaPersistencia, true);
        }

        /// <summary>
        /// Método responsável por devolver a relação de todos os bicos da base de dados.
        /// </summary>
        /// <param name="recuperarObjetosCompletosParaPersistencia">TRUE -> Recupera entidades completas de Bico para que estas entidades possam ser utilizadas para alterar a lista alterações ou deleções de bicos e salvar no banco depois. FALSE -> Recupera entidades de Bico com os campos necessários apenas para apresentar os dados em uma grid.</param>
        /// <param name="recuperarApenasBicosDisponiveisPdv">TRUE -> Recupera apenas os bicos que podem ser utilizadas neste terminal.</param>
        public static List<Data.Bico> RecuperarTodos(bool recuperarObjetosCompletosParaPersistencia, bool recuperarApenasBicosDisponiveisPdv)
        {
            return RecuperarTodos(recuperarObjetosCompletosParaPersistencia, recuperarApenasBicosDisponiveisPdv, false);
        }
        
        /// <summary>
        /// Método responsável por devolver a relação de todos os bicos da base de dados.
        /// </summary>
        /// <param name="recuperarObjetosCompletosParaPersistencia">TRUE -> Recupera entidades completas de Bico para que estas entidades possam ser utilizadas para alterar a lista alterações ou deleções de bicos e salvar no banco depois. FALSE -> Recupera entidades de Bico com os campos necessários apenas para apresentar os dados em uma grid.</param>
        /// <param name="recuperarApenasBicosDisponiveisPdv">TRUE -> Recupera apenas os bicos que podem ser utilizadas neste terminal.</param>
        /// <param name="ordenarPorCombustivel">TRUE -> Ordena os bicos por combustível. FALSE -> Mantém a ordenação original do Hibernate.</param>
        public static List<Data.Bico> RecuperarTodos(bool recuperarObjetosCompletosParaPersistencia, bool recuperarApenasBicosDisponiveisPdv, bool ordenarPorCombustivel)
        {
            return RecuperarTodos(recuperarObjetosCompletosParaPersistencia, recuperarApenasBicosDisponiveisPdv, ordenarPorCombustivel, true);
        }

        /// <summary>
        /// Método responsável por devolver a relação de todos os bicos da base de dados.
        /// </summary>
        /// <param name="recuperarObjetosCompletosParaPersistencia">TRUE -> Recupera entidades completas de Bico para que estas entidades possam ser utilizadas para alterar a lista alterações ou deleções de bicos e salvar no banco depois. FALSE -> Recupera entidades de Bico com os campos necessários apenas para apresentar os dados em uma grid.</param>
        /// <param name="recuperarApenasBicosDisponiveisPdv">TRUE -> Recupera apenas os bicos que podem ser utilizadas neste terminal.</param>
        /// <param name="ordenarPorCombustivel">TRUE -> Ordena os bicos por combustível. FALSE -> Mantém a ordenação original do Hibernate.</param>
        /// <param name="limparSessao">TRUE -> limpa sessão antes da requisição. FALSE -> mantém a sessão atual.</param>
        public static List<Data.Bico> RecuperarTodos(bool recuperarObjetosCompletosParaPersistencia, bool recuperarApenasBicosDisponiveisPdv, bool ordenarPorCombustivel, bool limparSessao)
        {
            return RecuperarTodos(recuperarObjetosCompletosParaPersistencia, recuperarApenasBicosDisponiveisPdv, ordenarPorCombustivel, limparSessao, false);
        }
        
        /// <summary>
        /// Método responsável por devolver a relação de todos os bicos da base de dados.
        /// </summary>
        /// <param name="recuperarObjetosCompletosParaPersistencia">TRUE -> Recupera entidades completas de Bico para que estas entidades possam ser utilizadas para alterar a lista alterações ou deleções de bicos e salvar no banco depois. FALSE -> Recupera entidades de Bico com os campos necessários apenas para apresentar os dados em uma grid.</param>
        /// <param name="recuperarApenasBicosDisponiveisPdv">TRUE -> Recupera apenas os bicos que podem ser utilizadas neste terminal.</param>
        /// <param name="ordenarPorCombustivel">TRUE -> Ordena os bicos por combustível. FALSE -> Mantém a ordenação original do Hibernate.</param>
        /// <param name="limparSessao">TRUE -> limpa sessão antes da requisição. FALSE -> mantém a sessão atual.</param>
        /// <param name="recuperarBicosDeTodasCoberturas">TRUE -> Recupera os bicos de qualquer cobertura. FALSE -> Recupera apenas os bicos da cobertura atual desse ponto de venda ou os bicos sem cobertura configurada (compatibilidade com versões antigas do sistema que não realizavam esse tratamento).</param>
        public static List<Data.Bico> RecuperarTodos(bool recuperarObjetosCompletosParaPersistencia, bool recuperarApenasBicosDisponiveisPdv, bool ordenarPorCombustivel, bool limparSessao, bool recuperarBicosDeTodasCoberturas)
        {
            // Melhoria de Desempenho (Limpar sessão para evitar lazy loads desnecessários e não consultar dados que não foram alterados no banco de dados)
            if (limparSessao)
            {
                DAO.LimparSessaoAcessoBancoDados();
            }

            ICriteria pesqBico;
            // Full entities are needed when the caller will edit and save the nozzles. The
            // lightweight path projects only the columns listed in obterCriteriaPesquisa and
            // builds new Bico objects from them through FullAliasToBeanResultTransformer, so any
            // property not projected there stays at its default.
            if (recuperarObjetosCompletosParaPersistencia)
                pesqBico = Sistema.Sessao.CreateCriteria<Data.Bico>();
            else
                pesqBico = obterCriteriaPesquisa().SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Bico)));

            //#17037 - PFSOA - Venda deve ser feita somente com Bicos da Cobertura que o terminal está associado
            if (!recuperarBicosDeTodasCoberturas) pesqBico.Add(Restrictions.Or(Restrictions.Eq("this.Cobertura.Id", Sistema.NumeroCobertura), Restrictions.IsNull("this.Cobertura.Id")));

            // Without a cash register, the deactivation cut-off falls back to today and shift 1,
            // so here, unlike the other nozzle queries, the filter is always applied.
            DateTime dataMovimentoCaixa = Sistema.UltimoCaixa != null ? Sistema.UltimoCaixa.DataMovimento.Date : DateTime.Today;
            short turnoCaixa = Sistema.UltimoCaixa != null ? Sistema.UltimoCaixa.Turno : (short)1;
            // A nozzle survives if it has no deactivation date, a later date, or the same date
            // with a higher shift: register on D shift 1 keeps a nozzle deactivated on D shift 2.
            pesqBico.Add(Restrictions.Disjunction()
                .Add(Restrictions.IsNull("this.DataMovimentoDesativacao"))
                .Add(Restrictions.Gt("this.DataMovimentoDesativacao", dataMovimentoCaixa))
                .Add(Restrictions.And(Restrictions.Eq("this.DataMovimentoDesativacao", dataMovimentoCaixa), Restrictions.Gt("this.TurnoDesativacao", turnoCaixa))));

            if (ordenarPorCombustivel)
            {
                // The projection path already defines the Tanque and Combustivel aliases in
                // obterCriteriaPesquisa. The full-entity path must create them here, or ordering
                // by Combustivel.Id would refer to an unknown alias. Both joins are inner, so
                // nozzles without a tank or fuel drop out when ordering by fuel.
                if (recuperarObjetosCompletosParaPersistencia)
                {
                    pesqBico.CreateAlias("Tanque", "Tanque", JoinType.InnerJoin);
                    pesqBico.CreateAlias("Tanque.Combustivel", "Combustivel", JoinType.InnerJoin);
                }

                pesqBico.AddOrder(new Order("Combustivel.Id", true));
            }
            // Ordering by Id always follows, either as the only order or as tie-breaker within
            // each fuel, so the list order is deterministic.
            pesqBico.AddOrder(new Order("Id", true));
            
            IList<Data.Bico> bicosRetorno = null;
            if (recuperarObjetosCompletosParaPersistencia)
                bicosRetorno = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Bico>(Sistema.Sessao, pesqBico, 4);
            else
                bicosRetorno = pesqBico.List<Data.Bico>();
            
            // A null or empty result becomes a new empty list, so callers never receive null.
            if (Util.IsNullOrEmpty(bicosRetorno))
                return new List<Data.Bico>();

            // The terminal restriction is applied per nozzle in memory, with one profile read per
            // nozzle.
            if (recuperarApenasBicosDisponiveisPdv)
            {
                List<Data.Bico> bicosDisponiveis = new List<Data.Bico>();
                foreach (Data.Bico bico in bicosRetorno)
                {
                    string perfilBico = LeituraPerfis.LerValorPerfilBico(Data.Enum.PerfisLogicos.TERMINAIS_QUE_PODEM_UTILIZAR_BICO, bico.Id);
                    string[] numerosTerminais = Util.IsNullOrEmpty(perfilBico) ? null : perfilBico.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    List<Int32> numerosTerminaisInt32 = new List<Int32>();
                    if (!Util.IsNullOrEmpty(numerosTerminais))
                    {
                        foreach (String numeroTerminal in numerosTerminais)
                        {
                            numerosTerminaisInt32.Add(Util.ToInt32(numeroTerminal));
                        }
                    }
                    // The nozzle is kept when its profile list is empty or does not contain this
                    // terminal. With profile "3;5", terminal 5 loses the nozzle and terminal 4
                    // keeps it; an empty profile keeps it for every terminal.
                    if (Util.IsNullOrEmpty(numerosTerminais) || !numerosTerminaisInt32.Contains(Sistema.NumeroTerminal))
                        bicosDisponiveis.Add(bico);
                }
                return bicosDisponiveis.ToList();
            }
            else
                return bicosRetorno.ToList();
        }

        /// <summary>
        /// Método responsável por recuperar as descrições de ticket do tef dedicado. 
        /// Foi criado pois estava causando lentidão no Register da venda.
        /// </summary>
        /// <returns>Lista de ProdutoTicket</returns>
        public static List<ProdutoTicket> ObterBicosTicketCarTEFDedicado()
        {
            // Obtém os bicos cadastrados (ativos)
            DetachedCriteria subQueryBicos = DetachedCriteria.For<Data.Bico>();
            // When no cash register is known the deactivation filter is skipped, so fuels used
            // only by deactivated nozzles are included.
            if (Sistema.UltimoCaixa != null)
            {
                subQueryBicos.Add(Restrictions.Disjunction()
                    .Add(Restrictions.IsNull("this.DataMovimentoDesativacao"))
                    .Add(Restrictions.Gt("this.DataMovimentoDesativacao", Sistema.UltimoCaixa.DataMovimento.Date))
                    .Add(Restrictions.And(Restrictions.Eq("this.DataMovimentoDesativacao", Sistema.UltimoCaixa.DataMovimento.Date), Restrictions.Gt("this.TurnoDesativacao", Sistema.UltimoCaixa.Turno))));
            }
            // The subquery joins nozzles to their tanks and yields the distinct fuel ids used by
            // the selected nozzles, for the PropertyIn test below.
            subQueryBicos.CreateCriteria("Tanque", "T", JoinType.InnerJoin)
                .SetProjection((IProjection)Extensions.SetAlias("T.Combustivel.Id")) 
                .SetProjection((IProjection)Projections.Distinct(Projections.Property("T.Combustivel.Id")));

            // Consulta dos combustíveis com códigos de ticket cadastrados (ex: 1104, 2237...)
            var projections = new List<IProjection>();
            // Only Id, Descricao and CodigoTicketTefDedicado are projected, so the Combustivel
            // objects built by the transformer carry just these fields and every other property
            // stays at its default.
            projections.Add(Extensions.SetAlias("this.Id"));
            projections.Add(Extensions.SetAlias("this.Descricao"));
            projections.Add(Extensions.SetAlias("this.CodigoTicketTefDedicado"));

            // A fuel qualifies only if some selected nozzle uses it and its ticket code is set and
            // greater than zero. Fuels with a null or zero code never reach the list.
            ICriteria pesqCombustivel = Sistema.Sessao.CreateCriteria<Data.Combustivel>()
                .Add(Subqueries.PropertyIn("Id", subQueryBicos))
                .Add(Restrictions.IsNotNull("CodigoTicketTefDedicado"))
                .Add(Restrictions.Gt("CodigoTicketTefDedicado", 0))
                .SetProjection(projections.ToArray())
            .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Combustivel)));
            var combustiveisGroup = pesqCombustivel.List();

            var produtos = new List<ProdutoTicket>();
            if (!Util.IsNullOrEmpty(combustiveisGroup))
            {
                foreach (Data.Combustivel combustivel in combustiveisGroup)
                {
                    ProdutoTicket produto = new ProdutoTicket();
                    // Id is the fiscal item code derived from the fuel, and CodHost carries the
                    // ticket code, which the query filter guarantees is positive.
                    produto.Id = Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Combustivel, combustivel);
                    produto.Descricao = combustivel.Descricao;
                    produto.CodHost = combustivel.CodigoTicketTefDedicado.GetValueOrDefault();
                    PrecoCombustivel precoVigente = Combustivel.RecuperarPrecoVigente(combustivel);
                    // A fuel without a current price is still listed, with unit price 0.
                    produto.PrecoUnitario = precoVigente != null ? precoVigente.PrecoVendaVista.GetValueOrDefault() : 0d;
                    produtos.Add(produto);
                }
            }
            // Returns an empty list, never null, when no fuel qualifies.
            return produtos;
        }

        /// <summary>
        /// Método responsável por retornar a quantidade de bicos cadastrados no sistema.
        /// </summary>
        public static int ObterQuantidadeBicos(bool recuperarApenasBicosDisponiveisPdv)
        {
            // The coverage filter is always applied here, and the session is not cleared before
            // counting.
            ICriteria pesqBicos = Sistema.Sessao.CreateCriteria<Data.Bico>()
                .Add(Restrictions.Or(Restrictions.Eq("this.Cobertura.Id", Sistema.NumeroCobertura), Restrictions.IsNull("this.Cobertura.Id")));

            if (Sistema.UltimoCaixa != null)
            {
                pesqBicos.Add(Restrictions.Disjunction()
                    .Add(Restrictions.IsNull("this.DataMovimentoDesativacao"))
                    .Add(Restrictions.Gt("this.DataMovimentoDesativacao", Sistema.UltimoCaixa.DataMovimento.Date))
                    .Add(Restrictions.And(Restrictions.Eq("this.DataMovimentoDesativacao", Sistema.UltimoCaixa.DataMovimento.Date), Restrictions.Gt("this.TurnoDesativacao", Sistema.UltimoCaixa.Turno))));
            }

            // Loads full entities only to count them; the terminal restriction needs each nozzle's
            // Id for the profile lookup.
            IList<Data.Bico> listaBicos = pesqBicos.List<Data.Bico>();
            if (listaBicos == null)
                return 0;
            else if (!recuperarApenasBicosDisponiveisPdv)
                return listaBicos.Count();
            else
            {
                int numeroBicosDisponiveis = 0;
                foreach (Data.Bico bico in listaBicos)
                {
                    string perfilBico = LeituraPerfis.LerValorPerfilBico(Data.Enum.PerfisLogicos.TERMINAIS_QUE_PODEM_UTILIZAR_BICO, bico.Id);
                    string[] numerosTerminais = (perfilBico ?? string.Empty).Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    List<Int32> numerosTerminaisInt32 = new List<Int32>();
                    foreach (String numeroTerminal in numerosTerminais)
                    {
                        numerosTerminaisInt32.Add(Util.ToInt32(numeroTerminal));
                    }
                    // Counts a nozzle under the same rule as RecuperarTodos: an empty profile, or
                    // a profile that does not contain this terminal.
                    if (Util.IsNullOrEmpty(numerosTerminais) || !numerosTerminaisInt32.Contains(Sistema.NumeroTerminal))
                        numeroBicosDisponiveis++;
                }
                return numeroBicosDisponiveis;
            }
        }
        
        /// <summary>
        /// Método responsável por recuperar os últimos encerrantes dos bicos.
        /// </summary>
        /// <param name="recuperarBicosForaAutomacao">TRUE -> Retorna a relação de TODOS os bicos (com e sem automação). FALSE -> Retorna a relação dos bicos COM AUTOMAÇÃO</param>
        public static List<UltimoEncerranteBico> ObterUltimoEncerranteBicos(bool recuperarBicosForaAutomacao)
        {
            ICriteria pesqUltimosEncerranteBicos = Sistema.Sessao.CreateCriteria<UltimoEncerranteBico>();

            // Joins each reading to its nozzle so the automation filter and the ordering by nozzle
            // Id can use nozzle columns. The inner join drops readings that have no nozzle.
            pesqUltimosEncerranteBicos.CreateAlias("Bico", "Bico", JoinType.InnerJoin);
            // BicoFora marks nozzles outside the pump automation, so false keeps only automated
            // ones.
            if (!recuperarBicosForaAutomacao)
                pesqUltimosEncerranteBicos.Add(Restrictions.Eq("Bico.BicoFora", false));

            pesqUltimosEncerranteBicos.AddOrder(new Order("Bico.Id", true));

            // Results are unproxied by the DAO helper (argument 5); the session is not cleared
            // beforehand.
            IList<UltimoEncerranteBico> ultimosEncerranteBicos = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<UltimoEncerranteBico>(Sistema.Sessao, pesqUltimosEncerranteBicos, 5);
            return ultimosEncerranteBicos.ToList();
        }

        /// <summary>
        /// Método responsável por voltar a lista com dos ultimos abastecimentos recebidos do bico.
        /// </summary>
        public static List<UltimoEncerranteBico> RecuperarUltimosEncerrantesBicosAutomacao()
        {
            // Same selection as ObterUltimoEncerranteBicos(false), but without ordering or
            // unproxying, so the entities stay attached to the session.
            return Sistema.Sessao.QueryOver<UltimoEncerranteBico>().JoinQueryOver(e => e.Bico).Where(x => !x.BicoFora).List().ToList();
        }

        /// <summary>
        /// Método responsável por recuperar a montar o critéria de pesquisa dos bicos.
        /// </summary>
        private static ICriteria obterCriteriaPesquisa()
        {
            // Builds the projection for the lightweight path of RecuperarTodos. The alias paths
            // given as second argument mirror the Bico object graph that
            // FullAliasToBeanResultTransformer is asked to build, for example
            // "Tanque.Combustivel.Descricao" for the fuel description.
            ICriteria pesq = Sistema.Sessao.CreateCriteria<Data.Bico>();

            List<IProjection> projections = new List<IProjection>();
            projections.Add(Extensions.SetAlias("this.Id"));
            projections.Add(Extensions.SetAlias("this.MudancaPreco"));
            projections.Add(Extensions.SetAlias("this.BicoFora"));
            projections.Add(Extensions.SetAlias("this.TipoVenda"));
            projections.Add(Extensions.SetAlias("this.PrecisaoEncerrante"));
            projections.Add(Extensions.SetAlias("this.EncerranteAberturaLitros"));
            projections.Add(Extensions.SetAlias("this.AutomacaoPonto"));
            projections.Add(Extensions.SetAlias("this.AutomacaoBico"));

            // Bomba is a left outer join, so nozzles without a pump are still returned, with their
            // Bomba fields empty.
            pesq.CreateAlias("this.Bomba", "Bomba", JoinType.LeftOuterJoin);
            projections.Add(Extensions.SetAlias("Bomba.Id"));
            projections.Add(Extensions.SetAlias("Bomba.Modelo"));

            // Tanque, Combustivel and its Tipo use the default inner join, so a nozzle lacking any
            // of them is absent from the lightweight list. The full-entity path only loses it when
            // ordering by fuel.
            pesq.CreateAlias("this.Tanque", "Tanque");
            projections.Add(Extensions.SetAlias("Tanque.Id"));

            pesq.CreateAlias("this.Tanque.Combustivel", "Combustivel");
            projections.Add(Extensions.SetAlias("Combustivel.Id", "Tanque.Combustivel.Id"));
            projections.Add(Extensions.SetAlias("Combustivel.Descricao", "Tanque.Combustivel.Descricao"));
            projections.Add(Extensions.SetAlias("Combustivel.CodigoTicketTefDiscado", "Tanque.Combustivel.CodigoTicketTefDiscado"));
            projections.Add(Extensions.SetAlias("Combustivel.CodigoTicketTefDedicado", "Tanque.Combustivel.CodigoTicketTefDedicado"));
            projections.Add(Extensions.SetAlias("Combustivel.CodigoNCM", "Tanque.Combustivel.CodigoNCM"));
            projections.Add(Extensions.SetAlias("Combustivel.CodigoCEST", "Tanque.Combustivel.CodigoCEST"));
            projections.Add(Extensions.SetAlias("Combustivel.CSTPisCofinsNumerica", "Tanque.Combustivel.CSTPisCofinsNumerica"));
            projections.Add(Extensions.SetAlias("Combustivel.CodigoANP", "Tanque.Combustivel.CodigoANP"));
            projections.Add(Extensions.SetAlias("Combustivel.CT", "Tanque.Combustivel.CT"));
            projections.Add(Extensions.SetAlias("Combustivel.CTO", "Tanque.Combustivel.CTO"));
            pesq.CreateAlias("this.Tanque.Combustivel.Tipo", "TipoCombustivel");
            projections.Add(Extensions.SetAlias("TipoCombustivel.Id", "Tanque.Combustivel.Tipo.Id"));
            projections.Add(Extensions.SetAlias("TipoCombustivel.Descricao", "Tanque.Combustivel.Tipo.Descricao"));
            projections.Add(Extensions.SetAlias("TipoCombustivel.UnidadeMedida", "Tanque.Combustivel.Tipo.UnidadeMedida"));

            // Adding a field to the lightweight nozzle requires a projection here, because the
            // transformer only sets what is projected.
            pesq.SetProjection(projections.ToArray());
            return pesq;
        }

        /// <summary>
        /// Carrega a lista de bicos na classe CacheDados.
        /// </summary>
        public static void CarregarListaBicosDisponiveisParaVendaNestePDV()
        {
            // Loads full entities with the terminal restriction, this terminal's coverage and a
            // cleared session, in Id order.
            CacheDados.ListaBicosDisponiveisParaVendaNestePDV = RecuperarTodos(true, true);
            // With lazy loading on, the cached list is unproxied again while
            // CacheDados.ForcarUnproxy is set. The flag is reset right after, so later unproxy
            // calls run without it.
            if (DAO.LazyLoad)
            {
                CacheDados.ForcarUnproxy = true;
                CacheDados.ListaBicosDisponiveisParaVendaNestePDV = DAO.UnproxyTreeList<Data.Bico>(CacheDados.ListaBicosDisponiveisParaVendaNestePDV);
                CacheDados.ForcarUnproxy = false;
            }
        }

        /// <summary>
        /// Método responsável por recuperar as manutenções de bico do turno atual.
        /// </summary>
        public static List<Data.ManutencaoBico> RecuperarManutencoesBicoTurno(NHibernate.ISession sessao, DateTime dataMovimento, short turno)
        {
            // Only maintenance records of the COMPLETO type for exactly this business date and
            // shift are returned. dataMovimento must equal the stored value exactly, time part
            // included.
            ICriteria pesq = sessao.CreateCriteria<Data.ManutencaoBico>()
                .Add(Restrictions.Eq("Turno", turno))
                .Add(Restrictions.Eq("DataMovimento", dataMovimento))
                .Add(Restrictions.Eq("TipoRegistroManutencaoBicoNumerico", (short)TiposRegistroManutencaoBico.COMPLETO));
            List<Data.ManutencaoBico> manutencoes = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.ManutencaoBico>(sessao, pesq, 3);
            return manutencoes;
        }

        /// <summary>
        /// Método responsável por recuperar as manutenções de bico do turno atual.
        /// </summary>
        public static List<Data.ManutencaoBico> RecuperarManutencoesBicoTurno(NHibernate.ISession sessao, DateTime dataMovimento, short turno, int bicoId)
        {
            // Same as the overload above, narrowed to one nozzle by Bico.Id.
            ICriteria pesq = sessao.CreateCriteria<Data.ManutencaoBico>()
                .Add(Restrictions.Eq("Turno", turno))
                .Add(Restrictions.Eq("DataMovimento", dataMovimento))
                .Add(Restrictions.Eq("Bico.Id", bicoId))
                .Add(Restrictions.Eq("TipoRegistroManutencaoBicoNumerico", (short)TiposRegistroManutencaoBico.COMPLETO));
            List<Data.ManutencaoBico> manutencoes = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.ManutencaoBico>(sessao, pesq, 3);
            return manutencoes;
        }

        /// <summary>
        /// Método responsável por recuperar as sugestões de manutenção do bico informado.
        /// </summary>
        public static List<Data.ManutencaoBico> RecuperarSugestoesManutencaoBico(NHibernate.ISession sessao, int bicoId)
        {
            // Suggestions are records of type APENAS_PENDENCIA or VALOR_INCOMPLETO for the nozzle,
            // regardless of date or shift.
            ICriteria pesq = sessao.CreateCriteria<Data.ManutencaoBico>()
                .Add(Restrictions.Eq("Bico.Id", bicoId))
                .Add(Restrictions.Or(Restrictions.Eq("TipoRegistroManutencaoBicoNumerico", (short)TiposRegistroManutencaoBico.APENAS_PENDENCIA),
                Restrictions.Eq("TipoRegistroManutencaoBicoNumerico", (short)TiposRegistroManutencaoBico.VALOR_INCOMPLETO)));
            List<Data.ManutencaoBico> manutencoes = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.ManutencaoBico>(sessao, pesq, 3);
            return manutencoes;
        }

        /// <summary>
        /// Método responsável por recuperar as sugestões de manutenção de bico.
        /// </summary>
        public static List<Data.ManutencaoBico> RecuperarSugestoesManutencaoBico(NHibernate.ISession sessao)
        {
            ICriteria pesq = sessao.CreateCriteria<Data.ManutencaoBico>()
                .Add(Restrictions.Or(Restrictions.Eq("TipoRegistroManutencaoBicoNumerico", (short)TiposRegistroManutencaoBico.APENAS_PENDENCIA),
                Restrictions.Eq("TipoRegistroManutencaoBicoNumerico", (short)TiposRegistroManutencaoBico.VALOR_INCOMPLETO)));
            List<Data.ManutencaoBico> manutencoes = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.ManutencaoBico>(sessao, pesq, 3);
            return manutencoes;
        }

        /// <summary>
        /// Método responsável por recuperar as manutenções de bico do turno atual.
        /// </summary>
        public static List<Data.ManutencaoBico> RecuperarManutencoesBicoTurno()
        {
            // Requires Sistema.UltimoCaixa to be set, since it is dereferenced without a check.
            return RecuperarManutencoesBicoTurno(Sistema.Sessao, Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno);
        }

        /// <summary>
        /// Método responsável por validar a venda do bico e turno.
        /// </summary>
        public static Boolean ValidarVendaMaximaBicoTurno(EncerranteTurno et)
        {
            // A negative computed quantity always fails. Otherwise the quantity passes when it is
            // at most the nozzle's VENDA_MAXIMA_BICO profile value: with a maximum of 3000, 2999.5
            // passes and 3000.1 fails.
            if (et.QuantidadeCalculada < 0)
                return false;
            else
            {
                string perfilBico = LeituraPerfis.LerValorPerfilBico(Data.Enum.PerfisLogicos.VENDA_MAXIMA_BICO, et.Bico.Id);
                double venda = Util.ToDouble(perfilBico);
                return et.QuantidadeCalculada <= venda;
            }
        }

        /// <summary>
        /// Método responsável por recuperar as verificações de bicos offline.
        /// </summary>
        /// <param name="recuperarApenasBicosOfflineHaDezMinutosOuMais">Informa se recupera apenas os bicos que estão offline a dez minutos ou mais.</param>
        public static List<VerificacaoBicoOffline> RecuperarVerificacoesBicosOffline(Boolean recuperarApenasBicosOfflineHaDezMinutosOuMais)
        {
            // A PESQUISA TENTA RECUPERAR OBJETOS 1:N (COMPLETOS), POREM, COMO EESSA PESQUISA PODE SER CHAMADA A CADA 5 SEGUNDOS, NAO LIMPAR A SESSAO PODE CAUSAR UM ERRO DE DEADLOCK DEVIDO A REPLICACAO.
            // DEIXANDO DE LIMPAR A SESSAO NESSA PESQUISA, SIMPLIFICAMOS O RETORNO (SEM O 1:N), CASO O OBJETO RETORNADO SEJA MODIFICADO E ISSO VOLTAR PARA O BANCO DE DADOS, SEMPRE IREMOS RECUPERAR ESSE OBJETO PELO ID ANTES, SEM PROBLEMA DE DEADLOCK.

            ICriteria pesq = Sistema.Sessao.CreateCriteria<VerificacaoBicoOffline>();
            // Status values numerically greater than OFFLINE are kept, so this relies on the
            // enum's numeric order.
            if (recuperarApenasBicosOfflineHaDezMinutosOuMais)
                pesq.Add(Restrictions.Gt("StatusComunicacaoBicoNumerico", (short)TiposStatusComunicacaoBico.OFFLINE));
            // A nozzle counts as not yet back when its return time is null or earlier than the
            // fixed cutoff date. Any return time after the cutoff excludes the record.
            pesq.Add(Restrictions.Or(Restrictions.IsNull("DataHoraRetornoComunicacao"),
                Restrictions.Lt("DataHoraRetornoComunicacao", new DateTime(2014, 1, 1))));
            List<VerificacaoBicoOffline> resultado = pesq.List<VerificacaoBicoOffline>().ToList();

            // Se tem algum bico offline, filtra os bicos desativados
            if (!Util.IsNullOrEmpty(resultado) && !Util.IsNullOrEmpty(CacheDados.NumerosBicosAtivos))
                resultado = resultado.Where(b => CacheDados.NumerosBicosAtivos.Contains(b.Bico.Id)).ToList();
            // Records are kept only when the record's nozzle Id is in CacheDados.NumerosBicosAtivos;
            // with that cache null or empty, the unfiltered list is returned.
            return resultado;
        }

        public static List<VerificacaoBicoOffline> RecuperarVerificacoesBicosOffline(TiposStatusComunicacaoBico situacao, Boolean recuperarApenasBicosAtualmenteOffline)
        {
            // A PESQUISA TENTA RECUPERAR OBJETOS 1:N (COMPLETOS), POREM, COMO EESSA PESQUISA PODE SER CHAMADA A CADA 5 SEGUNDOS, NAO LIMPAR A SESSAO PODE CAUSAR UM ERRO DE DEADLOCK DEVIDO A REPLICACAO.
            // DEIXANDO DE LIMPAR A SESSAO NESSA PESQUISA, SIMPLIFICAMOS O RETORNO (SEM O 1:N), CASO O OBJETO RETORNADO SEJA MODIFICADO E ISSO VOLTAR PARA O BANCO DE DADOS, SEMPRE IREMOS RECUPERAR ESSE OBJETO PELO ID ANTES, SEM PROBLEMA DE DEADLOCK.

            ICriteria pesq = Sistema.Sessao.CreateCriteria<VerificacaoBicoOffline>();
            // Matches the given status exactly, unlike the overload above, which takes every
            // status above OFFLINE. No active-nozzle filtering is applied here.
            pesq.Add(Restrictions.Eq("StatusComunicacaoBicoNumerico", (short)situacao));
            // With the flag, only records with no return time, or one before the fixed cutoff, are
            // kept.
            if (recuperarApenasBicosAtualmenteOffline)
                pesq.Add(Restrictions.Or(Restrictions.IsNull("DataHoraRetornoComunicacao"),
                    Restrictions.Lt("DataHoraRetornoComunicacao", new DateTime(2014, 1, 1))));
            IList<VerificacaoBicoOffline> resultado = pesq.List<VerificacaoBicoOffline>();
            return resultado.ToList();
        }

        /// <summary>
        /// Recupera a relação de verificações de bicos offline que possuem impressões de relatório de encerrantes que devem ser enviadas pelo sistema quando o bico retornar o online.
        /// </summary>
        public static List<VerificacaoBicoOffline> RecuperarBicosOfflineImpressaoRelatorioPendente()
        {
            // A PESQUISA ESTA TENTANDO RECUPERAR OBJETOS 1:N (COMPLETOS), ENTAO PODE OCORRER UM ERRO DE DEADLOCK DEVIDO A REPLICACAO, A CAUSA DESTE DEADLOCK HABILITAMENTE O NHProf NESTA PESQUISA E APOS A FALHA DA PESQUISA EXIBA A QUERY DE SELECT QUE CAUSOU O MAPEAMENTO FETCH.
            // PARA EVITAR ESSE DEADLOCK OPTAMOS POR NAO LIMPAR A SESSAO ANTES DESTA PESQUISA, POREM PESQUISA RETORNA O OBJETOS REFERENCIADOS (1:1), MAS NAO OS SEUS OBJETOS FILHOS (1:N)
            // CASO SEJA NECESSARIO NO FUTURO SERA NECESSARIO DEIXAR ESTA PESQUISA, UNPROXY DOS SEUS OBJETOS, E CARREGAR O SEU BANCO, PERO, ESTE TIPO DE PESQUISA NA MAIORIA DAS VEZES, ATE 30 VEZES MAIS RAPIDA QUE APLICAR UNPROXY, ENTAO PODERÁ SER NECESSARIO PRORIZAR A VELOCIDADE.

            ICriteria pesq = Sistema.Sessao.CreateCriteria<VerificacaoBicoOffline>()
                .CreateCriteria("this.Bico", "Bico", JoinType.InnerJoin)
                .CreateCriteria("this.Bico.Tanque", "Tanque", JoinType.InnerJoin)
                .CreateCriteria("this.Bico.Tanque.Combustivel", "Combustivel", JoinType.InnerJoin);
            // Selects records that are ONLINE, or that returned after the fixed cutoff and are not
            // yet RELATORIO_IMPRESSO. The inner joins above keep only records whose nozzle, tank
            // and fuel all exist.
            pesq.Add(Restrictions.Or(Restrictions.Eq("this.StatusComunicacaoBicoNumerico", (short)TiposStatusComunicacaoBico.ONLINE),
                Restrictions.And(Restrictions.Not(Restrictions.Eq("this.StatusComunicacaoBicoNumerico", (short)TiposStatusComunicacaoBico.RELATORIO_IMPRESSO)),
                Restrictions.Gt("this.DataHoraRetornoComunicacao", new DateTime(2014, 1, 1)))));

            // ForcarUnproxy is raised only for the duration of the unproxy call and reset straight
            // after.
            CacheDados.ForcarUnproxy = true;
            List<VerificacaoBicoOffline> resultado = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<VerificacaoBicoOffline>(Sistema.Sessao, pesq, 5);
            CacheDados.ForcarUnproxy = false;
            return resultado;
        }

        /// <summary>
        /// Verificar se o bico de id informado, tem mais de 10 minutos fora do networking da automação
        /// </summary>
        public static Boolean VerificarBicoOfflineHaMais10Minutos(Int32 idBico)
        {
            // Same criteria as RecuperarVerificacoesBicosOffline(true), for a single nozzle and
            // without the active-nozzle filter. SetMaxResults(1) keeps UniqueResult from throwing
            // when several records match.
            ICriteria pesq = Sistema.Sessao.CreateCriteria<VerificacaoBicoOffline>();
            pesq.Add(Restrictions.Eq("Bico.Id", idBico))
                .Add(Restrictions.Gt("StatusComunicacaoBicoNumerico", (short)TiposStatusComunicacaoBico.OFFLINE))
                .Add(Restrictions.Or(Restrictions.IsNull("DataHoraRetornoComunicacao"), Restrictions.Lt("DataHoraRetornoComunicacao", new DateTime(2014, 1, 1))))
                .SetMaxResults(1);
            VerificacaoBicoOffline verificacao = pesq.UniqueResult<VerificacaoBicoOffline>();
            return verificacao != null;
        }

        /// <summary>
        /// Método responsável por tratar a divergência do encerrante.
        /// </summary>
        /// <returns>Item!False = Pode continuar vendendo abastecimento do bico sem encerrante inicial. Item2!True = Não pode continuar vendendo abastecimento e deve cancelar todos os abastecimentos pendentes.</returns>
        public static Boolean BloquearBicoComDescontinuidadeEncerrante(IList<AbastecimentoPendente> pAbastecimentosPendentesSelecionados, ISession sessao)
        {
            // Keeps one entry per distinct nozzle among the selected fuelings, grouping on the
            // Bico reference itself, so the grouping depends on the entity's equality.
            var bicosSelecionados = pAbastecimentosPendentesSelecionados.GroupBy(registroAbstPend => registroAbstPend.Bico).Select(grupoBico => grupoBico.First().Bico).ToList();
            // The keys are fueling Ids, so a fueling present both in the cache and in the
            // selection is handled only once.
            var abastecimetosDivergentes = obterDicionarioAbastecimentosComDivergenciaEncerrantes(pAbastecimentosPendentesSelecionados, bicosSelecionados); //Obtém abastecimentos com divergencia de encerrantes

            // Holds the reading the gap is measured from. It is reassigned on every iteration that
            // gets past the first check below.
            double novoEncerranteFinal = 0;
            if (abastecimetosDivergentes.Count() > 0)
            {
                AbastecimentoPendente novoAbastecimentoCriado = null;
                var comandos = new List<ComandoBD>();

                foreach (var abastecimetoDivergente in abastecimetosDivergentes.Values)
                {
                    // Each divergent fueling is reloaded by Id, so the changes below work on the
                    // stored record rather than on the cached or selected copy.
                    var abastecimentoPersistido = Abastecimento.RecuperarPorId(abastecimetoDivergente.Id);

                    // Both lookups return the latest fueling of the same nozzle with a smaller
                    // pending-fueling Id, one from the pending table and one from the automation
                    // table. Neither lookup filters on the divergence flag.
                    AbastecimentoPendente ultimoAbastDivergenteAntesAbastecimentoDivergenteAtual = ObterAbastecimentoPendenteAnteriorDivergente(abastecimentoPersistido, sessao);
                    AbastecimentoAutomacao ultimoAbastecimentoAutomacaoDivergenteAntesAbastecimentoDivergenteAtual = ObterAbastecimentoAutomacaoAnteriorDivergente(abastecimentoPersistido, sessao);

                    // With no earlier fueling in either table there is nothing to compare, so the
                    // flag is cleared and saved at once, outside the batch executed after the
                    // loop.
                    if (ultimoAbastDivergenteAntesAbastecimentoDivergenteAtual == null && ultimoAbastecimentoAutomacaoDivergenteAntesAbastecimentoDivergenteAtual == null)
                    {
                        // Se não teve nenhum abastecimento entre o atual, e o último sem divergencia. apenas desativar o flag de divergencia
                        abastecimentoPersistido.DivergenciaEncerranteDetectada = false; // Retira o flag que anteriormente era true
                        DAO.Salvar(abastecimentoPersistido);
                        continue;
                    }
                    if (ultimoAbastDivergenteAntesAbastecimentoDivergenteAtual != null && ultimoAbastecimentoAutomacaoDivergenteAntesAbastecimentoDivergenteAtual == null) // se não teve um abastecimento entre o atual e o ultimo sem divergencia, utiliza o ultimo.
                        novoEncerranteFinal = ultimoAbastDivergenteAntesAbastecimentoDivergenteAtual.EncerranteFinal;
                    else if (ultimoAbastDivergenteAntesAbastecimentoDivergenteAtual == null && ultimoAbastecimentoAutomacaoDivergenteAntesAbastecimentoDivergenteAtual != null) // se não teve um abastecimento entre o atual e o ultimo sem divergencia, utiliza o ultimo.
                        novoEncerranteFinal = ultimoAbastecimentoAutomacaoDivergenteAntesAbastecimentoDivergenteAtual.EncerranteFinal;
                    else if (ultimoAbastDivergenteAntesAbastecimentoDivergenteAtual != null && ultimoAbastecimentoAutomacaoDivergenteAntesAbastecimentoDivergenteAtual != null) //Se o abastecimento pendente divergente for maior
                    {
                        // When both exist, the one with the larger pending-fueling Id supplies the
                        // previous final reading. Pending Id 120 against automation
                        // IdAbastecimentoPendente 118 takes the pending fueling's EncerranteFinal.
                        if (ultimoAbastDivergenteAntesAbastecimentoDivergenteAtual.Id > ultimoAbastecimentoAutomacaoDivergenteAntesAbastecimentoDivergenteAtual.IdAbastecimentoPendente)
                            novoEncerranteFinal = ultimoAbastDivergenteAntesAbastecimentoDivergenteAtual.EncerranteFinal;
                        else
                            novoEncerranteFinal = ultimoAbastecimentoAutomacaoDivergenteAntesAbastecimentoDivergenteAtual.EncerranteFinal; //Se o abastecimento de automacao divergente for maior, utiliza ele
                    }

                    //Faz a soma do novo encerrante inicial com a quantidade.
                    double novoEncerranteInicial = abastecimentoPersistido.EncerranteInicial;
                    // Gap between where the previous fueling ended and where this one began,
                    // rounded to the nozzle's meter decimals. A previous final of 1000.50 and a
                    // current initial of 1012.75 give 12.25; a negative result means the meter
                    // went backwards.
                    double novaQuantidadeDoEncerrante = Math.Round(novoEncerranteInicial - novoEncerranteFinal, abastecimentoPersistido.Bico.NumeroCasasDecimaisEncerrante);

                    // Apenas se teve diferença de quantidade
                    if (Math.Abs(novaQuantidadeDoEncerrante) > 0.05)
                    {
                        #region Mostra mensagem de encerrante divergente

                        // A negative gap, or one above the nozzle's VENDA_MAXIMA_BICO profile
                        // value, can only be settled by a discontinuity record; creating a fueling
                        // is not offered here.
                        if (novaQuantidadeDoEncerrante < 0 || novaQuantidadeDoEncerrante > Util.ToDouble(LeituraPerfis.LerValorPerfilBico(Data.Enum.PerfisLogicos.VENDA_MAXIMA_BICO, abastecimentoPersistido.Bico.Id) ?? string.Empty))
                        {
                            // A discontinuity record cannot be made once the current sale has
                            // started, so the operator is told to start a new sale, and the nozzle
                            // stays blocked.
                            if (PDV.VendaAtual != null && PDV.VendaAtual.Iniciada)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Foi detectada uma divergência (descontinuidade) no encerrante do bico " + abastecimentoPersistido.Bico.Id + ". De acordo com a legislação vigente, não será permitida a venda de nenhum abastecimento desse bico até que seja feito o registro que justifique essa divergência.\r\n\r\nPorém, esse registro não pode ser feito enquanto existe um cupom fiscal aberto. Para regularizar a situação, inicie uma nova venda com um abastecimento do bico " + abastecimentoPersistido.Bico.Id + ".");
                                return true;
                            }

                            // Declining returns true, which blocks the sale; nothing queued in the
                            // batch has been saved at this point.
                            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO! Foi detectada uma divergência (descontinuidade) no encerrante do bico " + abastecimentoPersistido.Bico.Id + ". De acordo com a legislação vigente, não será permitida a venda de nenhum abastecimento desse bico até que seja feito o registro que justifique essa divergência.\r\n\r\nDeseja fazer esse registro agora?", TiposMensagem.Pergunta))
                                return true;

                            // Passes the previous final and the current initial readings as the
                            // bounds of the occurrence. The last flag set to true skips the
                            // offline, authorization and pending-fueling checks of
                            // RegistrarDescontinuidadeEncerrante.
                            RetornoComunicacaoUsuario retornoCricaoDivergencia = RegistrarDescontinuidadeEncerrante(abastecimentoPersistido.Bico, novoEncerranteFinal, novoEncerranteInicial, true, true);
                            // The sale is aborted unless the maintenance screen reports a created
                            // maintenance record.
                            if (!verificarManutencaoCriada(retornoCricaoDivergencia))
                                return true; // Aborta a tentativa de venda de combustível

                            Util.GerarLog(TiposLog.Erro, string.Format("Registrar descontinuidade de encerrante do bico {0} devido à divergência de {1} litros", abastecimentoPersistido.Bico.Id, novaQuantidadeDoEncerrante));
                        }
                        else
                        {
                            // Gaps between 0.05 and the profile maximum prompt the operator to
                            // create the missing fueling or register a discontinuity.
                            if (novaQuantidadeDoEncerrante > 0.05)
                            {
                                if (PDV.VendaAtual != null && PDV.VendaAtual.Iniciada)
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Foi detectada uma divergência (descontinuidade) no encerrante do bico " + abastecimentoPersistido.Bico.Id + ". De acordo com a legislação vigente, não será permitida a venda de nenhum abastecimento desse bico até que seja feito o registro que justifique essa divergência.\r\n\r\nPorém, esse registro não pode ser feito enquanto existe um cupom fiscal aberto. Para regularizar a situação, inicie uma nova venda com um abastecimento do bico " + abastecimentoPersistido.Bico.Id + ".");
                                    return true;
                                }
                                string textoMsg = "ATENÇÃO! Foi detectada uma divergência (descontinuidade) no encerrante do bico " + abastecimentoPersistido.Bico.Id + ". De acordo com a legislação vigente, não será permitida a venda de nenhum abastecimento desse bico até que essa divergência seja justificada.\r\n\r\nSe realmente foi realizado um abastecimento válido de " + novaQuantidadeDoEncerrante + " litros, clique em \"Criar Abastec.\" para que esse abastecimento seja criado no sistema. \r\n\r\nCaso contrário, clique em \"Registrar Descont.\" para registrar a ocorrência que causou a descontinuidade no encerrante.\r\n\r\nOu clique em \"Cancelar\" para abortar a venda desse abastecimento. Nesse caso, qualquer venda de abastecimento desse bico ficará bloqueada até que essa divergência seja justificada.";
                                List<CaracteristicasBotao> botoes = new List<CaracteristicasBotao>();
                                // Three options: create the missing fueling (F1), register a
                                // discontinuity (F2) or cancel (Escape). The button Ids are
                                // compared with the returned choice below.
                                botoes.Add(new CaracteristicasBotao { Id = (int)VALOR_BOTOES_MENSAGENS.PRIMEIRO_BOTAO, Caption = "Criar Abastec.", TeclaAtalho = Key.F1, LarguraBotao = 200 });
                                botoes.Add(new CaracteristicasBotao { Id = (int)VALOR_BOTOES_MENSAGENS.SEGUNDO_BOTAO, Caption = "Registrar Descont.", TeclaAtalho = Key.F2, LarguraBotao = 200 });
                                botoes.Add(new CaracteristicasBotao { Id = (int)VALOR_BOTOES_MENSAGENS.CANCELAR, Caption = "Cancelar", TeclaAtalho = Key.Escape, LarguraBotao = 120, NomeArquivoImagem = "Cancelar48.png" });

                                int opcaoEscolhida = CacheDados.ComunicacaoUsuario.ApresentarMensagemTresBotoesPersonalizados("Divergência de Encerrantes", textoMsg, Data.Enum.TiposMensagem.Interrogacao, false, botoes);
                                if (opcaoEscolhida == (int)VALOR_BOTOES_MENSAGENS.PRIMEIRO_BOTAO)
                                {
                                    //Se houve abastecimento apenas pendência ou abastecimento que é desconsiderado devido ao fato da
                                    //venda estar cancelada deve-se criar o abastecimento da forma correta
                                    novoAbastecimentoCriado = new AbastecimentoPendente();
                                    novoAbastecimentoCriado.DataHora = DateTime.Now;
                                    novoAbastecimentoCriado.DataHoraAutomacao = DateTime.Now;
                                    // The new fueling fills exactly the gap: it starts at the
                                    // previous final reading and ends at the current initial one,
                                    // so the meter sequence becomes continuous.
                                    novoAbastecimentoCriado.EncerranteInicial = novoEncerranteFinal;
                                    novoAbastecimentoCriado.EncerranteFinal = novoEncerranteInicial;
                                    novoAbastecimentoCriado.Quantidade = novaQuantidadeDoEncerrante;
                                    novoAbastecimentoCriado.PrecoUnitario = abastecimentoPersistido.PrecoUnitario;
                                    // Value is the gap times the divergent fueling's unit price,
                                    // using the same rounding rule as other fueling items: 12.25
                                    // at 5.00 gives 61.25.
                                    novoAbastecimentoCriado.ValorTotal = Venda.CalcularValorTotalItem(novaQuantidadeDoEncerrante, abastecimentoPersistido.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.ABASTECIMENTO, false));
                                    novoAbastecimentoCriado.NumeroPDV = 0;
                                    // Created as AGUARDANDO, with IdVenda 0, PDV 0 and no
                                    // discount, on the same nozzle and fuel as the divergent
                                    // fueling.
                                    novoAbastecimentoCriado.Situacao = Data.Enum.SituacoesAbastecimentoPendente.Aguardando;
                                    novoAbastecimentoCriado.IdVenda = 0;
                                    novoAbastecimentoCriado.PercentualDescontoAcrescimo = 0;
                                    novoAbastecimentoCriado.ManutencaoBicoDetectada = TiposManutencaoBicoDetectada.NENHUMA_DETECTADA;
                                    novoAbastecimentoCriado.Bico = abastecimentoPersistido.Bico;
                                    novoAbastecimentoCriado.Combustivel = abastecimentoPersistido.Combustivel;
                                    novoAbastecimentoCriado.ValorDescontoAcrescimo = 0;
                                    novoAbastecimentoCriado.DivergenciaEncerranteDetectada = false;
                                    // With this flag set, the only change made to the nozzle's
                                    // last reading after the batch is to
                                    // IdUltimoAbastecimentoRecebidoAutomacao, never to
                                    // UltimoEncerrante.
                                    novoAbastecimentoCriado.NaoAtualizarUltimoEncerrante = true;

                                    string infosNovoAbast = string.Format("Bico {0} ({1}) - {2} {3} - {4}", novoAbastecimentoCriado.Bico.Id, novoAbastecimentoCriado.Combustivel.Descricao, novoAbastecimentoCriado.Quantidade, novoAbastecimentoCriado.SiglaUnidadeMedida, novoAbastecimentoCriado.ValorTotal.ToString("c"));
                                    // A negative answer returns true before anything is queued,
                                    // keeping the nozzle blocked.
                                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Confirma a criação do abastecimento abaixo?\r\n\r\n" + infosNovoAbast, Data.Enum.TiposMensagem.Interrogacao))
                                        return true;

                                    // The fueling is only queued here; the insert runs in the
                                    // batch after the loop. novoAbastecimentoCriado keeps the
                                    // latest fueling created here, so with several divergent
                                    // fuelings only that one drives the update after the batch.
                                    comandos.Add(new ComandoBD(novoAbastecimentoCriado, TipoComandoBD.Insert));
                                }
                                else if (opcaoEscolhida == (int)VALOR_BOTOES_MENSAGENS.SEGUNDO_BOTAO)
                                {
                                    RetornoComunicacaoUsuario retornoCricaoDivergencia = RegistrarDescontinuidadeEncerrante(abastecimentoPersistido.Bico, novoEncerranteFinal, novoEncerranteInicial, true, true);
                                    if (!verificarManutencaoCriada(retornoCricaoDivergencia))
                                        return true;
                                }
                                else
                                    return true;  // Cancela todo o lançamento de abastecimentos
                            }
                        }
                    }

                    #endregion

                    // Realiza as alterações do abastecimento pendente (Desativa a divergência detectada)
                    abastecimentoPersistido.DivergenciaEncerranteDetectada = false; // Retira o flag que anteriormente era true
                    // Every divergent fueling that gets past the prompts is queued for update with
                    // the flag cleared. An early return anywhere in the loop discards the whole
                    // queue, including fuelings accepted in earlier iterations.
                    comandos.Add(new ComandoBD(abastecimentoPersistido, TipoComandoBD.Update));
                }

                #region Recuepra o ultimo encerrante do bico baseado no último abastecimento recebido do bico nos comandos executados acima

                try
                {
                    // All queued inserts and updates go through the transactional DAO call
                    // together. Any exception goes to the catch below, which logs it, shows an
                    // error and blocks the sale.
                    DAO.ExecutarComandosTransacionados(comandos);
                    // Id is greater than zero only once the insert has assigned one.
                    if (novoAbastecimentoCriado != null && novoAbastecimentoCriado.Id > 0)
                    {
                        #region Atualizar o UltimoEncerranteBico baseado no último abastecimento recebido do bico

                        // Reloaded with a cleared session, after the batch has run.
                        UltimoEncerranteBico ultimoEncerranteBico = RecuperarUltimoEncerranteBico(novoAbastecimentoCriado.Bico.Id);
                        if (ultimoEncerranteBico != null)
                        {
                            // Atualizar o último encerrante do bico (encerrante inicial do último abastecimento recebido do bico)
                            if (ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao < novoAbastecimentoCriado.Id)
                            {
                                ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao = novoAbastecimentoCriado.Id;
                                DAO.Salvar(ultimoEncerranteBico);
                            }
                        }      
                        #endregion
                    }
                }
                catch (Exception ex)
                {
                    string mensagem = "ATENÇÃO! Houve um erro no tratamento da divergência no encerrante!\r\nPor favor, reinicie o sistema e tente novamente. Se o erro persistir, entre em contato com o suporte técnico.";
                    Util.GerarLog(TiposLog.Erro, "ERRO: " + mensagem + " - " + Util.GetExceptionDetails(ex));
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, Data.Enum.TiposMensagem.Erro);
                    return true;
                }
                #endregion
            }

            // False lets the sale go on: either no divergent fueling was found, or every one was
            // settled.
            return false;
        }

        /// <summary>
        /// Returns the nozzle's latest shift reading strictly before the given date and shift. For
        /// date D shift 2 that is D shift 1 if present, otherwise the highest shift of the latest
        /// earlier date. Returns null when none exists.
        /// </summary>
        public static EncerranteTurno ObterEncerranteTurnoAnterior(Data.Bico bico, DateTime dataMovimento, short turnoMovimento, NHibernate.ISession sessao)
        {
            // ATENÇÃO: Alteração nesta query, pode ser necessário realizar esta mesma consulta no banco de dados, na tela de encerrantes, nas procedures, devido a multiplas consultas ENCERRANTE_TURNO
            return sessao.QueryOver<EncerranteTurno>()
                                           .Where(e => (e.DataMovimento < dataMovimento || (e.DataMovimento == dataMovimento && e.Turno < turnoMovimento)) && e.Bico == bico)
                                           .OrderBy(e => e.DataMovimento).Desc.OrderBy(e => e.Turno).Desc
                                           .Take(1).SingleOrDefault();
        }

        /// <summary>
        /// Returns 0 for a missing or unsaved cash register. For an open register it takes the
        /// fueling Id from the latest shift reading before that register's date and shift; for a
        /// closed one, from the reading of that same date and shift. A missing row also yields 0.
        /// </summary>
        public static int ObterIdUltimoAbastecimentoBicoTurnoAnterior(Data.Bico bico, Data.Caixa caixaBase, NHibernate.ISession sessao)
        {
            if (caixaBase == null || caixaBase.Id <= 0)
            {
                return 0;
            }
            else if (caixaBase.Status == TiposStatusCaixa.Aberto)
            {
                return sessao.QueryOver<EncerranteTurno>()
                                           .Where(e => (e.DataMovimento < caixaBase.DataMovimento || (e.DataMovimento == caixaBase.DataMovimento && e.Turno < caixaBase.Turno)) && e.Bico == bico)
                                           .OrderBy(e => e.DataMovimento).Desc.OrderBy(e => e.Turno).Desc.Select(e => e.IdUltimoAbastecimentoRecebidoAutomacao)
                                           .Take(1).SingleOrDefault<int?>().GetValueOrDefault();
            }
            else
            {
                return sessao.QueryOver<EncerranteTurno>()
                                           .Where(e => e.DataMovimento == caixaBase.DataMovimento && e.Turno == caixaBase.Turno && e.Bico == bico)
                                           .Select(e => e.IdUltimoAbastecimentoRecebidoAutomacao)
                                           .Take(1).SingleOrDefault<int?>().GetValueOrDefault();
            }
        }

        /// <summary>
        /// Reads the fueling Id stored on the latest shift reading strictly before the given date
        /// and shift, or 0 when none exists.
        /// </summary>
        public static int ObterIdUltimoAbastecimentoBicoTurnoAtual(Data.Bico bico, DateTime dataMovimento, short turnoMovimento, NHibernate.ISession sessao)
        {
            return sessao.QueryOver<EncerranteTurno>()
                                           .Where(e => (e.DataMovimento < dataMovimento || (e.DataMovimento == dataMovimento && e.Turno < turnoMovimento)) && e.Bico == bico)
                                           .OrderBy(e => e.DataMovimento).Desc.OrderBy(e => e.Turno).Desc.Select(e => e.IdUltimoAbastecimentoRecebidoAutomacao)
                                           .Take(1).SingleOrDefault<int?>().GetValueOrDefault();
        }

        /// <summary>
        /// Obter o dicionário dos abastecimentos que estão com divergência no encerrantes<br/>
        /// </summary>
        private static Dictionary<int,AbastecimentoPendente> obterDicionarioAbastecimentosComDivergenciaEncerrantes(IList<AbastecimentoPendente> pAbastecimentosPendentesSelecionados, List<Data.Bico> bicosSelecionados)
        {
            // Collects, keyed by fueling Id, every cached fueling flagged as divergent on any
            // selected nozzle, plus any selected fueling that is itself flagged. The second loop
            // catches divergent fuelings missing from CacheDados.ListaAbastecimentos.
            var abastecimetosDivergentes = new Dictionary<int, AbastecimentoPendente>();

            foreach (var bico in bicosSelecionados)
            {
                var listaAbastecDivergBico = new List<AbastecimentoPendente>();
                // CacheDados.ListaAbastecimentos must already be loaded. Divergent fuelings the
                // operator did not select are pulled in too, so selecting one fueling settles
                // every flagged fueling on that nozzle.
                listaAbastecDivergBico.AddRange(CacheDados.ListaAbastecimentos.Where(a => a.DivergenciaEncerranteDetectada && a.Bico.Id == bico.Id).ToList());

                foreach (var abastecDivergenteBico in listaAbastecDivergBico)
                {
                    if (!abastecimetosDivergentes.ContainsKey(abastecDivergenteBico.Id))
                        abastecimetosDivergentes.Add(abastecDivergenteBico.Id, abastecDivergenteBico);
                }
            }
            foreach (AbastecimentoPendente venda in pAbastecimentosPendentesSelecionados)
            {
                if (venda.DivergenciaEncerranteDetectada)
                {
                    if (!abastecimetosDivergentes.ContainsKey(venda.Id))
                        abastecimetosDivergentes.Add(venda.Id, venda);
                }
            }
            return abastecimetosDivergentes;

        }

        /// <summary>
        /// Verificar se no resultado da rotina de registro de descontinuidade, a mesma criou um manutenção de bico. Se não criou nenhuma manutenção de bico, aborta a venda do combustivel.
        /// </summary>
        /// <returns>Retorna FALSE caso a manutenção do bico não foi feita (Abortando o bloqueio de vendas pela não descontinuidade)</returns>
        private static bool verificarManutencaoCriada(RetornoComunicacaoUsuario retornoCricaoDivergencia)
        {
            // A null result or a cancelled screen aborts. Success needs Conteudo to be a non-empty
            // object array whose first element reads "MANUTENCAO CRIADA"; any other content also
            // aborts.
            if (retornoCricaoDivergencia == null || retornoCricaoDivergencia.Resultado == TiposRetornoComunicacaoUsuario.Cancelado)
                return false; // Aborta a tentativa de venda de combustível
            else if (retornoCricaoDivergencia.Conteudo is object[] && !Util.IsNullOrEmpty((retornoCricaoDivergencia.Conteudo as object[])) && (retornoCricaoDivergencia.Conteudo as object[])[0].ToString() == "MANUTENCAO CRIADA")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Obtem o abastecimento pendente anterior, divergente do mesmo bico do abastecimento informado
        /// </summary>
        private static AbastecimentoPendente ObterAbastecimentoPendenteAnteriorDivergente(AbastecimentoPendente abastecimentoDivergente, ISession sessao)
        {
            // Latest pending fueling of the same nozzle with a smaller Id, found by sorting on
            // descending Id and taking one row. Divergence is not checked, so the result may
            // itself be flagged.
            var pesquisaAbastec =
                sessao.CreateCriteria<AbastecimentoPendente>()
                .Add(Restrictions.Eq("Bico.Id", abastecimentoDivergente.Bico.Id))
                .Add(Restrictions.Lt("Id", abastecimentoDivergente.Id))
                .AddOrder(Property.ForName("Id").Desc())
                .SetMaxResults(1);
            return pesquisaAbastec.UniqueResult() as AbastecimentoPendente;
        }

        /// <summary>
        /// Obtem o abastecimento Automação anterior, Divergente do mesmo bico do abastecimento informado
        //ESTE MÉTODO NÃO ESTÁ FILTRANDO O ABASTECIMENTOAUTOMACAO APENAS ABASTECIMENTOS VÁLIDOS, PERO ESTÁ SENDO UTILIZADO EM APENAS UM LOCAL POR ENQUANTO.
        /// </summary>
        private static AbastecimentoAutomacao ObterAbastecimentoAutomacaoAnteriorDivergente(AbastecimentoPendente abastecimentoDivergente, ISession sessao)
        {
            // Same lookup in the automation table, comparing IdAbastecimentoPendente with the
            // given fueling's Id; any automation record of the nozzle qualifies.
            var pesquisaAbastec =
                sessao.CreateCriteria<AbastecimentoAutomacao>()
                .Add(Restrictions.Eq("Bico.Id", abastecimentoDivergente.Bico.Id))
                .Add(Restrictions.Lt("IdAbastecimentoPendente", abastecimentoDivergente.Id))
                .AddOrder(Property.ForName("IdAbastecimentoPendente").Desc())
                .SetMaxResults(1);
            return pesquisaAbastec.UniqueResult() as AbastecimentoAutomacao;
        }

        public static RetornoComunicacaoUsuario RegistrarDescontinuidadeEncerrante()
        {
            // Opens the manual flow with no nozzle, -1 for both readings and both flags false, so
            // the checks below run whenever they are enabled.
            return RegistrarDescontinuidadeEncerrante(null, -1, -1, false, false);
        }

        public static RetornoComunicacaoUsuario RegistrarDescontinuidadeEncerrante(Data.Bico bico, double encerranteAnteriorOcorrencia, double encerrantePosteriorOcorrencia, Boolean bloquearEncerrantesInclusao, Boolean registroDescontinuidadeNecessarioDevidoDivergenciaDetectadaEncerrantes)
        {
            // Se for Cliente Padrão PAF (registro de descontinuidade devido a troca de bico não autorizado), ou a config 436 = S, deve realizar as seguintes validações:
            Data.Usuario usuarioAutorizado = null;
            // The checks run for the national client version or when the
            // DESCONTINUIDADE_ENCERRANTE_EXIGE_DADOS_TECNICO profile is "s" in any case. They
            // never run when the call comes from a detected divergence.
            if ((Sistema.VersaoClientePadraoNacional || LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.DESCONTINUIDADE_ENCERRANTE_EXIGE_DADOS_TECNICO).ToLower() == "s")
                && !registroDescontinuidadeNecessarioDevidoDivergenciaDetectadaEncerrantes)
            {
                // […] 1. Antes de permitir o registro de descontinuidade, o software gerenciador deverá exigir que todos os bicos informantes estejam comunicando com o servidor.
                List<VerificacaoBicoOffline> bicosOffline = RecuperarVerificacoesBicosOffline(false);
                if (!Util.IsNullOrEmpty(bicosOffline))
                {
                    // Monta mensagem com os números de todos os bicos offline
                    List<String> numerosBicos = new List<String>();
                    foreach (VerificacaoBicoOffline verifBicoOffline in bicosOffline)
                        numerosBicos.Add(string.Format("Bico {0:00}", verifBicoOffline.Bico.Id));

                    // 1. Antes de permitir o registro de descontinuidade, o software gerenciador deverá exigir que todos os bicos informantes estejam comunicando com o servidor.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Para registrar a descontinuidade do encerrante, não pode haver nenhum bico sem comunicação. " +
                        "Atualmente os bicos abaixo estão sem comunicação. Resolva o problema antes de registrar a descontinuidade.\r\n\r\n" +
                        string.Join("\r\n", numerosBicos));
                    // Null tells callers that nothing was created, and verificarManutencaoCriada
                    // treats null as an abort.
                    return null;
                }

                // […] 2. O software gerenciador deve exigir a autenticação de um usuário cadastrado no sistema de gerenciamento com o perfil [033-XX-DESCONTINUIDADE DO ENCERRANTE]. Para isso, deve ser solicitado o nome e a senha do usuário.
                // NÃO É NECESSÁRIO USAR AUDITORIA AQUI, POIS EM NENHUM SITUAÇÃO ACONTECE AUDITORIA EXISTENTE PARA ELE, CASO ACONTEÇA, ACERTAR AQUI PARA USAR OS 2 USUARIOS DE AUTORIZAÇÃO E GERAR AS INFORMAÇÕES DE USUARIO AUTORIZADOR
                usuarioAutorizado = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Descontinuidade do Encerrante", Data.Enum.PapeisUsuario.DESCONTINUIDADE_DO_ENCERRANTE);
                // A refused authorization returns null. Success is audited with the authorizing
                // user's Id, and that user is also passed to the maintenance screen.
                if (usuarioAutorizado == null)
                    return null;
                else
                    Auditoria.Registrar("Registro de descontinuidade de encerrante autorizado", Data.Enum.OperacoesTrilhaAuditoria.ACAO_USUARIO, usuarioAutorizado.Id);

                //RN: “Para efetivar o registro da descontinuidade do encerrante, todos os abastecimentos pendentes devem ser baixados”.
                List<AbastecimentoPendente> abastecimentosPendentesParaimprimir = Abastecimento.RecuperarListaAbastecimentosPendentes(true);
                // With the divergence-control feature active, the list is narrowed through
                // Abastecimento.FiltrarAbastecimentosBicosSemDivergenciaEncerrante before deciding
                // whether coupons must be printed.
                if (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.CONTROLE_DIVERGENCIA_ENCERRANTE))
                    abastecimentosPendentesParaimprimir = Abastecimento.FiltrarAbastecimentosBicosSemDivergenciaEncerrante(abastecimentosPendentesParaimprimir);


                // If pending fuelings remain, the operator must confirm and all their coupons must
                // print. A refusal or a print failure returns null before the maintenance screen
                // opens.
                if (!Util.IsNullOrEmpty(abastecimentosPendentesParaimprimir))
                {
                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO! Para registrar a descontinuidade do encerrante, todos os abastecimentos pendentes serão baixados (todos os cupons fiscais serão impressos).\r\n\r\nTem certeza que deseja fazer isso agora?", TiposMensagem.Pergunta))
                        return null;
                    else if (!Abastecimento.ImprimirCuponsAbastecimentosPendentesPAFECF(abastecimentosPendentesParaimprimir, true))
                        return null;
                }
            }

            // The nozzle, the readings, both flags and the authorizing user go to the maintenance
            // screen, and its result is returned unchanged.
            return CacheDados.ComunicacaoUsuario.ApresentarTelaManutencaoBico(bico, -1, -1, encerranteAnteriorOcorrencia, encerrantePosteriorOcorrencia, bloquearEncerrantesInclusao, registroDescontinuidadeNecessarioDevidoDivergenciaDetectadaEncerrantes, usuarioAutorizado);
        }

        public static List<ControleEncerrantesPAF> VerificarPreenchimentoControleEncerrantesPAFECF()
        {
            // Only the national client version keeps these controls; other versions get null.
            if (!Sistema.VersaoClientePadraoNacional)
                return null;

            // Lightweight nozzles from every coverage, with deactivated ones excluded and without
            // clearing the session.
            var bicos = RecuperarTodos(false, false, false, false, true);
            if (Util.IsNullOrEmpty(bicos))
                return null;

            var controlesEncerrantesPAF = DAO.RecuperarLista<ControleEncerrantesPAF>();
            var ultimosEncerrantesBicos = DAO.RecuperarLista<UltimoEncerranteBico>();
            // A null list of last readings is replaced with an empty one, so the lookups below
            // never dereference null.
            if (ultimosEncerrantesBicos == null)
                ultimosEncerrantesBicos = new List<UltimoEncerranteBico>();
            return VerificarPreenchimentoControleEncerrantesPAFECF(bicos, controlesEncerrantesPAF, ultimosEncerrantesBicos);
        }

        /// <summary>
        /// Ensures each nozzle has a control record with a current reading and a baseline. Only the
        /// records it changed are saved, and a replication task is queued for each of them.
        /// </summary>
        public static List<ControleEncerrantesPAF> VerificarPreenchimentoControleEncerrantesPAFECF(List<Data.Bico> bicos, List<ControleEncerrantesPAF> controlesEncerrantesPAF,
            List<UltimoEncerranteBico> ultimosEncerrantesBicos)
        {
            // Se não é Cliente Padrão PAF-ECF, não deve cadastrar os dados para esse processo
            if (!Sistema.VersaoClientePadraoNacional)
                return controlesEncerrantesPAF;

            // With no nozzles, the given list is returned unchanged, possibly null.
            if (Util.IsNullOrEmpty(bicos))
                return controlesEncerrantesPAF;

            if (controlesEncerrantesPAF == null)
                controlesEncerrantesPAF = new List<ControleEncerrantesPAF>();
            bool encerrantesBicoRecuperados = false; // Flag para controlar se já verificou os encerrantes dos bicos com ou sem automação
            // Automation readings are read at most once per call, and only when some nozzle has no
            // last-reading row.
            List<EncerranteAtualBico> encerrantesAtuaisBicos = null;
            List<ControleEncerrantesPAF> controlesEncerrantesPAFUpdate = new List<ControleEncerrantesPAF>();
            List<ComandoBD> comandos = new List<ComandoBD>();
            List<Data.Bico> bicosNovos = new List<Data.Bico>();

            foreach (Data.Bico bico in bicos)
            {
                bool houveAlteracao = false;
                bool houveEncerranteRecuperado = false;
                // Controls are matched to nozzles by Bico.Id; a missing control is created and
                // added to the returned list.
                ControleEncerrantesPAF controleEncerrantesPAF = controlesEncerrantesPAF.FirstOrDefault(c => c.Bico != null && c.Bico.Id == bico.Id);
                if (controleEncerrantesPAF == null)
                {
                    controleEncerrantesPAF = new ControleEncerrantesPAF();
                    controleEncerrantesPAF.Bico = bico;
                    controlesEncerrantesPAF.Add(controleEncerrantesPAF);
                    houveAlteracao = true;
                }

                // A current fueling Id of 0 or less means the control was never filled. The
                // last-reading row supplies both reading and fueling Id. Failing that, only the
                // reading comes from the automation, so the fueling Id stays 0 and this branch
                // runs again on the next call.
                if (controleEncerrantesPAF.IdUltimoAbastecimentoAtual <= 0)
                {
                    // Verificar qual é o último encerrante do bico
                    UltimoEncerranteBico encerranteBico = ultimosEncerrantesBicos.FirstOrDefault(u => u.Bico != null && u.Bico.Id == bico.Id);
                    if (encerranteBico != null)
                    {
                        controleEncerrantesPAF.EncerranteAtual = encerranteBico.UltimoEncerrante;
                        controleEncerrantesPAF.IdUltimoAbastecimentoAtual = encerranteBico.IdUltimoAbastecimentoRecebidoAutomacao;
                        houveEncerranteRecuperado = true;
                    }
                    else
                    {
                        // Se é o primeiro item que chega no FOR, recupera todos os encerrantes dos bicos, caso o cliente use automação
                        if (!encerrantesBicoRecuperados)
                        {
                            encerrantesAtuaisBicos = Abastecimento.LerEncerrantesBicosAutomacao();
                            if (encerrantesAtuaisBicos == null)
                                encerrantesAtuaisBicos = new List<EncerranteAtualBico>();
                            encerrantesBicoRecuperados = true;
                        }

                        // Verificar qual é o último encerrante do bico
                        EncerranteAtualBico encerranteAtualBico = encerrantesAtuaisBicos.FirstOrDefault(e => e.Bico != null && e.Bico.Id == bico.Id);
                        if (encerranteAtualBico != null)
                            controleEncerrantesPAF.EncerranteAtual = encerranteAtualBico.Encerrante;
                    }

                    houveAlteracao = true;
                }

                // Na primeira recuperação de encerrante do bico (controle PAF-ECF criado agora), TODOS os abastecimentos, anteriores a essa primeira recuperação de encerrante u.encerrante, não serão contabilizados.
                if (controleEncerrantesPAF.IdUltimoAbastecimentoUltimaRZ <= 0)
                {
                    // On first fill the baseline copies the current values, so the first period
                    // starts empty: with current Id 150, the baseline Id becomes 150 as well.
                    controleEncerrantesPAF.IdUltimoAbastecimentoUltimaRZ = controleEncerrantesPAF.IdUltimoAbastecimentoAtual;
                    controleEncerrantesPAF.EncerranteUltimaRZ = controleEncerrantesPAF.EncerranteAtual;
                    houveAlteracao = true;
                }

                // Se o registro de encerrante do bico precisa ser atualizado
                if (houveAlteracao)
                {
                    // When the reading came from the last-reading row, the total is summed over
                    // fueling Ids from the baseline plus one up to the current Id: baseline 100
                    // and current 150 cover 101 to 150. Otherwise the total is set to 0.
                    if (houveEncerranteRecuperado)
                        controleEncerrantesPAF.QuantidadeTotalAbastecidaPeriodo = Abastecimento.ObterQuantidadeTotalLitrosAbastecimentosIntervaloIDs(Sistema.Sessao, bico.Id, controleEncerrantesPAF.IdUltimoAbastecimentoUltimaRZ + 1, controleEncerrantesPAF.IdUltimoAbastecimentoAtual);
                    else
                        controleEncerrantesPAF.QuantidadeTotalAbastecidaPeriodo = 0.0d;
                    // Queued as save-or-update and remembered for replication.
                    comandos.Add(new ComandoBD(controleEncerrantesPAF, TipoComandoBD.SAVEORUPDATE));
                    controlesEncerrantesPAFUpdate.Add(controleEncerrantesPAF);
                }
            }

            // Salva todos os controles PAF-ECF, e depois cria a relação de replicação para facilitar cada RETAGUARDA se manter atualizado sem afetar as outras.
            DAO.ExecutarComandosTransacionados(comandos);
            comandos.Clear();

            // Adicionar tarefa de montagem de lote de replicação, para que os dados sejam replicados para a RETAGUARDA DE BACKUP
            foreach (ControleEncerrantesPAF controleEncerrante in controlesEncerrantesPAFUpdate)
            {
                // Each changed control gets its own replication task keyed by its Id in
                // CONTR_ENCERRANTES_PAF, which is why the controls batch runs first and gives new
                // controls their Ids.
                Data.TarefaReplicacao tarefaReplicacao;
                Replicacao.AdicionarTarefaFilaReplicacao(controleEncerrante.Id.ToString(), "CONTR_ENCERRANTES_PAF", false, out tarefaReplicacao);
                comandos.Add(new ComandoBD(tarefaReplicacao, TipoComandoBD.Insert));
            }

            // The replication tasks are inserted in a second batch, separate from the controls
            // batch.
            DAO.ExecutarComandosTransacionados(comandos);

            // Returns the full list, including unchanged and newly created controls.
            return controlesEncerrantesPAF;
        }
        
        /// <summary>
        /// Queues a save of the nozzle's last reading without executing it. A nozzle with no row
        /// gets a new one stamped now, regardless of the flag. An existing row is skipped when the
        /// flag is set and the new value is not greater: a stored 5000.0 with a new 4999.9 or
        /// 5000.0 adds nothing.
        /// </summary>
        public static void PrepararComandoAtualizacaoUltimoEncerranteBico(Data.Bico bico, double novoEncerrante, Boolean atualizarApenasSeNovoEncerranteMaior, ref List<ComandoBD> comandos)
        {
            UltimoEncerranteBico ultimoEncerranteBico = RecuperarUltimoEncerranteBico(bico.Id);
            if (ultimoEncerranteBico == null)
            {
                // Até então não existe o último encerrante deste bico ainda na base de dados SQL Server, então cria o mesmo e coloca para salvar
                ultimoEncerranteBico = new UltimoEncerranteBico();
                ultimoEncerranteBico.Bico = bico;
                ultimoEncerranteBico.DataHoraUltimoEncerrante = DateTime.Now;
            }
            else
            {
                // se já existia um último encerrante do bico, verifica se deve ser atualizado e adiciona para salvar na lista de comandos a serem executados
                if (atualizarApenasSeNovoEncerranteMaior && novoEncerrante <= ultimoEncerranteBico.UltimoEncerrante)
                    return;
            }

            // On an existing row DataHoraUltimoEncerrante keeps its old value; only the reading
            // changes.
            ultimoEncerranteBico.UltimoEncerrante = novoEncerrante;
            comandos.Add(new ComandoBD(ultimoEncerranteBico, TipoComandoBD.SAVEORUPDATE));
        }

        public static Boolean VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacaoBicoEspecifico(Data.Bico bico)
        {
            // True when the fiscal calculation is active and the nozzle is outside automation,
            // either because the station uses no pump automation or because this nozzle is
            // BicoFora.
            return Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao() && (!Sistema.UtilizaAutomacaoBombas || bico.BicoFora);
        }
        
        /// <summary>
        /// Obtem os números dos bicos ativos
        /// </summary>
        public static List<Int32> RecuperarNumerosBicosAtivos()
        {
            // Same nozzle set as VerificarPreenchimentoControleEncerrantesPAFECF: all coverages,
            // deactivated nozzles excluded, no session clear. An empty result gives an empty list.
            var bicos = RecuperarTodos(false, false, false, false, true);
            if (Util.IsNullOrEmpty(bicos))
                return new List<int>();
            else
                return bicos.Select(b => b.Id).ToList();
        }
    }
}
