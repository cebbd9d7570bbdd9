/*
 * Looks up fuel nozzles and the records tied to them through NHibernate: nozzle lists and counts,
 * last meter readings, per-shift readings, maintenance and block records, and communication-outage
 * records. Most nozzle queries keep only nozzles of the terminal's coverage, or with no coverage,
 * that are still active at the date and shift of the last cash session. Some also drop nozzles
 * whose terminal-restriction profile names this terminal. BloquearBicoComDescontinuidadeEncerrante
 * compares a flagged fueling's starting meter with the last known final reading. It then either
 * clears the flag or asks the user to create a fueling or register a discontinuity. It returns
 * true when the sale must be stopped. Other methods prepare or insert meter-control rows and
 * last-reading updates as ComandoBD batches run in one transaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using Melnorel.RenlaZa.Data;
using System.Windows.Input;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.SqlCommand;
using System.Data;

namespace Melnorel.RenlaZa.Business
{
    //A classe Bico NÃO deve possuir o método "ObterQuantidadeRegistros", pois apenas vendas utilizam esse método. E vendas serão sempre locais.
    //Bicos executados(GNV) no porto não constam nesta rotina. São descontados na diaria de caixa finalizada.
    public class Bico
    {
        /// <summary>
        /// Passes true, so the session is cleared and the reading is fetched fresh instead of taken
        /// from objects the session already holds.
        /// </summary>
        public static UltimoEncerranteBico RecuperarUltimoEncerranteBico(int idBico)
        {
            //Rotina chamada quando do movimento do encerrante da bomba
            return RecuperarUltimoEncerranteBico(idBico, true);
        }

        //Recupera o último encerrante da Bico.
        public static UltimoEncerranteBico RecuperarUltimoEncerranteBico(int idBico, bool limparSessao)
        {
            //Precisamos buscar na sessão do banco, pois após troca de caixa quando finalizando uma venda a relação aqui fica SELECT * TOP 0.
            if (limparSessao)
            {
                // Clearing the session first makes the criteria below hit the database rather than
                // return a stale reading cached in the session.
                DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

                ICriteria criteria = Sistema.Sessao.CreateCriteria<UltimoEncerranteBico>();
                criteria.Add(Restrictions.Eq("this.Bico.Id", idBico));
                // UniqueResult throws if more than one reading row matches the nozzle and returns
                // null when none does. The result is unproxied so it can be used after the session
                // is cleared again.
                return DAO.UnproxyTree<UltimoEncerranteBico>(criteria.UniqueResult<UltimoEncerranteBico>());
            }

            // Without clearing, Take(1) with SingleOrDefault returns the first match or null and
            // never throws on duplicates. Objects the session already holds may be returned as
            // they are.
            return Sistema.Sessao.QueryOver<UltimoEncerranteBico>()
               .Where(u => u.Bico.Id == idBico)
               .Take(1)
               .SingleOrDefault();
        }

        /// <summary>
        /// The true passed here turns on the terminal-availability filter. The session is cleared
        /// inside the two-argument overload whatever is passed.
        /// </summary>
        public static Data.Bico RecuperarPorId(int idBico)
        {
            //Sempre que chamarmos por este método nós limparemos a sessão do banco de dados.
            return RecuperarPorId(idBico, true);
        }

        /// <summary>
        /// Filters only by tank, with no coverage or deactivation restriction and no session
        /// clearing, so deactivated nozzles of the tank are included too.
        /// </summary>
        public static List<Data.Bico> RecuperarBicosPorTanque(int idTanque)
        {
            var query = from bicos in DAO.Query<Data.Bico>(Sistema.Sessao)
                        where bicos.Tanque.Id == idTanque
                        select bicos;

            return query.ToList();
        }

        /// <summary>
        /// Obtem um Bico da Sessão apartir do ID, desde que o bico esteje ativo no tempo do último caixa da Sessão.
        /// </summary>
        public static Data.Bico RecuperarPorId(int id, bool apenasBicosDisponiveisNestePDV)
        {
            // The session is cleared on every call, so the nozzle is always read fresh and earlier
            // instances from this session are detached.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);            

            // IdEq limits the result to at most one row, which keeps the UniqueResult call at the
            // end from throwing.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Bico>();
            criteria.Add(Restrictions.IdEq(id));
            // Mantivemos o Eq("Cobertura.Id", Sistema.NumeroCobertura) pois ele pega luego o NumeroCobertura, que se for nulo conta como 0
            criteria.Add(Restrictions.Or(Restrictions.Eq("this.Cobertura.Id", Sistema.NumeroCobertura), Restrictions.IsNull("this.Cobertura.Id")));
            // With no last cash session the deactivation filter is skipped, so a deactivated
            // nozzle is still returned.
            if (Sistema.UltimoCaixa != null)
            {
                // Keeps the nozzle if it was never deactivated, was deactivated after the
                // session's date, or was deactivated on that date in a later shift. Example: with
                // the session on date D shift 2, a deactivation on D shift 3 passes, while one on
                // D shift 2 or on an earlier date does not.
                criteria.Add(Restrictions.Disjunction()
                         .Add(Restrictions.IsNull("this.DataMovimentoDesativacao"))
                         .Add(Restrictions.Gt("this.DataMovimentoDesativacao", Sistema.UltimoCaixa.DataMovimento.Date))
                         .Add(Restrictions.And(
                             Restrictions.Eq("this.DataMovimentoDesativacao", Sistema.UltimoCaixa.DataMovimento.Date),
                             Restrictions.Gt("this.TurnoDesativacao", Sistema.UltimoCaixa.Turno))));
            }
            //See: http://nhibernate.sourceforge.net/nhibernate.querylanguage.html#querysql-aliasrefs

            if (apenasBicosDisponiveisNestePDV)
            {
                //O método deve devolver nulo! Alguns métodos (Abastecimento) da autenticação de venda procuram por ele para autenticar venda apenas dos bicos disponíveis neste PDV.
                //Não devolvendo o objeto deve impedir que o mesmo seja empregado em venda de abastecimento(bloqueios indevidos).
                string conteudoArquivoBicosDisponiveis = LeituraPerfis.LerValorPerfilBico(PerfisLogicos.RestricaoBicosPDVs, id);
                // A null profile value becomes an empty string, so the split yields an empty
                // array. Commas and semicolons both separate entries, and empty pieces are
                // dropped.
                string[] bicosDisponiveisNestePDVsArr = (conteudoArquivoBicosDisponiveis ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                // The entries are terminal numbers, parsed as short here to match
                // Sistema.NumeroTerminal in the Contains check.
                List<short> bicosPDVs = new List<short>();
                foreach (string bico in bicosDisponiveisNestePDVsArr)
                    bicosPDVs.Add(Util.ToInt16(bico));

                // The profile lists the terminals where the nozzle is blocked. If this terminal is
                // listed, null is returned before the query runs. An empty or missing profile
                // leaves the nozzle available.
                if (!Util.IsNullOrEmpty(bicosDisponiveisNestePDVsArr) && bicosPDVs.Contains(Sistema.NumeroTerminal))
                    return null;
            }

            // The criteria runs only after the terminal check passes. The entity is unproxied so
            // callers can keep it once the session is cleared.
            return DAO.UnproxyTree<Data.Bico>(criteria.UniqueResult<Data.Bico>());
        }

        /// <summary>
        /// Defaults used by this overload chain: terminal filter on, no fuel ordering, session
        /// cleared, and only this coverage.
        /// </summary>
        public static List<Data.Bico> RecuperarTodos(bool recuperarObjetosCompletosParaPersistencia)
        {
            return RecuperarTodos(recuperarObjetosCompletosParaPersistencia, true);
        }

        /// <summary>
        /// Adds the default of no ordering by fuel.
        /// </summary>
        public static List<Data.Bico> RecuperarTodos(bool recuperarObjetosCompletosParaPersistencia, bool recuperarApenasBicosDisponiveisPdv)
        {
            return RecuperarTodos(recuperarObjetosCompletosParaPersistencia, recuperarApenasBicosDisponiveisPdv, false);
        }

        /// <summary>
        /// Adds the default of clearing the session.
        /// </summary>
        public static List<Data.Bico> RecuperarTodos(bool recuperarObjetosCompletosParaPersistencia, bool recuperarApenasBicosDisponiveisPdv, bool ordenarPorCombustivel)
        {
            return RecuperarTodos(recuperarObjetosCompletosParaPersistencia, recuperarApenasBicosDisponiveisPdv, ordenarPorCombustivel, true);
        }

        /// <summary>
        /// Adds the default of limiting to this terminal's coverage.
        /// </summary>
        public static List<Data.Bico> RecuperarTodos(bool recuperarObjetosCompletosParaPersistencia, bool recuperarApenasBicosDisponiveisPdv, bool ordenarPorCombustivel, bool limparSessao)
        {
            return RecuperarTodos(recuperarObjetosCompletosParaPersistencia, recuperarApenasBicosDisponiveisPdv, ordenarPorCombustivel, limparSessao, false);
        }

        /// <summary>
        /// Returns full entities or light projected copies, filtered by coverage, active state at
        /// the last session's shift and, optionally, terminal restriction. It never returns null;
        /// an empty result becomes an empty list.
        /// </summary>
        public static List<Data.Bico> RecuperarTodos(bool recuperarObjetosCompletosParaPersistencia, bool recuperarApenasBicosDisponiveisPdv, 
                                                bool ordenarPorCombustivel, bool limparSessao, bool recuperarBicosDeTodasCoberturas)
        {
            //Precisamos buscar na sessão do banco, pois após troca de caixa quando finalizando uma venda a relação in-memory do nhibernate fica SELECT * TOP 0.
            if (limparSessao)
                DAO.LimparSessaoAcessoBancoDados();

            // Which criteria is built decides the kind of object returned. Full mapped entities
            // can be saved back. Projected objects come from obterCriteriaPesquisa and are filled
            // by FullAliasToBeanResultTransformer.
            ICriteria criteria;
            if (recuperarObjetosCompletosParaPersistencia)
            {
                // The plain criteria loads whole mapped Bico entities. These are needed when the
                // caller will change and persist them.
                criteria = Sistema.Sessao.CreateCriteria<Data.Bico>();
            }
            else
            {
                // The projection criteria already carries the Tanque and Combustivel aliases and
                // fills only the projected properties of Data.Bico.
                criteria = obterCriteriaPesquisa()
                    .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Bico)));
            }

            //Esse método chamado cada abastecimento a Caixa retornada em alvo, ou seja, Sistema.UltimoCaixa.
            //Já verificamos que: Todo último caixa será da cobertura do terminal.

            //Coberturas Teste de Web Access e Portal/Bomba Inteligente: Queremos que essas coberturas exibam também os bicos da cobertura 0 para podermos testar ambas as versões do 
            //PAF em uma mesma base de dados.
            if (!recuperarBicosDeTodasCoberturas)
                criteria.Add(Restrictions.Or(Restrictions.Eq("this.Cobertura.Id", Sistema.NumeroCobertura), Restrictions.IsNull("this.Cobertura.Id")));

            // With no last cash session, today's date and shift 1 stand in. The deactivation
            // filter is therefore always applied, unlike in RecuperarPorId.
            DateTime dataMovimento = Sistema.UltimoCaixa != null ? Sistema.UltimoCaixa.DataMovimento.Date : DateTime.Today;
            short turno = Sistema.UltimoCaixa != null ? Sistema.UltimoCaixa.Turno : (short)1;

            // A nozzle is active if it has no deactivation date, a later deactivation date, or the
            // same date with a later deactivation shift. Example: today, shift 1 keeps a nozzle
            // deactivated today in shift 2.
            criteria.Add(Restrictions.Disjunction()
                     .Add(Restrictions.IsNull("this.DataMovimentoDesativacao"))
                     .Add(Restrictions.Gt("this.DataMovimentoDesativacao", dataMovimento))
                     .Add(Restrictions.And(
                         Restrictions.Eq("this.DataMovimentoDesativacao", dataMovimento),
                         Restrictions.Gt("this.TurnoDesativacao", turno))));

            // Ordering by fuel needs the "Combustivel" alias on whichever criteria was built.
            if (ordenarPorCombustivel)
            {
                //20/08/2013*: Criamos esses alias apenas se o objeto devolvido precisa ser salvo novamente (realizar alguma alteração)
                if(recuperarObjetosCompletosParaPersistencia)
                {
                    // The projection criteria already defines Tanque and Combustivel, so these
                    // aliases are added only to the full-entity criteria. Defining the same alias
                    // twice on one criteria is rejected by NHibernate.
                    criteria.CreateAlias("Tanque", "Tanque");
                    criteria.CreateAlias("Tanque.Combustivel", "Combustivel");
                }
                // The fuel order comes first and the nozzle Id order is added after it. Nozzles
                // are therefore sorted by fuel, then by Id within each fuel.
                criteria.AddOrder(new Order("Combustivel.Id", true));
            }

            // Id ordering always applies, either as the only key or as the tiebreaker after fuel.
            criteria.AddOrder(new Order("Id", true));

            // The two branches produce different object graphs. Full entities go through the DAO
            // helper that unproxies the tree, while projected beans are plain objects already.
            IList<Data.Bico> retorno = null;

            if (recuperarObjetosCompletosParaPersistencia)
                retorno = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Bico>(Sistema.Sessao, criteria, 4);
            else
                retorno = criteria.List<Data.Bico>();

            // An empty or null result becomes a new empty list, so callers never get null.
            if (Util.IsNullOrEmpty(retorno))
                return new List<Data.Bico>();

            // The terminal filter runs in memory after the query. It reads one profile value per
            // nozzle.
            if (recuperarApenasBicosDisponiveisPdv)
            {
                List<Data.Bico> bicosDisponiveisNestePDV = new List<Data.Bico>();

                foreach (Data.Bico bico in retorno)
                {
                    string conteudoArquivoBicosDisponiveis = LeituraPerfis.LerValorPerfilBico(PerfisLogicos.RestricaoBicosPDVs, bico.Id);
                    // An empty profile value gives a null array here, not an empty one. The null
                    // check below treats both the same way.
                    string[] bicosDisponiveisNestePDVsArr = Util.IsNullOrEmpty(conteudoArquivoBicosDisponiveis) ? null : conteudoArquivoBicosDisponiveis.ToString().Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    // Here the terminal numbers are parsed as int, while RecuperarPorId parses
                    // them as short. The Contains check compares against Sistema.NumeroTerminal
                    // either way.
                    List<int> bicosPDVs = new List<int>();
                    if (!Util.IsNullOrEmpty(bicosDisponiveisNestePDVsArr))
                    {
                        foreach (string bicoPDV in bicosDisponiveisNestePDVsArr)
                            bicosPDVs.Add(Util.ToInt32(bicoPDV));
                    }
                    // The nozzle is kept when its profile lists no terminals or does not list this
                    // terminal. The rule matches the one in RecuperarPorId.
                    if (Util.IsNullOrEmpty(bicosDisponiveisNestePDVsArr) || !bicosPDVs.Contains(Sistema.NumeroTerminal))
                        bicosDisponiveisNestePDV.Add(bico);
                }


                return bicosDisponiveisNestePDV.ToList();
            }

            return retorno.ToList();
        }

        /// <summary>
        /// Builds the ticket product list for the dedicated card-terminal flow. It includes each
        /// fuel that has a positive dedicated ticket code and is stored in a tank feeding at least
        /// one active nozzle.
        /// </summary>
        public static List<ProdutoTicket> ObterBicosTicketCarTEFDedicado()
        {
            // The detached criteria becomes a subquery of fuel ids. It does not run on its own.
            DetachedCriteria dcBicosAtuais = DetachedCriteria.For<Data.Bico>();

            // Uses the same deactivation rule as the nozzle lists. With no last cash session,
            // nozzles are not filtered by activity.
            if (Sistema.UltimoCaixa != null)
            {
                dcBicosAtuais.Add(Restrictions.Disjunction()
                         .Add(Restrictions.IsNull("this.DataMovimentoDesativacao"))
                         .Add(Restrictions.Gt("this.DataMovimentoDesativacao", Sistema.UltimoCaixa.DataMovimento.Date))
                         .Add(Restrictions.And(
                             Restrictions.Eq("this.DataMovimentoDesativacao", Sistema.UltimoCaixa.DataMovimento.Date),
                             Restrictions.Gt("this.TurnoDesativacao", Sistema.UltimoCaixa.Turno))));
            }

            // Inner-joins each nozzle to its tank. The last SetProjection replaces the earlier
            // one, so the subquery yields distinct fuel ids from those tanks.
            dcBicosAtuais.CreateCriteria("Tanque", "T", JoinType.InnerJoin)
                .SetProjection(Data.Extensions.SetAlias("T.Combustivel.Id"))
                .SetProjection(Projections.Distinct(Projections.Property("T.Combustivel.Id")));

            // Only Id, Descricao and CodigoTicketTefDedicado are projected and filled into
            // Combustivel beans. Other fuel properties stay at their defaults.
            List<IProjection> projecoes = new List<IProjection>();
            projecoes.Add(Data.Extensions.SetAlias("this.Id"));
            projecoes.Add(Data.Extensions.SetAlias("this.Descricao"));
            projecoes.Add(Data.Extensions.SetAlias("this.CodigoTicketTefDedicado"));

            // The fuel must be referenced by an active nozzle and its dedicated ticket code must
            // be non-null and greater than zero.
            IList listaRetorno = Sistema.Sessao.CreateCriteria<Data.Combustivel>()
                .Add(Subqueries.PropertyIn("Id", dcBicosAtuais))
                .Add(Restrictions.IsNotNull("CodigoTicketTefDedicado"))
                .Add(Restrictions.Gt("CodigoTicketTefDedicado", 0))
                .SetProjection(projecoes.ToArray())
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Combustivel))).List();

            List<ProdutoTicket> listaReturnTickets = new List<ProdutoTicket>();

            // When no fuel qualifies, the empty list is returned, never null.
            if (!Util.IsNullOrEmpty(listaRetorno))
            {
                ProdutoTicket prodTicket;
                foreach (Data.Combustivel comb in listaRetorno)
                {
                    prodTicket = new ProdutoTicket();
                    // The ticket product id is the fiscal item code from
                    // Venda.ObterCodigoFiscalItem, not the fuel's database id.
                    prodTicket.Id = Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Combustivel, comb);
                    prodTicket.Descricao = comb.Descricao;
                    // The null check in the query means GetValueOrDefault returns the stored code
                    // here.
                    prodTicket.CodHost = comb.CodigoTicketTefDedicado.GetValueOrDefault();

                    // A fuel without a current price is still listed, with a unit price of 0. A
                    // current price with no cash price also gives 0.
                    PrecoCombustivel precoVigente = Combustivel.RecuperarPrecoVigente(comb);
                    prodTicket.PrecoUnitario = precoVigente != null ? precoVigente.PrecoVendaVista.GetValueOrDefault() : 0;

                    listaReturnTickets.Add(prodTicket);
                }
            }

            return listaReturnTickets;
        }

        /// <summary>
        /// Counts nozzles under the same coverage and deactivation rules as RecuperarTodos. It does
        /// not clear the session and, with no last cash session, skips the deactivation filter.
        /// </summary>
        public static int ObterQuantidadeBicos(bool recuperarApenasBicosDisponiveisPdv)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Bico>();

            criteria.Add(Restrictions.Or(Restrictions.Eq("this.Cobertura.Id", Sistema.NumeroCobertura), Restrictions.IsNull("this.Cobertura.Id")));

            if (Sistema.UltimoCaixa != null)
            {
                criteria.Add(Restrictions.Disjunction()
                         .Add(Restrictions.IsNull("this.DataMovimentoDesativacao"))
                         .Add(Restrictions.Gt("this.DataMovimentoDesativacao", Sistema.UltimoCaixa.DataMovimento.Date))
                         .Add(Restrictions.And(
                             Restrictions.Eq("this.DataMovimentoDesativacao", Sistema.UltimoCaixa.DataMovimento.Date),
                             Restrictions.Gt("this.TurnoDesativacao", Sistema.UltimoCaixa.Turno))));
            }

            // Loads full entities just to count them. The terminal filter needs each nozzle's Id
            // for its profile lookup.
            IList<Data.Bico> bicos = criteria.List<Data.Bico>();

            if (bicos == null)
                return 0;

            // Without the terminal filter the count is the number of rows returned.
            if (!recuperarApenasBicosDisponiveisPdv)
                return bicos.Count();

            int qtd = 0;

            foreach (Data.Bico bico in bicos)
            {
                string conteudoArquivoBicosDisponiveis = LeituraPerfis.LerValorPerfilBico(PerfisLogicos.RestricaoBicosPDVs, bico.Id);
                // A null profile becomes an empty array, which the IsNullOrEmpty check below
                // treats as no restriction.
                string[] bicosDisponiveisNestePDVsArr = (conteudoArquivoBicosDisponiveis ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                List<int> bicosPDVs = new List<int>();
                foreach (string bicoPDV in bicosDisponiveisNestePDVsArr)
                    bicosPDVs.Add(Util.ToInt32(bicoPDV));

                // Counts a nozzle when its profile is empty or does not list this terminal, the
                // same test RecuperarTodos uses to keep one.
                if (Util.IsNullOrEmpty(bicosDisponiveisNestePDVsArr) || !bicosPDVs.Contains(Sistema.NumeroTerminal))
                    qtd++;
            }

            return qtd;
        }

        /// <summary>
        /// Returns last readings ordered by nozzle Id. When recuperarBicosForaAutomacao is false,
        /// nozzles flagged BicoFora are left out.
        /// </summary>
        public static List<UltimoEncerranteBico> ObterUltimoEncerranteBicos(bool recuperarBicosForaAutomacao)
        {
           ICriteria criteria = Sistema.Sessao.CreateCriteria<UltimoEncerranteBico>();
           // The alias is an inner join, so readings are needed both for the BicoFora filter and
           // for ordering by Bico.Id.
           criteria.CreateAlias("Bico", "Bico");

           if (!recuperarBicosForaAutomacao)
               criteria.Add(NHibernate.Criterion.Restrictions.Eq("Bico.BicoFora", false));

           criteria.AddOrder(new Order("Bico.Id", true));           
           return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<UltimoEncerranteBico>(Sistema.Sessao, criteria, 5);
        }

        /// <summary>
        /// Gives the same set as ObterUltimoEncerranteBicos(false), but with no defined order and
        /// without the DAO unproxy step. Results may stay tied to the session.
        /// </summary>
        public static List<UltimoEncerranteBico> RecuperarUltimosEncerrantesBicosAutomacao()
        {
            return Sistema.Sessao.QueryOver<UltimoEncerranteBico>()
                .JoinQueryOver<Data.Bico>(e => e.Bico)
                .Where(x => x.BicoFora == false)                
                .List()
                .ToList();
        }

        /// <summary>
        /// Builds a Bico criteria with a projection. Its aliases name nested property paths, so
        /// FullAliasToBeanResultTransformer can rebuild Tanque, Combustivel and Tipo under each
        /// nozzle. Example: "Combustivel.Descricao" lands in Tanque.Combustivel.Descricao.
        /// </summary>
        private static ICriteria obterCriteriaPesquisa()
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Bico>();

            //Criamos o alias como primeira propriedade em todos os casos, pois o FullAliasToBeanResultTransformer da grade exige que a primeira propriedade seja de tipo int
            List<IProjection> projecoes = new List<IProjection>();
            // Id stays first in the projection list, because the existing comment notes the
            // transformer needs an int first property.
            projecoes.Add(Data.Extensions.SetAlias("this.Id"));
            projecoes.Add(Data.Extensions.SetAlias("this.MudancaPreco"));
            projecoes.Add(Data.Extensions.SetAlias("this.BicoFora"));
            projecoes.Add(Data.Extensions.SetAlias("this.TipoVenda"));
            projecoes.Add(Data.Extensions.SetAlias("this.PrecisaoEncerrante"));
            projecoes.Add(Data.Extensions.SetAlias("this.EncerranteAberturaLitros"));
            projecoes.Add(Data.Extensions.SetAlias("this.AutomacaoPonto"));
            projecoes.Add(Data.Extensions.SetAlias("this.AutomacaoBico"));

            // The pump join is left outer, so nozzles without a pump still appear, with no pump
            // data.
            criteria.CreateAlias("this.Bomba", "Bomba", JoinType.LeftOuterJoin);
            projecoes.Add(Data.Extensions.SetAlias("Bomba.Id"));
            projecoes.Add(Data.Extensions.SetAlias("Bomba.Modelo"));

            // CreateAlias without a join type is an inner join. A nozzle with no tank, fuel or
            // fuel type drops out of every list built on this criteria.
            criteria.CreateAlias("this.Tanque", "Tanque");
            projecoes.Add(Data.Extensions.SetAlias("Tanque.Id"));

            // RecuperarTodos relies on this "Combustivel" alias when it orders by fuel for
            // projected results.
            criteria.CreateAlias("this.Tanque.Combustivel", "Combustivel");
            // The second argument sets the bean path for the value, which is what nests it under
            // Tanque.Combustivel.
            projecoes.Add(Data.Extensions.SetAlias("Combustivel.Id", "Tanque.Combustivel.Id"));
            projecoes.Add(Data.Extensions.SetAlias("Combustivel.Descricao", "Tanque.Combustivel.Descricao"));

            projecoes.Add(Data.Extensions.SetAlias("Combustivel.CodigoTicketTefDiscado", "Tanque.Combustivel.CodigoTicketTefDiscado"));
            projecoes.Add(Data.Extensions.SetAlias("Combustivel.CodigoTicketTefDedicado", "Tanque.Combustivel.CodigoTicketTefDedicado"));
            projecoes.Add(Data.Extensions.SetAlias("Combustivel.CodigoNCM", "Tanque.Combustivel.CodigoNCM"));
            projecoes.Add(Data.Extensions.SetAlias("Combustivel.CodigoCEST", "Tanque.Combustivel.CodigoCEST"));
            projecoes.Add(Data.Extensions.SetAlias("Combustivel.CSTPisCofinsNumerica", "Tanque.Combustivel.CSTPisCofinsNumerica"));
            projecoes.Add(Data.Extensions.SetAlias("Combustivel.CodigoANP", "Tanque.Combustivel.CodigoANP"));

            //Não implementado na Grid de Vendas por enquanto
            projecoes.Add(Data.Extensions.SetAlias("Combustivel.CT", "Tanque.Combustivel.CT"));
            projecoes.Add(Data.Extensions.SetAlias("Combustivel.CTO", "Tanque.Combustivel.CTO"));

            // The fuel type supplies the unit of measure, which other code can read from the
            // projected nozzle.
            criteria.CreateAlias("this.Tanque.Combustivel.Tipo", "TipoCombustivel");
            projecoes.Add(Data.Extensions.SetAlias("TipoCombustivel.Id", "Tanque.Combustivel.Tipo.Id"));
            projecoes.Add(Data.Extensions.SetAlias("TipoCombustivel.Descricao", "Tanque.Combustivel.Tipo.Descricao"));
            projecoes.Add(Data.Extensions.SetAlias("TipoCombustivel.UnidadeMedida", "Tanque.Combustivel.Tipo.UnidadeMedida"));


            // Once a projection is set, only these columns are selected. Any Bico property not
            // listed stays at its default in the returned beans.
            criteria.SetProjection(projecoes.ToArray());

            return criteria;
        }

        /// <summary>
        /// Fills the sale cache with full, terminal-filtered, session-fresh nozzle entities, in Id
        /// order only.
        /// </summary>
        public static void CarregarListaBicosDisponiveisParaVendaNestePDV()
        {
            CacheDados.ListaBicosDisponiveisParaVendaNestePDV = Bico.RecuperarTodos(true, true);

            //Ao carregar a lista de bicos disponíveis para venda neste PDV na venda precisamos unproxar porque:
            //1) A venda toda pode ser salva mais tarde pela classe PDS (decorrente de alguma queda do sistema).
            //2) A venda toda pode ser salva pela classe LMC(decorrente de TEF pendente e sistema).
            //3) A venda toda esperará o evento de fechamento do método FCE_EncerranteAlterado (decorrente de alguma queda do sistema).
            if (DAO.LazyLoad)
            {
                // The flag is turned on only around the unproxy call and turned off right after
                // it.
                CacheDados.ForcarUnproxy = true;
                CacheDados.ListaBicosDisponiveisParaVendaNestePDV = DAO.UnproxyTreeList(CacheDados.ListaBicosDisponiveisParaVendaNestePDV);
                CacheDados.ForcarUnproxy = false;
            }
        }

        /// <summary>
        /// Returns the records of type Manutencao for one shift. The date is compared for exact
        /// equality, so the caller must pass it with the same time part as stored.
        /// </summary>
        public static List<ManutencaoBico> RecuperarManutencoesBicoTurno(ISession sessao, DateTime dataMovimento, short turno)
        {
            ICriteria criteria = sessao.CreateCriteria<ManutencaoBico>();
            criteria.Add(Restrictions.Eq("Turno", turno));
            criteria.Add(Restrictions.Eq("DataMovimento", dataMovimento));
            criteria.Add(Restrictions.Eq("TipoRegistroManutencaoBicoNumerico",(short)TiposRegistroManutencaoBico.Manutencao));
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<ManutencaoBico>(sessao, criteria, 3);
        }

        /// <summary>
        /// Same query as the three-argument overload, narrowed to one nozzle.
        /// </summary>
        public static List<ManutencaoBico> RecuperarManutencoesBicoTurno(ISession sessao, DateTime dataMovimento, short turno, int bicoId)
        {
            ICriteria criteria = sessao.CreateCriteria<ManutencaoBico>();
            criteria.Add(Restrictions.Eq("Turno", turno));
            criteria.Add(Restrictions.Eq("DataMovimento", dataMovimento));
            criteria.Add(Restrictions.Eq("Bico.Id", bicoId));
            criteria.Add(Restrictions.Eq("TipoRegistroManutencaoBicoNumerico", (short)TiposRegistroManutencaoBico.Manutencao));
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<ManutencaoBico>(sessao, criteria, 3);
        }

        /// <summary>
        /// Returns the fiscal-restriction suggestions and block records for one nozzle, with no
        /// date or shift limit.
        /// </summary>
        public static List<ManutencaoBico> RecuperarSugestoesManutencaoBico(ISession sessao, int bicoId)
        {
            ICriteria criteria = sessao.CreateCriteria<ManutencaoBico>();
            criteria.Add(Restrictions.Eq("Bico.Id", bicoId));
            criteria.Add(Restrictions.Or(Restrictions.Eq("TipoRegistroManutencaoBicoNumerico", (short)TiposRegistroManutencaoBico.SugestaoRestricaoFiscal),
                Restrictions.Eq("TipoRegistroManutencaoBicoNumerico", (short)TiposRegistroManutencaoBico.Bloqueio)));
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<ManutencaoBico>(sessao, criteria, 3);
        }

        /// <summary>
        /// Same as the single-nozzle overload, but for all nozzles.
        /// </summary>
        public static List<ManutencaoBico> RecuperarSugestoesManutencaoBico(ISession sessao)
        {
            ICriteria criteria = sessao.CreateCriteria<ManutencaoBico>();
           
            criteria.Add(Restrictions.Or(Restrictions.Eq("TipoRegistroManutencaoBicoNumerico", (short)TiposRegistroManutencaoBico.SugestaoRestricaoFiscal),
                Restrictions.Eq("TipoRegistroManutencaoBicoNumerico", (short)TiposRegistroManutencaoBico.Bloqueio)));
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<ManutencaoBico>(sessao, criteria, 3);
        }

        /// <summary>
        /// Sistema.UltimoCaixa must not be null here. Its DataMovimento is passed as stored,
        /// without .Date, so it must match the stored value exactly.
        /// </summary>
        public static List<ManutencaoBico> RecuperarManutencoesBicoTurno()
        {
            return RecuperarManutencoesBicoTurno(Sistema.Sessao, Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno);
        }

        /// <summary>
        /// Returns true when the shift's calculated quantity is within the nozzle's profile
        /// maximum. Example: a maximum of 5000 with a quantity of 4800 gives true, and 5200 gives
        /// false.
        /// </summary>
        public static bool ValidarVendaMaximaBicoTurno(EncerranteTurno et)
        {
            //Se o encerrante virou, não tem como obter a diferença, sendo assim não há necessidade de exibir a mensagem.
            if (et.QuantidadeCalculada < 0)
                return false;

            double vendaMaxima = Util.ToDouble(LeituraPerfis.LerValorPerfilBico(PerfisLogicos.VendaMaximaBicoTurno, et.Bico.Id));
            return et.QuantidadeCalculada <= vendaMaxima;
        }

        /// <summary>
        /// Returns outage records still without a return of communication: either no return time or
        /// one before the fixed cutoff timestamp. The flag narrows them to statuses numerically
        /// above ComunicacaoBicoInativa.
        /// </summary>
        public static List<VerificacaoBicoOffline> RecuperarVerificacoesBicosOffline(bool recuperarApenasBicosOfflineHaDezMinutosOuMais)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<VerificacaoBicoOffline>();

            // Relies on the numeric order of the status values. Any status whose numeric value is
            // above ComunicacaoBicoInativa passes.
            if (recuperarApenasBicosOfflineHaDezMinutosOuMais)
                criteria.Add(Restrictions.Gt("StatusComunicacaoBicoNumerico", (short)TiposStatusComunicacaoBico.ComunicacaoBicoInativa));

            // A return time before the cutoff counts the same as no return, so such records are
            // still treated as offline.
            criteria.Add(Restrictions.Or(
                Restrictions.IsNull("DataHoraRetornoComunicacao"),
                Restrictions.Lt("DataHoraRetornoComunicacao", new DateTime(2014, 1, 1))));

            return criteria.List<VerificacaoBicoOffline>().ToList();
        }

        /// <summary>
        /// Filters by one exact status. The "still offline" time rule is optional here, unlike in
        /// the one-argument overload.
        /// </summary>
        public static List<VerificacaoBicoOffline> RecuperarVerificacoesBicosOffline(TiposStatusComunicacaoBico situacao, bool recuperarApenasBicosAtualmenteOffline)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<VerificacaoBicoOffline>();

            criteria.Add(Restrictions.Eq("StatusComunicacaoBicoNumerico", (short)situacao));

            if (recuperarApenasBicosAtualmenteOffline)
            {
                criteria.Add(Restrictions.Or(
                    Restrictions.IsNull("DataHoraRetornoComunicacao"),
                    Restrictions.Lt("DataHoraRetornoComunicacao", new DateTime(2014, 1, 1))));
            }
            return criteria.List<VerificacaoBicoOffline>().ToList();
        }

        /// <summary>
        /// Loads outage records for the pending report together with their nozzle, tank and fuel.
        /// The inner joins drop any record missing one of these.
        /// </summary>
        public static List<VerificacaoBicoOffline> RecuperarBicosOfflineImpressaoRelatorioPendente()
        {
            //Na consulta abaixo, a subconsulta buscou aplicar o critério: (StatusComunicacaoBicoNumerico = 1) OR (StatusComunicacaoBicoNumerico <> 3 AND DataHoraRetornoComunicacao > 2014-01-01)
            //Ela é necessária pois, trazendo apenas offlines em implementação(StatusComunicacaoBicoNumerico = 1) OU  retornados (StatusComunicacaoBicoNumerico <> 3 AND DataHoraRetornoComunicacao > 2014-01-01) atendia
            //a regra de negócio desejada.

            ICriteria criteria = Sistema.Sessao.CreateCriteria<VerificacaoBicoOffline>()
                    .CreateCriteria("this.Bico", "Bico", JoinType.InnerJoin)
                    .CreateCriteria("this.Bico.Tanque", "Tanque", JoinType.InnerJoin)
                    .CreateCriteria("this.Bico.Tanque.Combustivel", "Combustivel", JoinType.InnerJoin);

            // Keeps a record if its status is ComunicacaoBicoRetornada, or if its status is not
            // ComunicacaoBicoOffline and it has a return time after the cutoff.
            criteria.Add(Restrictions.Or(
                                    Restrictions.Eq("this.StatusComunicacaoBicoNumerico", (short)TiposStatusComunicacaoBico.ComunicacaoBicoRetornada),
                                    Restrictions.And(
                                        Restrictions.Not(Restrictions.Eq("this.StatusComunicacaoBicoNumerico", (short)TiposStatusComunicacaoBico.ComunicacaoBicoOffline)),
                                        Restrictions.Gt("this.DataHoraRetornoComunicacao", new DateTime(2014, 1, 1)))
                                    )
                                );

            // The flag is set only for this load and reset right after it.
            Melnorel.RenlaZa.Data.CacheDados.ForcarUnproxy = true;
            List<VerificacaoBicoOffline> retorno = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<VerificacaoBicoOffline>(Sistema.Sessao, criteria, 5);
            Melnorel.RenlaZa.Data.CacheDados.ForcarUnproxy = false;

            return retorno;
        }

        /// <summary>
        /// True when the nozzle has at least one record above ComunicacaoBicoInativa with no
        /// return, or a return before the cutoff. SetMaxResults(1) keeps UniqueResult from throwing
        /// when several records match.
        /// </summary>
        public static bool VerificarBicoOfflineHaMais10Minutos(int idBico)
        {
            return Sistema.Sessao.CreateCriteria<VerificacaoBicoOffline>()
                .Add(Restrictions.Eq("Bico.Id", idBico))
                .Add(Restrictions.Gt("StatusComunicacaoBicoNumerico",(short)TiposStatusComunicacaoBico.ComunicacaoBicoInativa))
                .Add(Restrictions.Or(
                    Restrictions.IsNull("DataHoraRetornoComunicacao"),
                    Restrictions.Lt("DataHoraRetornoComunicacao", new DateTime(2014, 1, 1))))
                .SetMaxResults(1)
                .UniqueResult<VerificacaoBicoOffline>() != null;
        }

        /// <summary>
        /// Returns true when the sale of the selected fuelings must stop and false when it may go
        /// on. For each flagged fueling of the selected nozzles it measures the gap between the
        /// last known final reading and the fueling's starting reading. It then clears the flag, or
        /// makes the user justify a real gap, before committing the changes in one transaction.
        /// </summary>
        public static bool BloquearBicoComDescontinuidadeEncerrante(IList<AbastecimentoPendente> pAbastecimentosPendentesSelecionados, ISession sessao)
        {
            // Works on a copy so the caller's list is not enumerated or changed while records are
            // grouped and reloaded.
            List<AbastecimentoPendente> abastecimentosClonados = pAbastecimentosPendentesSelecionados.ToList();
            // Groups by the Bico object itself, so duplicates collapse only as far as Bico
            // equality allows. One nozzle is taken from each group.
            List<Data.Bico> bicosSelecionados = abastecimentosClonados.GroupBy(registroAbstPend => registroAbstPend.Bico)
                                     .Select(grupoBico => { return grupoBico.First().Bico; })
                                     .ToList();


            // Takes every flagged fueling of those nozzles from the cache, not only the selected
            // ones, keyed by fueling Id.
            Dictionary<int, AbastecimentoPendente> abastecimentosComDivergenciaEncerrantes = obterDicionarioAbastecimentosComDivergenciaEncerrantes(abastecimentosClonados, bicosSelecionados);
            // A single variable holds the fueling created by option 1. If several divergences lead
            // to creation, only the last one is checked after the commit.
            AbastecimentoPendente registroInclusaoManutencaoBico = null;
            double quantidadeDescontinuavel = 0;

            if (abastecimentosComDivergenciaEncerrantes.Count() > 0)
            {
                List<ComandoBD> comandos = new List<ComandoBD>();

                foreach (AbastecimentoPendente abstPend in abastecimentosComDivergenciaEncerrantes.Values)
                {
                    // Loads the record again by its Id. The loaded object, not the dictionary
                    // entry, is what gets updated and queued.
                    AbastecimentoPendente abs = Abastecimento.RecuperarPorId(abstPend.Id);
                    // The previous pending fueling has the largest Id below this one for the same
                    // nozzle. The automation record is the one with the largest
                    // IdAbastecimentoPendente below it.
                    AbastecimentoPendente abastecimentoAnterior = ObterAbastecimentoPendenteAnteriorDivergente(abs, sessao);
                    AbastecimentoAutomacao abastAutomAnterior = ObterAbastecimentoAutomacaoAnteriorDivergente(abs, sessao);

                    // With no earlier reading to compare against, there is no gap to judge. The
                    // flag is cleared and saved at once, outside the transaction batch.
                    if (abastecimentoAnterior == null && abastAutomAnterior == null)
                    {
                        //Não era o provisório casual e não há abastecimento anterior a esse.
                        //Situação de provisório verdadeiro
                        //Situação de incomum de autorização de preço que não bloqueia bico
                        abs.DivergenciaEncerranteDetectada = false;
                        DAO.Salvar(abs);
                        continue;
                    }

                    double encerranteAnterior;

                    // When both earlier records exist, the more recent one wins. Example: pending
                    // Id 120 against automation IdAbastecimentoPendente 118 uses the pending
                    // record's final reading, and at 118 against 121 the automation reading is
                    // used instead.
                    if (abastecimentoAnterior != null && abastAutomAnterior == null)
                    {
                        encerranteAnterior = abastecimentoAnterior.EncerranteFinal;
                    }
                    else if (abastecimentoAnterior == null && abastAutomAnterior != null)
                    {
                        encerranteAnterior = abastAutomAnterior.EncerranteFinal;
                    }
                    else if (abastecimentoAnterior.Id > abastAutomAnterior.IdAbastecimentoPendente)
                    {
                        encerranteAnterior = abastecimentoAnterior.EncerranteFinal;
                    }
                    else
                    {
                        encerranteAnterior = abastAutomAnterior.EncerranteFinal;
                    }

                    // Example: previous final 1000.000 and current initial 1012.345 give 12.345,
                    // rounded to the nozzle's decimal places. A negative result means the reading
                    // went backwards.
                    double encerranteAtualPosteriorDivergencia = abs.EncerranteInicial;
                    quantidadeDescontinuavel = Math.Round(encerranteAtualPosteriorDivergencia - encerranteAnterior, abs.Bico.NumeroCasasDecimaisEncerrante);

                    //Algumas situações podem registrar uma divergência com a quantidade pequena - ex: 0.001 litros
                    if (Math.Abs(quantidadeDescontinuavel) > 0.05)
                    {
                        //INICIO - INSERÇÃO DE INTERVENÇÃO 
                        //ATENÇÃO: A condição abaixo permite descontinuidade para mais e para menos desde que abaixo do símulo. A simpel substituição pela condição abaixo 
                        //facilitará inclusões de descontinuidades o que afronta a determinação fiscal. São inclusões de descontinuidades, principalmente, para mais 
                        //que os donos dos postos desejam. Tendo em vista que com as manutenções de encerrantes anteriores haviam inclusões de descontinuidades que 
                        //afrontaram regras fiscais.
                        if (quantidadeDescontinuavel < 0 || quantidadeDescontinuavel > Util.ToDouble(LeituraPerfis.LerValorPerfilBico(PerfisLogicos.VendaMaximaBicoTurno, abs.Bico.Id) ?? ""))
                        {
                            // While a fiscal receipt is open the discontinuity cannot be
                            // registered. The user is told to start a new sale and the sale is
                            // blocked.
                            if (PDV.VendaAtual != null && PDV.VendaAtual.Iniciada)
                            {
                                //O alerta deve orientar o usuário a imprimir um abastecimento, pois com a venda atual aberta não será possível registrar a descontinuidade.
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Foi detectada uma divergência (descontinuidade) no encerrante do bico " + abs.Bico.Id.ToString() + ". De acordo com a legislação vigente, não será permitida a venda de nenhum abastecimento desse bico até que seja feito o registro que justifique essa divergência." +
                                    "\r\n\r\nPorém, esse registro não pode ser feito enquanto existe um cupom fiscal aberto. Para regularizar a situação, inicie uma nova venda com um abastecimento do bico " + abs.Bico.Id.ToString() + "."
                                    , TiposMensagem.Atencao);
                                // Returning here leaves the queued commands unexecuted, so no flag
                                // cleared in the queue this call is committed. Records already
                                // saved directly by DAO.Salvar stay saved.
                                return true;
                            }
                            else if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO! Foi detectada uma divergência (descontinuidade) no encerrante do bico " + abs.Bico.Id.ToString() + ". De acordo com a legislação vigente, não será permitida a venda de nenhum abastecimento desse bico até que seja feito o registro que justifique essa divergência." +
                                "\r\n\r\nDeseja fazer esse registro agora?", TiposMensagem.Atencao))
                            {
                                // Declining to register blocks the sale, and the fueling stays
                                // flagged.
                                return true;
                            }
                            else if (!verificarManutencaoCriada(RegistrarDescontinuidadeEncerrante(abs.Bico, encerranteAnterior, encerranteAtualPosteriorDivergencia, true, true)))
                            {
                                // Blocks unless verificarManutencaoCriada confirms the maintenance
                                // screen reported a created record. A null or cancelled return
                                // also blocks.
                                return true;
                            }
                        }
                        else if (quantidadeDescontinuavel > 0.05)
                        {
                            // This branch is reached only for gaps above 0.05 that are within the
                            // profile maximum. Only these can be accepted as a real fueling.
                            if (PDV.VendaAtual != null && PDV.VendaAtual.Iniciada)
                            {
                                //O alerta deve orientar o usuário a imprimir um abastecimento, pois com a venda atual aberta não será possível registrar a descontinuidade.
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Foi detectada uma divergência (descontinuidade) no encerrante do bico " + abs.Bico.Id.ToString() + ". De acordo com a legislação vigente, não será permitida a venda de nenhum abastecimento desse bico até que seja feito o registro que justifique essa divergência." +
                                    "\r\n\r\nPorém, esse registro não pode ser feito enquanto existe um cupom fiscal aberto. Para regularizar a situação, inicie uma nova venda com um abastecimento do bico " + abs.Bico.Id.ToString() + "."
                                    , TiposMensagem.Atencao);
                                return true;
                            }
                            else
                            {
                                // The message shows the gap with the default double formatting,
                                // such as 12.345, before offering the three choices.
                                string mensagem = "ATENÇÃO! " +
                                  "Foi detectada uma divergência (descontinuidade) no encerrante do bico " + abs.Bico.Id.ToString() + ". " +
                                  "De acordo com a legislação vigente, não será permitida a venda de nenhum abastecimento desse bico até que essa divergência seja justificada." +
                                  "\r\n\r\nSe realmente foi realizado um abastecimento válido de " + quantidadeDescontinuavel.ToString() + " litros, clique em \"Criar Abastec.\" para que esse abastecimento seja criado no sistema." +
                                  " \r\n\r\nCaso contrário, clique em \"Registrar Descont.\" para registrar a ocorrência que causou a descontinuidade no encerrante." +
                                  "\r\n\r\nOu clique em \"Cancelar\" para abortar a venda desse abastecimento. Nesse caso, qualquer venda de abastecimento desse bico ficará bloqueada até que essa divergência seja justificada.";

                                // Button Id values 1, 2 and 3 are the numbers the dialog returns
                                // and the branches below test.
                                List<CaracteristicasBotao> botoes = new List<CaracteristicasBotao>();
                                botoes.Add(new CaracteristicasBotao() { Id = 1, Caption = "Criar Abastec.", TeclaAtalho = Key.F1, LarguraBotao = 200 });
                                botoes.Add(new CaracteristicasBotao() { Id = 2, Caption = "Registrar Descont.", TeclaAtalho = Key.F2, LarguraBotao = 200 });
                                botoes.Add(new CaracteristicasBotao() { Id = 3, Caption = "Cancelar", TeclaAtalho = Key.Escape, LarguraBotao = 120, NomeArquivoImagem = "Cancelar48.png" });

                                // Any value other than 1 or 2, including Escape on Cancelar, takes
                                // the final branch and blocks the sale.
                                int escolhaAbastecimentoDescontinuidade = CacheDados.ComunicacaoUsuario.ApresentarMensagemTresBotoesPersonalizados("Divergência de Encerrantes", mensagem, TiposMensagem.Duvida, false, botoes);

                                // Option 1 builds a new fueling that covers exactly the gap. It
                                // runs from the previous final reading to the divergent fueling's
                                // initial reading, at the divergent fueling's unit price.
                                if (escolhaAbastecimentoDescontinuidade == 1) // Se o usuário incluiu um abastecimento.
                                {
                                    //Tratar esse abastecimento
                                    registroInclusaoManutencaoBico = new AbastecimentoPendente();
                                    registroInclusaoManutencaoBico.DataHora = DateTime.Now;
                                    registroInclusaoManutencaoBico.DataHoraAutomacao = DateTime.Now;
                                    registroInclusaoManutencaoBico.EncerranteInicial = encerranteAnterior;
                                    registroInclusaoManutencaoBico.EncerranteFinal = encerranteAtualPosteriorDivergencia;
                                    registroInclusaoManutencaoBico.Quantidade = quantidadeDescontinuavel;
                                    registroInclusaoManutencaoBico.PrecoUnitario = abs.PrecoUnitario;
                                    // The total follows the same rounding setting used for fueling
                                    // sale items.
                                    registroInclusaoManutencaoBico.ValorTotal = Venda.CalcularValorTotalItem(quantidadeDescontinuavel, abs.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.ABASTECIMENTO));
                                    registroInclusaoManutencaoBico.NumeroPDV = 0;
                                    registroInclusaoManutencaoBico.Situacao = SituacoesAbastecimentoPendente.Normal;
                                    registroInclusaoManutencaoBico.IdVenda = 0;
                                    registroInclusaoManutencaoBico.PercentualDescontoAcrescimo = 0;
                                    registroInclusaoManutencaoBico.ManutencaoBicoDetectada = TiposManutencaoBicoDetectada.Nenhum;
                                    registroInclusaoManutencaoBico.Bico = abs.Bico;
                                    registroInclusaoManutencaoBico.Combustivel = abs.Combustivel;

                                    registroInclusaoManutencaoBico.ValorDescontoAcrescimo = 0;
                                    registroInclusaoManutencaoBico.DivergenciaEncerranteDetectada = false;
                                    // The created fueling must not move the nozzle's last reading.
                                    // The reading is already past this range, because the
                                    // divergent fueling starts where the new one ends.
                                    registroInclusaoManutencaoBico.NaoAtualizarUltimoEncerrante = true;
                                    // The confirmation text needs Bico and Combustivel set first.
                                    // It shows nozzle, fuel, quantity, unit and total in currency
                                    // format.
                                    string textoItensAbastecimentos = string.Format("Bico {0} ({1}) - {2} {3} - {4}", registroInclusaoManutencaoBico.Bico.Id, registroInclusaoManutencaoBico.Combustivel.Descricao, registroInclusaoManutencaoBico.Quantidade, registroInclusaoManutencaoBico.SiglaUnidadeMedida, registroInclusaoManutencaoBico.ValorTotal.ToString("c"));
                                    string mensagemConfirmacaoInclaoAbast = "Confirma a criação do abastecimento abaixo?" +
                                                              "\r\n\r\n" +
                                                              textoItensAbastecimentos;

                                    // A "no" here blocks the sale without inserting anything.
                                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemConfirmacaoInclaoAbast, TiposMensagem.Duvida))
                                    {
                                        return true;
                                    }

                                    // The insert is only queued. It runs together with the flag
                                    // updates in the transaction below.
                                    comandos.Add(new ComandoBD(registroInclusaoManutencaoBico, TipoComandoBD.Inserir));
                                }
                                else if (escolhaAbastecimentoDescontinuidade == 2) // Se o usuário escolheu manutenção
                                {
                                    // Option 2 registers a discontinuity with both readings
                                    // prefilled and locked. The sale is blocked unless the
                                    // maintenance screen reports a created record.
                                    if (!verificarManutencaoCriada(RegistrarDescontinuidadeEncerrante(abs.Bico, encerranteAnterior, encerranteAtualPosteriorDivergencia, true, true)))
                                    {
                                        return true;
                                    }
                                }
                                else // Se o usuáro não escolheu nenhuma opção
                                {
                                    return true;
                                }
                            }

                        }
                        //FIM - INSERÇÃO DE INTERVENÇÃO 

                        //Vale setarmos a propriedade "DivergenciaEncerranteDetectada" será atualizada para false para todos os abastecimentos desse bico mesmo em caso de cancelamento da venda.
                    }
                    //Também atualizamos "DivergenciaEncerranteDetectada" para false caso não tenhamos nenhuma divergência acima de 50 mililitros.
                    abs.DivergenciaEncerranteDetectada = false;
                    // Reached for gaps of 0.05 or less, and for gaps that were justified. The
                    // cleared flag is queued for the one transaction below.
                    comandos.Add(new ComandoBD(abs, TipoComandoBD.Atualizar));
                }

                //Salvar as alterações e caso de não continuar o abastecimento rollback.
                try
                {
                    // All queued inserts and updates for this call are committed together.
                    DAO.ExecutarComandosTransacionados(comandos);


                    // An Id above zero is taken as the sign that the insert assigned the created
                    // fueling an id.
                    if (registroInclusaoManutencaoBico != null && registroInclusaoManutencaoBico.Id > 0)
                    {
                        // Reads the last reading fresh, with the session cleared, after the
                        // commit.
                        UltimoEncerranteBico uleb = RecuperarUltimoEncerranteBico(registroInclusaoManutencaoBico.Bico.Id);

                        //Corrigimos um erro onde quando ocorra inserção de encerrante estava causando duas descontinuidades.
                        if (uleb != null && uleb.IdUltimoAbastecimentoRecebidoAutomacao < registroInclusaoManutencaoBico.Id)
                        {
                            uleb.IdUltimoAbastecimentoRecebidoAutomacao = registroInclusaoManutencaoBico.Id;
                            DAO.Salvar(uleb);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure in the commit or the reading update is logged, shown to the
                    // user, and blocks the sale.
                    string mensagem = "ATENÇÃO! Houve um erro no tratamento da divergência no encerrante!\r\nPor favor, reinicie o sistema e tente novamente. Se o erro persistir, entre em contato com o suporte técnico.";
                    Util.GerarLog(TiposLog.Erro, "ERRO: " + mensagem + " - " + Util.GetExceptionDetails(e));
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Erro);
                    return true;
                }


            }

            // Reached when nothing was flagged or every divergence was resolved and committed.
            return false;
        }

        /// <summary>
        /// Returns the nozzle's shift reading for the latest date and shift strictly before the
        /// given one. Example: for D shift 1 it picks the highest shift on the latest earlier date,
        /// and null when none exists.
        /// </summary>
        public static EncerranteTurno ObterEncerranteTurnoAnterior(Data.Bico bico, DateTime dataMovimento, short turnoMovimento, ISession sessao)
        {
            return sessao.QueryOver<EncerranteTurno>().Where(e => (e.DataMovimento < dataMovimento || ((e.DataMovimento == dataMovimento) && (e.Turno < turnoMovimento))) && e.Bico == bico)
                                                      .OrderBy(e => e.DataMovimento).Desc.OrderBy(e => e.Turno).Desc
                                                      .Take(1).SingleOrDefault();
        }

        /// <summary>
        /// Returns 0 for a missing or unsaved cash session, and 0 when no matching shift reading
        /// exists.
        /// </summary>
        public static int ObterIdUltimoAbastecimentoBicoTurnoAnterior(Data.Bico bico, Caixa caixaBase, ISession sessao)
        {
            if (caixaBase == null || caixaBase.Id < 1)
                return 0;
            else if (caixaBase.Status == TiposStatusCaixa.Finalizado)
            {
                // For a finalized cash session, the id comes from the newest shift reading
                // strictly before that session's date and shift.
                return sessao.QueryOver<EncerranteTurno>().Where(e => (e.DataMovimento < caixaBase.DataMovimento || ((e.DataMovimento == caixaBase.DataMovimento) && (e.Turno < caixaBase.Turno))) && e.Bico == bico)
                .OrderBy(e => e.DataMovimento).Desc.OrderBy(e => e.Turno).Desc
                .Select(e => e.IdUltimoAbastecimentoRecebidoAutomacao).Take(1).SingleOrDefault<int?>().GetValueOrDefault();
            }
            // For a session that is not finalized, the id comes from the reading of that same date
            // and shift.
            return sessao.QueryOver<EncerranteTurno>().Where(e => e.DataMovimento == caixaBase.DataMovimento && e.Turno == caixaBase.Turno && e.Bico == bico).Select(e => e.IdUltimoAbastecimentoRecebidoAutomacao).Take(1).SingleOrDefault<int?>().GetValueOrDefault();
        }

        /// <summary>
        /// Uses the same strictly-earlier condition as the finalized branch of the method above.
        /// The result is the id from the newest shift before the given date and shift, or 0.
        /// </summary>
        public static int ObterIdUltimoAbastecimentoBicoTurnoAtual(Data.Bico bico, DateTime dataMovimento, short turnoMovimento, ISession sessao)
        {
            return sessao.QueryOver<EncerranteTurno>()
                                                      .Where(e => (e.DataMovimento < dataMovimento || ((e.DataMovimento == dataMovimento) && (e.Turno < turnoMovimento))) && e.Bico == bico)
                                                      .OrderBy(e => e.DataMovimento).Desc.OrderBy(e => e.Turno).Desc
                                                      .Select(e => e.IdUltimoAbastecimentoRecebidoAutomacao)
                                                      .Take(1).SingleOrDefault<int?>().GetValueOrDefault();
        }

        /// <summary>
        /// Keys: Ids dos abastecimentos
        /// Values: Abastecimentos
        /// O dicionário devolvera todos os abastecimentos em divergência dos bicos selecionados
        /// </summary>
        private static Dictionary<int, AbastecimentoPendente> obterDicionarioAbastecimentosComDivergenciaEncerrantes(IList<AbastecimentoPendente> pAbastecimentosPendentesSelecionados, List<Data.Bico> bicosSelecionados)
        {
            // Keys are fueling Ids. ContainsKey guards keep each fueling once even when it is both
            // cached and selected.
            Dictionary<int, AbastecimentoPendente> listaRetorno = new Dictionary<int, AbastecimentoPendente>();

            foreach (Data.Bico bico in bicosSelecionados)
            {
                List<AbastecimentoPendente> abastecimentos = new List<AbastecimentoPendente>();

                // Only fuelings already in CacheDados.ListaAbastecimentos are checked here,
                // filtered by the divergence flag and the nozzle Id.
                abastecimentos.AddRange(
                    CacheDados.ListaAbastecimentos.Where(a => a.DivergenciaEncerranteDetectada 
                                                                && a.Bico.Id == bico.Id).ToList()
                    );
                
                foreach (AbastecimentoPendente registroAbst in abastecimentos)
                {
                    if (!listaRetorno.ContainsKey(registroAbst.Id))
                        listaRetorno.Add(registroAbst.Id, registroAbst);
                }
            }

            // Selected fuelings that are flagged are added as well, in case they are not in the
            // cache.
            foreach (AbastecimentoPendente registroAbst in pAbastecimentosPendentesSelecionados)
            {
                if (registroAbst.DivergenciaEncerranteDetectada && !listaRetorno.ContainsKey(registroAbst.Id))
                    listaRetorno.Add(registroAbst.Id, registroAbst);
            }

            return listaRetorno;
        }

        /// <summary>
        /// True only when the result was not cancelled and its Conteudo is an object array whose
        /// first element's text is "MANUTENCAO CRIADA". Null, cancel and any other content give
        /// false.
        /// </summary>
        private static bool verificarManutencaoCriada(RetornoComunicacaoUsuario retornoCricaoDivergencia)
        {
            if (retornoCricaoDivergencia == null || retornoCricaoDivergencia.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
            {
                return false;
            }
            object[] retorno = (retornoCricaoDivergencia.Conteudo as object[]);
            // IsNullOrEmpty is checked before retorno[0] is read, so an empty array gives false
            // instead of an index error.
            if (retorno != null && !Util.IsNullOrEmpty(retorno) && retorno[0].ToString() == "MANUTENCAO CRIADA")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same nozzle, Id strictly lower, highest first, one row. The result is null when this is
        /// the nozzle's first pending fueling.
        /// </summary>
        private static AbastecimentoPendente ObterAbastecimentoPendenteAnteriorDivergente(AbastecimentoPendente abastecimentoDivergente, ISession sessao)
        {
            return
                sessao.CreateCriteria<AbastecimentoPendente>()
                .Add(Restrictions.Eq("Bico.Id", abastecimentoDivergente.Bico.Id))
                .Add(Restrictions.Lt("Id", abastecimentoDivergente.Id))
                .AddOrder(Property.ForName("Id").Desc())
                .SetMaxResults(1).UniqueResult<AbastecimentoPendente>();
        }

        /// <summary>
        /// Matches automation records through IdAbastecimentoPendente, not their own Id, so they
        /// line up with the pending fueling's Id.
        /// </summary>
        private static AbastecimentoAutomacao ObterAbastecimentoAutomacaoAnteriorDivergente(AbastecimentoPendente abastecimentoDivergente, ISession sessao)
        {
            return
                sessao.CreateCriteria<AbastecimentoAutomacao>()
                .Add(Restrictions.Eq("Bico.Id", abastecimentoDivergente.Bico.Id))
                .Add(Restrictions.Lt("IdAbastecimentoPendente", abastecimentoDivergente.Id))
                .AddOrder(Property.ForName("IdAbastecimentoPendente").Desc())
                .SetMaxResults(1).UniqueResult<AbastecimentoAutomacao>();
        }

        /// <summary>
        /// Starts the manual registration with no nozzle, -1 for both readings and nothing locked.
        /// This call is not tied to a detected divergence.
        /// </summary>
        public static Data.Interfaces.RetornoComunicacaoUsuario RegistrarDescontinuidadeEncerrante()
        {
            return RegistrarDescontinuidadeEncerrante(null, -1, -1, false, false);
        }

        /// <summary>
        /// Returns the maintenance screen's result, or null when a precondition stops the flow. The
        /// checks apply only in the national version and only when no divergence forced the
        /// registration. They require that no nozzle is offline, that a supervisor authorizes, and
        /// that pending fuelings are printed.
        /// </summary>
        public static Data.Interfaces.RetornoComunicacaoUsuario RegistrarDescontinuidadeEncerrante(Data.Bico bico, double encerranteAnteriorOcorrencia, double encerrantePosteriorOcorrencia, bool bloquearEncerrantesInclusao, bool registroDescontinuidadeNecessarioDevidoDivergenciaDetectadaEncerrantes)
        {
            Usuario usuarioAutorizados = null;
            //O RFI não nos indicou quem deve preencher isso - se um gerente ou algum a níve de supervisor ou mesmo  alguém com menor acesso.
            //Apenas nos exigiu que o PAF tenha esse recurso nas duas vesões do PAF: Bloqueio por Aut. Preço e Bloqueio por Encerrante).
            if (Sistema.VersaoClientePadraoNacional && !registroDescontinuidadeNecessarioDevidoDivergenciaDetectadaEncerrantes)
            {
                // False means every record still without a return is included, whatever its
                // status.
                List<VerificacaoBicoOffline> vbos = Bico.RecuperarVerificacoesBicosOffline(false);

                if (!Util.IsNullOrEmpty(vbos))
                {
                    List<string> bicostLst = new List<string>();
                    foreach (VerificacaoBicoOffline vbo in vbos)
                    {
                        // Shows nozzle ids with two digits, such as "Bico 07".
                        bicostLst.Add(string.Format("Bico {0:00}", vbo.Bico.Id));
                    }
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Para registrar a descontinuidade do encerrante, não pode haver nenhum bico sem comunicação. Atualmente os bicos abaixo estão sem comunicação. Resolva o problema antes de registrar a descontinuidade."
                                                         + "\r\n\r\n" +  string.Join("\r\n", bicostLst), TiposMensagem.Atencao);
                    return null;
                }

                // The supervisor found here is passed to the maintenance screen. A cancelled or
                // failed authorization returns null.
                usuarioAutorizados = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Descontinuidade do Encerrante",
                                                                                                  PapeisUsuario.Supervisor);
                if (usuarioAutorizados == null)
                {
                    return null;
                }

                // The authorization is audited before the pending fuelings are printed, so it is
                // recorded even if the printing step is declined or fails.
                Auditoria.Registrar("Registro de descontinuidade de encerrante autorizado", OperacoesTrilhaAuditoria.AutorizacaoOperacao, usuarioAutorizados.Id);

                List<AbastecimentoPendente> abastecimento = Abastecimento.RecuperarListaAbastecimentosPendentes(true);
                
                // With this special feature on, fuelings of nozzles that have an unresolved
                // divergence are filtered out before printing, through
                // Abastecimento.FiltrarAbastecimentosBicosSemDivergenciaEncerrante.
                if (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ReinicioEncerrantePostoComum))
                    abastecimento = Abastecimento.FiltrarAbastecimentosBicosSemDivergenciaEncerrante(abastecimento);

                if (!Util.IsNullOrEmpty(abastecimento))
                {
                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
                        "ATENÇÃO! Para registrar a descontinuidade do encerrante, todos os abastecimentos pendentes serão baixados (todos os cupons fiscais serão impressos)." +
                        "\r\n\r\nTem certeza que deseja fazer isso agora?", TiposMensagem.Atencao))
                    {
                        return null;
                    }
                    // If printing the pending receipts fails, the registration is abandoned and
                    // null is returned.
                    if (!Abastecimento.ImprimirCuponsAbastecimentosPendentesPAFECF(abastecimento))
                    {
                        return null;
                    }
                }
            }
            // Outside the national version, or when forced by a divergence, the screen opens
            // directly with no authorized user.
            return CacheDados.ComunicacaoUsuario.ApresentarTelaManutencaoBico(bico, -1, -1, encerranteAnteriorOcorrencia, encerrantePosteriorOcorrencia, bloquearEncerrantesInclusao, registroDescontinuidadeNecessarioDevidoDivergenciaDetectadaEncerrantes, usuarioAutorizados);
        }

        /// <summary>
        /// Ensures every active, terminal-available nozzle has a meter-control row, in the national
        /// version only. Outside it, or with no nozzles, it returns null.
        /// </summary>
        public static List<ControleEncerrantesPAF> VerificarPreenchimentoControleEncerrantesPAFECF()
        {
            if (!Sistema.VersaoClientePadraoNacional)
            {
                return null;
            }
            // The light projected nozzles are enough here, because only Bico and Id are read from
            // them.
            List<Data.Bico> bicos = RecuperarTodos(false);
            if (Util.IsNullOrEmpty(bicos))
                return null;
            List<ControleEncerrantesPAF> controlesEncerrantesPAF = DAO.RecuperarLista<ControleEncerrantesPAF>(null, null);
            List<UltimoEncerranteBico> ultimosEncerrantesBicos = DAO.RecuperarLista<UltimoEncerranteBico>(null, null);
            // A null readings list becomes an empty one, so the lookups in the overload do not
            // fail.
            if (ultimosEncerrantesBicos == null)
                ultimosEncerrantesBicos = new List<UltimoEncerranteBico>();

            return VerificarPreenchimentoControleEncerrantesPAFECF(bicos, controlesEncerrantesPAF, ultimosEncerrantesBicos);
        }

        /// <summary>
        /// Returns the given control list with a new row appended for each nozzle that had none.
        /// The new rows are inserted in one transaction. Outside the national version, or with no
        /// nozzles, the input is returned unchanged, possibly null.
        /// </summary>
        public static List<ControleEncerrantesPAF> VerificarPreenchimentoControleEncerrantesPAFECF(List<Data.Bico> bicos, List<ControleEncerrantesPAF> controlesEncerrantesPAF, List<UltimoEncerranteBico> ultimosEncerrantesBicos)
        {
            if (!Sistema.VersaoClientePadraoNacional)
                return controlesEncerrantesPAF;

            if (Util.IsNullOrEmpty(bicos))
                return controlesEncerrantesPAF;

            if (controlesEncerrantesPAF == null)
                controlesEncerrantesPAF = new List<ControleEncerrantesPAF>();

            List<Data.Bico> bicosVerificar = new List<Data.Bico>();

            foreach (Data.Bico bicoVerificar in bicos)
            {
                // A nozzle counts as covered when any control row refers to its Id. Rows with a
                // null Bico are ignored.
                if (controlesEncerrantesPAF.FirstOrDefault(c => c.Bico != null && c.Bico.Id == bicoVerificar.Id) == null)
                {
                    bicosVerificar.Add(bicoVerificar);
                }
            }
            if (Util.IsNullOrEmpty(bicosVerificar))
            {
                return controlesEncerrantesPAF;
            }

            // The automation readings are fetched at most once, and only if some nozzle lacks a
            // stored last reading.
            bool bicosAutomacaoConsultados = false;
            List<EncerranteAtualBico> encerrantesBicosAutomacao = null;
            List<ComandoBD> comandos = new List<ComandoBD>();

            foreach (Data.Bico bicoVerificar in bicosVerificar)
            {
                ControleEncerrantesPAF cep = new ControleEncerrantesPAF();
                cep.Bico = bicoVerificar;
                // Falls back to 0 when neither a stored last reading nor an automation reading
                // exists for the nozzle.
                cep.Encerrante = 0;
                UltimoEncerranteBico uleb = ultimosEncerrantesBicos.FirstOrDefault(u => u.Bico != null && u.Bico.Id == bicoVerificar.Id);

                if (uleb != null)
                {
                    // The stored last reading takes priority over the live automation reading.
                    cep.Encerrante = uleb.UltimoEncerrante;
                }
                else
                {
                    if (!bicosAutomacaoConsultados)
                    {
                        // A null automation result becomes an empty list, so the remaining nozzles
                        // keep the value 0.
                        encerrantesBicosAutomacao = Abastecimento.LerEncerrantesBicosAutomacao();
                        if (encerrantesBicosAutomacao == null)
                        {
                            encerrantesBicosAutomacao = new List<EncerranteAtualBico>();
                        }
                        bicosAutomacaoConsultados = true;
                    }

                    EncerranteAtualBico eabAutom = encerrantesBicosAutomacao.FirstOrDefault(e => e.Bico != null && e.Bico.Id == bicoVerificar.Id);
                    if (eabAutom != null)
                    {
                        cep.Encerrante = eabAutom.Encerrante;
                    }
                }
                comandos.Add(new ComandoBD(cep, TipoComandoBD.Inserir));
                // The new row is added to the returned list before the commit. If the commit
                // throws, the exception reaches the caller.
                controlesEncerrantesPAF.Add(cep);
            }

            // All new control rows are inserted in one transaction.
            DAO.ExecutarComandosTransacionados(comandos);

            return controlesEncerrantesPAF;
        }

        //Boolean: atualizarApenasSeNovoEncerranteMaior parâmetro que deve ser igual a FALSE nos cenários onde a mudança INTENCIONAL do encerrante
        //esteja utilizando essa rotina. 
        public static void PrepararComandoAtualizacaoUltimoEncerranteBico(Data.Bico bico, double novoEncerrante, 
                                                                          bool atualizarApenasSeNovoEncerranteMaior, ref List<ComandoBD> comandos)
        {
            // Re-reads the last reading with the session cleared, so the comparison uses the
            // stored value.
            UltimoEncerranteBico leitura = RecuperarUltimoEncerranteBico(bico.Id);
            if (leitura == null)
            {
                // A new reading row gets the current time as DataHoraUltimoEncerrante. An existing
                // row keeps its time even when its value changes.
                leitura = new UltimoEncerranteBico();
                leitura.Bico = bico;
                leitura.DataHoraUltimoEncerrante = DateTime.Now;
            }
            else if (atualizarApenasSeNovoEncerranteMaior && novoEncerrante <= leitura.UltimoEncerrante)
            {
                return;
            }
            leitura.UltimoEncerrante = novoEncerrante;
            // Only queues the insert or update. The caller must run the command list for the
            // change to be saved.
            comandos.Add(new ComandoBD(leitura, TipoComandoBD.InserirOuAtualizar));
        }

        /// <summary>
        /// True when the fiscal setting for computing readings without automation is on, and either
        /// the site uses no pump automation or this nozzle is flagged BicoFora.
        /// </summary>
        public static bool VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacaoBicoEspecifico(Data.Bico bico)
        {
            return Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao() && (!Sistema.UtilizaAutomacaoBombas || bico.BicoFora);
        }
    }
}
