/*
 * Wraps NHibernate sessions for the rest of the program: it reads entities by criteria or id,
 * saves, updates and deletes them as ComandoBD batches inside a transaction, and runs raw SQL.
 * Transactions work in one of two modes chosen by
 * Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread: one transaction per managed thread,
 * or a single shared transaction that other threads poll for until it is released.
 * ExecutarComandosTransacionados is the central write path: it may clear the session, obtains the
 * transaction, sends each command through ExecutarComandoComTratamentoHashCodesPAFECF, calls
 * Fiscal.AtualizarControleAlteracaoDados, and then commits or rolls back. When
 * CacheDados.ExecutandoAplicativoPDA is set, the commands are first converted by PreConta, and the
 * generated ids are copied back onto the original objects after the commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using NHibernate;
using NHibernate.Impl;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Data;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Static, so every caller in the process shares the transaction state held in the fields
    /// below.
    /// </summary>
    public static partial class DAO
    {
        /// <summary>
        /// Per-thread transactions keyed by ManagedThreadId, used only in per-thread mode. The
        /// transacao setter creates the dictionary on first use, and a finished transaction leaves
        /// its key in place with a null value instead of removing it.
        /// </summary>
        private static Dictionary<int, ITransaction> transacoesPorThread = null;
        /// <summary>
        /// Guards every access to transacoesPorThread.
        /// </summary>
        private static object lockTransacoesPorThread = new object();
        /// <summary>
        /// The shared transaction in single mode. A non-null value means some thread owns it, and
        /// that is the condition that waiting threads poll on.
        /// </summary>
        private static ITransaction transacaoUnica = null;
        /// <summary>
        /// Makes threads that want the shared transaction queue behind each other inside
        /// ObterTransacao.
        /// </summary>
        private static object lockObject = new object();
        /// <summary>
        /// A separate lock for finishing, so the owning thread can release the transaction while
        /// another thread holds lockObject and waits.
        /// </summary>
        private static object lockObject2 = new object();
        /// <summary>
        /// ManagedThreadId of the thread that began the shared transaction, or 0 when there is
        /// none. It lets the owner call ObterTransacao again without blocking on itself.
        /// </summary>
        private static int idThreadUtilizandoTransacao = 0;

        /// <summary>
        /// Sends every read and write to either the per-thread dictionary or the shared field. The
        /// mode flag is read on each access, so the store that is used follows the flag's current
        /// value.
        /// </summary>
        private static ITransaction transacao
        {
            get 
            {
                if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                {
                    int idThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
                    // A thread with no entry gets null, which the rest of the class reads as
                    // having no transaction.
                    lock (lockTransacoesPorThread)
                    {
                        if (transacoesPorThread != null && transacoesPorThread.ContainsKey(idThread))
                            return transacoesPorThread[idThread];
                        else
                            return null;
                    }
                }
                else
                    return transacaoUnica;
            }
            set 
            {
                if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                {
                    int idThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
                    lock (lockTransacoesPorThread)
                    {
                        if (transacoesPorThread == null)
                            transacoesPorThread = new Dictionary<int, ITransaction>();
                        if (transacoesPorThread.ContainsKey(idThread))
                            transacoesPorThread[idThread] = value;
                        else
                            transacoesPorThread.Add(idThread, value);
                    }
                }
                else
                {
                    transacaoUnica = value;
                }
            }
        }

        /// <summary>
        /// Uses the provider's default isolation level.
        /// </summary>
        public static bool ObterTransacao(ISession session)
        {
            return ObterTransacao(session, null);
        }

        /// <summary>
        /// In per-thread mode it always begins a new transaction for the calling thread, replacing
        /// any existing entry, and returns true. In shared mode it returns false when the calling
        /// thread already owns the transaction. Otherwise it waits until the transaction is
        /// released, begins a new one and returns true.
        /// </summary>
        public static bool ObterTransacao(ISession session, IsolationLevel? isolationLevel) 
        {
            if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
            {
                if (isolationLevel == null)
                    transacao = session.BeginTransaction();
                else
                    transacao = session.BeginTransaction((IsolationLevel)isolationLevel);
                // Resets Fiscal's record of inclusions and exclusions, so range tracking starts
                // empty for the new transaction.
                Fiscal.LimparControleInclusoesExclusoesNaTransacaoPorThread();
                return true;
            }
            else
            {
                bool retorno = false;

                // Se a transação foi obtida pela mesma thread, não retornar ela e sim permitir continuar a usando
                if (transacao != null && idThreadUtilizandoTransacao == System.Threading.Thread.CurrentThread.ManagedThreadId)
                    return retorno;

                // Only waiting threads contend for this lock. The owner releases through
                // FinalizarUsoTransacao under lockObject2, so a waiter holding this lock cannot
                // stop that release.
                lock (lockObject)
                {
                    // The thread polls every 5 ms. Because totalSleepTime grows in steps of 5, it
                    // lands exactly on 1000, 2000, 3000 and so on: a log line is written every 200
                    // polls, and at 3000, 6000 and so on DoEvents also runs.
                    int sleepTime = 5;
                    long totalSleepTime = 0;
                    while (transacao != null && idThreadUtilizandoTransacao != System.Threading.Thread.CurrentThread.ManagedThreadId) 
                    {
                        System.Threading.Thread.Sleep(sleepTime);
                        totalSleepTime += sleepTime;
                        if (totalSleepTime % 1000 == 0)
                            Util.GerarLog(TiposLog.Log, String.Format("Thread {0} está aguardando a liberação da transação por {1} milisegundo(s)", Sistema.IsInMainThread ? "principal" : "secundária", totalSleepTime));
                        // Fazer a cada 3 segundos executar o DoEvents() para evitar deadlock na thread que está aguardando a liberação da transação ser obtida, 
                        // enquanto na thread que está liberando a transação utilizar o comando Application.DoEvents(), Thread.Sleep() ou dentro da thread um componente estar chamando o metodo BeginInvoke() para executar a thread principal
                        if (totalSleepTime % 3000 == 0) 
                        {
                            Util.GerarLog(TiposLog.Log, "Vai executar 'Do Events'");
                            // A failure in DoEvents is only logged, and the waiting continues.
                            try 
                            {
                                Util.DoEvents();
                                Util.GerarLog(TiposLog.Log, "Executou 'Do Events' com sucesso");
                            }
                            catch (Exception ex) 
                            {
                                Util.GerarLog(TiposLog.Log, "Falha na execução de 'Do Events': " + Util.GetExceptionDetails(ex));
                            }
                        }
                    }

                    // The total wait is logged only when it went above 50 ms, which means more
                    // than ten polls.
                    if (totalSleepTime > 50)
                        Util.GerarLog(TiposLog.Log, String.Format("Thread {0} esperou a liberação da transação por {1} milisegundo(s)", Sistema.IsInMainThread ? "principal" : "secundária", totalSleepTime));

                    // The loop ends when the slot is free or when this thread already owns it. In
                    // the second case nothing new is begun and retorno stays false.
                    if (transacao == null)
                    {
                        if (isolationLevel == null)
                            transacao = session.BeginTransaction();
                        else
                            transacao = session.BeginTransaction((IsolationLevel)isolationLevel);
                        Fiscal.LimparControleInclusoesExclusoesNaTransacaoPorThread();
                        // Records the owner, so that later calls from this thread return early and
                        // calls from other threads keep waiting.
                        idThreadUtilizandoTransacao = System.Threading.Thread.CurrentThread.ManagedThreadId;
                        retorno = true;
                    }
                }

                return retorno;
            }
        }

        /// <summary>
        /// Finishes whatever transaction is current for the mode. In shared mode, threads that
        /// finish at the same time are serialized by lockObject2.
        /// </summary>
        public static void FinalizarUsoTransacao(bool commit)
        {
            if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
            {
                finalizarUsoTransacao(commit);
            }
            else
            {
                lock (lockObject2)
                {
                    finalizarUsoTransacao(commit);
                }
            }
        }

        /// <summary>
        /// Commits or rolls back, then disposes the transaction and empties its slot. The owner id
        /// and Fiscal's tracking are reset even when there was no transaction, so a second call
        /// only resets them again.
        /// </summary>
        private static void finalizarUsoTransacao(bool commit)
        {
            if (transacao != null)
            {
                if (commit)
                    transacao.Commit();
                else
                {
                    // A failed commit keeps the transaction for the caller's rollback. A failed
                    // rollback is the last step, so the transaction is still disposed and the
                    // slot emptied.
                    try
                    {
                        transacao.Rollback();
                    }
                    catch
                    {
                        transacao.Dispose();
                        transacao = null;
                        throw;
                    }
                }
                transacao.Dispose();
                // Emptying the shared slot is what lets the threads waiting in ObterTransacao
                // continue.
                transacao = null;
            }
            idThreadUtilizandoTransacao = 0;
            Fiscal.LimparControleInclusoesExclusoesNaTransacaoPorThread();
        }

        /// <summary>
        /// Returns the single match or null. NHibernate's UniqueResult throws when the query yields
        /// more than one row.
        /// </summary>
        public static T RecuperarObjetoUnicoComCriteria<T>(ISession sessao, ICriteria criteria) where T : class
        {
            return criteria.UniqueResult<T>();
        }

        /// <summary>
        /// A null result is returned as it is. Any other result is unproxied down to maxDepth
        /// levels.
        /// </summary>
        public static T RecuperarObjetoUnicoComCriteriaEUnproxyTree<T>(ISession sessao, ICriteria criteria, int maxDepth) where T : class
        {
            T retorno = criteria.UniqueResult<T>();
            if (retorno != null)
                retorno = retorno.UnproxyObjectTree(sessao.SessionFactory, maxDepth);
            return retorno;
        }

        /// <summary>
        /// Copies the IList that NHibernate returns into a List, keeping the order.
        /// </summary>
        public static List<T> RecuperarListaObjetosComCriteria<T>(ISession sessao, ICriteria criteria) where T : class
        {
            return criteria.List<T>().ToList<T>();
        }

        /// <summary>
        /// Each result is unproxied separately, and the order of the query results is kept.
        /// </summary>
        public static List<T> RecuperarListaObjetosComCriteriaEUnproxyTree<T>(ISession sessao, ICriteria criteria, int maxDepth) where T : class
        {
            IList<T> lista = criteria.List<T>();
            List<T> retorno = new List<T>();
            foreach (T item in lista)
            {
                T itemUnproxy = null;
                if (lista != null)
                    itemUnproxy = item.UnproxyObjectTree(sessao.SessionFactory, maxDepth);
                retorno.Add(itemUnproxy);
            }
            return retorno;
        }

        /// <summary>
        /// Untyped form for callers that know the entity type only at run time. With null order and
        /// aliases it returns whole entities, unordered and without a row limit.
        /// </summary>
        public static List<Object> RecuperarLista(Type tipoObjeto)
        {
            return RecuperarLista(tipoObjeto, null, null);
        }

        public static List<Object> RecuperarLista(Type tipoObjeto, String order, List<String> aliases)
        {
            return RecuperarLista(tipoObjeto, order, aliases, 0, 0);
        }

        /// <summary>
        /// Builds one criteria. An idMinimo above 0 adds Id &gt;= idMinimo. Aliases project only
        /// those properties, and FullAliasToBeanResultTransformer rebuilds tipoObjeto objects from
        /// them. A non-blank order sorts ascending on that property. A limit from 1 to
        /// Int32.MaxValue - 1 caps the rows. Example: idMinimo 100, limit 50 and order "Id" give at
        /// most 50 rows with Id &gt;= 100, lowest first.
        /// </summary>
        public static List<Object> RecuperarLista(Type tipoObjeto, String order, List<String> aliases, int idMinimo, int qtdMaximaLinhasRetornadas)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria(tipoObjeto);
            if (idMinimo > 0)
                criteria.Add(Restrictions.Ge("Id", idMinimo));
            IList<Object> lista;
            if (!Util.IsNullOrEmpty(aliases))
            {
                List<IProjection> projections = new List<IProjection>();
                foreach (string alias in aliases)
                    projections.Add(Data.Extensions.SetAlias("this." + alias));
                criteria.SetProjection(projections.ToArray());
                criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(tipoObjeto));
            }
            if (!Util.IsNullOrTrimEmpty(order))
                criteria.AddOrder(new Order(order, true)); // Ordem crescente
            if (qtdMaximaLinhasRetornadas > 0 && qtdMaximaLinhasRetornadas < Int32.MaxValue)
                criteria.SetMaxResults(qtdMaximaLinhasRetornadas);

            lista = criteria.List<Object>();
            // No rows gives null, not an empty list, so callers must check for null.
            if (Util.IsNullOrEmpty(lista))
                return null;
            else
                return lista.ToList<Object>();
        }

        public static List<T> RecuperarLista<T>() where T : class
        {
            return RecuperarLista<T>(null, null);
        }

        public static List<T> RecuperarLista<T> (ISession sessao) where T : class
        {
            return RecuperarLista<T>(sessao, null, null, 0, 0);
        }

        public static List<T> RecuperarLista<T>(String order, List<String> aliases) where T : class
        {
            return RecuperarLista<T>(order, aliases, 0, 0);
        }

        public static List<T> RecuperarLista<T>(String order, List<String> aliases, int idMinimo, int qtdMaximaLinhasRetornadas) where T : class
        {
            return RecuperarLista<T>(Sistema.Sessao, order, aliases, idMinimo, qtdMaximaLinhasRetornadas);
        }

        /// <summary>
        /// Same rules as the untyped overload, but on the given session and typed to T.
        /// </summary>
        public static List<T> RecuperarLista<T>(ISession sessao, String order, List<String> aliases, int idMinimo, int qtdMaximaLinhasRetornadas) where T : class
        {
            ICriteria criteria = sessao.CreateCriteria<T>();
            if (idMinimo > 0)
                criteria.Add(Restrictions.Ge("Id", idMinimo));
            IList<T> lista;
            if (!Util.IsNullOrEmpty(aliases))
            {
                List<IProjection> projections = new List<IProjection>();
                foreach (string alias in aliases)
                    projections.Add(Data.Extensions.SetAlias("this." + alias));
                criteria.SetProjection(projections.ToArray());
                criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(T)));
            }
            if (!Util.IsNullOrTrimEmpty(order))
                criteria.AddOrder(new Order(order, true)); // Ordem crescente
            if (qtdMaximaLinhasRetornadas > 0 && qtdMaximaLinhasRetornadas < Int32.MaxValue)
                criteria.SetMaxResults(qtdMaximaLinhasRetornadas);
            
            lista = criteria.List<T>();
            if (Util.IsNullOrEmpty(lista))
                return null;
            else
                return lista.ToList<T>();
        }

        public static T RecuperarUnico<T>(int id) where T : class
        {
            return RecuperarUnico<T>(Sistema.Sessao, id);
        }

        /// <summary>
        /// Looks up by primary key, then unproxies through UnproxyTree at its default depth.
        /// </summary>
        public static T RecuperarUnico<T>(ISession sessao, int id) where T : class
        {
            ICriteria criteria = sessao.CreateCriteria<T>();
            criteria.Add(Restrictions.IdEq(id));

            T retorno = criteria.UniqueResult<T>();
            if (retorno != null)
                retorno = UnproxyTree<T>(sessao, retorno);
            return retorno;
        }

        /// <summary>
        /// Looks up by the IdVendaSmart string property. UniqueResult throws if more than one row
        /// has that value.
        /// </summary>
        public static T RecuperarVendaPeloIdVendaSmart<T>(ISession sessao, String idVendaSmart) where T : class
        {
            ICriteria criteria = sessao.CreateCriteria<T>();
            criteria.Add(Restrictions.Eq("IdVendaSmart", idVendaSmart));

            T retorno = criteria.UniqueResult<T>();
            if (retorno != null)
                retorno = UnproxyTree<T>(sessao, retorno);
            return retorno;
        }

        /// <summary>
        /// Like RecuperarUnico, but returns the entity as NHibernate loaded it, proxies included.
        /// </summary>
        public static T RecuperarUnicoSemUnproxy<T>(ISession sessao, int id) where T : class
        {
            ICriteria criteria = sessao.CreateCriteria<T>();
            criteria.Add(Restrictions.IdEq(id));

            return criteria.UniqueResult<T>();
        }

        public static bool VerificarExistenciaID<T>(int id) where T : class
        {
            return VerificarExistenciaID<T>(Sistema.Sessao, id);
        }

        /// <summary>
        /// The projection returns the id itself, not a count, so the test below is true only when a
        /// row is found and its id is positive.
        /// </summary>
        public static bool VerificarExistenciaID<T>(ISession sessao, int id) where T : class
        {
            ICriteria criteria = sessao.CreateCriteria<T>().  
                Add(Restrictions.IdEq(id)).  
                SetProjection(Projections.Property("Id"));

            int count = criteria.UniqueResult<int>();
            return count > 0;
        }

        public static T UnproxyTree<T>(Object obj) where T : class
        {
            return UnproxyTree<T>(Sistema.Sessao, obj);
        }

        public static T UnproxyTree<T>(ISession sessao, Object obj) where T : class
        {
            return UnproxyTree<T>(sessao, obj, 4); // por enquanto é suficiente
        }

        /// <summary>
        /// Casts obj to T before unproxying, so an object that is not a T throws
        /// InvalidCastException. A null obj gives null.
        /// </summary>
        public static T UnproxyTree<T>(ISession sessao, Object obj, int maxDepth) where T : class
        {
            T retorno = null; 
            if (obj != null)
                retorno = ((T)obj).UnproxyObjectTree(sessao.SessionFactory, maxDepth);
            return retorno;
        }

        public static List<T> UnproxyTreeList<T>(IEnumerable<T> list) where T : class
        {
            return UnproxyTreeList<T>(Sistema.Sessao, list);
        }

        /// <summary>
        /// Uses a fixed depth of 10, deeper than UnproxyTree's default.
        /// </summary>
        public static List<T> UnproxyTreeList<T>(ISession sessao, IEnumerable<T> list) where T : class
        {
            List<T> retorno = new List<T>();
            foreach (var item in list)
            {
                T itemRetorno = null;
                if (list != null)
                    itemRetorno = item.UnproxyObjectTree(sessao.SessionFactory, 10); //por enquanto é suficiente
                retorno.Add(itemRetorno);
            }
            return retorno;
        }

        public static void Salvar(Object obj)
        {
            Salvar(Sistema.Sessao, obj);
        }

        /// <summary>
        /// Even a single save goes through the whole transactional path as a SalvarOuAtualizar
        /// command. That includes session clearing, PDA conversion and hash-code handling.
        /// </summary>
        public static void Salvar(ISession sessao, Object obj)
        {
            List<ComandoBD> comandos = new List<ComandoBD>();
            comandos.Add(new ComandoBD() { Objeto = obj, TipoComando = TipoComandoBD.SalvarOuAtualizar });
            ExecutarComandosTransacionados(comandos, sessao);
        }

        #region ExecutarComandoComTratamentoHashCodesPAFECF

        /// <summary>
        /// Runs one command. Excluir deletes directly. For a save on a tracked table, an id equal
        /// to IdIndicadorInsercao marks a new row: the next generator value is assigned before
        /// saving. When PAFECF applies and row hashing is on, the hash is computed and stored on
        /// the object, and then Save or Update is chosen by inserindo. Otherwise the command type
        /// chooses the call. Finally, insertions, deletions and forced updates are recorded for
        /// range hashing.
        /// </summary>
        public static void ExecutarComandoComTratamentoHashCodesPAFECF(ISession sessao, ComandoBD comandoBD)
        {
            Type tipoObjeto = comandoBD.Objeto.GetType();
            InfoControleAlteracaoDadosTabela infoControleAlteracaoDadosTabela = Fiscal.ObterInformacoesControleAlteracaoDadosTabela(tipoObjeto);
            // Salvar always counts as an insertion. SalvarOuAtualizar counts as one only when the
            // marker id is found below.
            bool inserindo = comandoBD.TipoComando == TipoComandoBD.Salvar;
            // -1 means the id has not been read yet.
            int idAntesInsercao = -1;
            if (comandoBD.TipoComando == TipoComandoBD.Excluir)
                sessao.Delete(comandoBD.Objeto);
            else
            {
                if (infoControleAlteracaoDadosTabela != null && (comandoBD.TipoComando == TipoComandoBD.Salvar || comandoBD.TipoComando == TipoComandoBD.SalvarOuAtualizar))
                {
                    // A null id is read as 0 before it is compared with the marker.
                    idAntesInsercao = (int)(infoControleAlteracaoDadosTabela.PropriedadeId.GetValue(comandoBD.Objeto, null) ?? 0);
                    if (idAntesInsercao == infoControleAlteracaoDadosTabela.IdIndicadorInsercao)
                    {
                        inserindo = true;
                        // Asks for a quantity of 1, so the generator moves forward by one. For
                        // example, a generator at 41 returns 42, which becomes the object's id
                        // before any save.
                        idAntesInsercao = obterProximoIdTabela(sessao, infoControleAlteracaoDadosTabela, 1);
                        infoControleAlteracaoDadosTabela.PropriedadeId.SetValue(comandoBD.Objeto, idAntesInsercao, null);
                    }
                }

                if (CacheDados.UFAdotaPAFECF && infoControleAlteracaoDadosTabela != null && infoControleAlteracaoDadosTabela.CalcularHashCodeLinhaTabela)
                {
                    // The flag is raised only while the hash is computed.
                    Sistema.AtualizandoHashCodeObjeto = true;
                    int hashCode = Fiscal.GerarHashCodePAFECF(comandoBD.Objeto);
                    Sistema.AtualizandoHashCodeObjeto = false;
                    // The hash is written onto the object before the save, so it is stored in the
                    // same row.
                    infoControleAlteracaoDadosTabela.PropriedadeHashCodeLinha.SetValue(comandoBD.Objeto, hashCode, null);

                    // The insert or update choice comes from inserindo rather than from
                    // NHibernate's reading of the id, because the id may already have been set
                    // from the generator.
                    if (inserindo)
                        sessao.Save(comandoBD.Objeto);
                    else
                        sessao.Update(comandoBD.Objeto);
                }
                else
                {
                    if (comandoBD.TipoComando == TipoComandoBD.Salvar)
                        sessao.Save(comandoBD.Objeto);
                    else if (comandoBD.TipoComando == TipoComandoBD.Atualizar)
                        sessao.Update(comandoBD.Objeto);
                    else
                        sessao.SaveOrUpdate(comandoBD.Objeto);
                }
            }

            // Range tracking happens only for insertions, deletions, or commands with
            // ForcarAtualizacaoHashCodeFaixaTabela set. Other updates are not recorded.
            if (CacheDados.UFAdotaPAFECF && infoControleAlteracaoDadosTabela != null && infoControleAlteracaoDadosTabela.CalcularHashCodeFaixaTabela)
            {
                if (inserindo || comandoBD.TipoComando == TipoComandoBD.Excluir || comandoBD.ForcarAtualizacaoHashCodeFaixaTabela)
                {
                    // A deletion or a plain Salvar has not read the id yet, and the marker may
                    // still be there. Reading it now, after the save, picks up the id of the saved
                    // row.
                    if (idAntesInsercao == -1 || idAntesInsercao == infoControleAlteracaoDadosTabela.IdIndicadorInsercao)
                        idAntesInsercao = (int)(infoControleAlteracaoDadosTabela.PropriedadeId.GetValue(comandoBD.Objeto, null) ?? 0);

                    // DateTime.MinValue stands in when the table has no date property or its value
                    // is null.
                    DateTime data = DateTime.MinValue;
                    if (infoControleAlteracaoDadosTabela.PropriedadeData != null)
                        data = (DateTime)(infoControleAlteracaoDadosTabela.PropriedadeData.GetValue(comandoBD.Objeto, null) ?? DateTime.MinValue);

                    Data.ECF ecf = null;
                    if (infoControleAlteracaoDadosTabela.PropriedadeECF != null)
                        ecf = (Data.ECF)infoControleAlteracaoDadosTabela.PropriedadeECF.GetValue(comandoBD.Objeto, null);

                    // Only queues the operation. Fiscal.AtualizarControleAlteracaoDados, called
                    // before the commit in ExecutarComandosTransacionados, applies it, and
                    // beginning or finishing a transaction clears the queue.
                    Fiscal.AdicionarOperacaoAControleInclusoesExclusoesNaTransacaoPorThread(tipoObjeto, infoControleAlteracaoDadosTabela.IdTabela, data, ecf, comandoBD.TipoComando == TipoComandoBD.Excluir ? TiposControleAlteracaoDados.Exclusao : TiposControleAlteracaoDados.Inclusao, idAntesInsercao);
                }
            }
        }

        #endregion
        
        public static void ExecutarComandosTransacionados(List<ComandoBD> comandos)
        {
            ExecutarComandosTransacionados(comandos, Sistema.Sessao, true);
        }

        public static void ExecutarComandosTransacionados(List<ComandoBD> comandos, ISession sessao)
        {
            ExecutarComandosTransacionados(comandos, sessao, true);
        }

        /// <summary>
        /// An empty or null list does nothing. Otherwise, in this order: PDA conversion, optional
        /// clearing of the session, obtaining the transaction, running each command, updating
        /// Fiscal's change control, committing, clearing again, and copying the PDA ids back. Any
        /// exception rolls back and is rethrown. Commit and rollback happen only when this call
        /// began the transaction.
        /// </summary>
        public static void ExecutarComandosTransacionados(List<ComandoBD> comandos, ISession sessao, bool limparSessao)
        {
            if (Util.IsNullOrEmpty(comandos))
                return;

            // The original objects are kept in command order, because the copy-back below pairs
            // them by index with the converted commands.
            List<object> listaJaSalvacaoPDA = new List<object>();
            // Executar a conversão antes de já salvar os dados localmente no PDA
            if (CacheDados.ExecutandoAplicativoPDA)
            {
                foreach (var comando in comandos)
                    listaJaSalvacaoPDA.Add(comando.Objeto);
                // From here on the converted commands are what gets saved, not the sales that were
                // passed in.
                comandos = PreConta.ConverterComandosDAOVendaParaPreConta(comandos);
            }

            // Clearing is skipped while LazyLoad is on; see LimparSessaoAcessoBancoDados.
            if (limparSessao)
                LimparSessaoAcessoBancoDados(sessao);
            // The transaction is finished here only when this call began it. One this thread
            // already held before this call is left for its owner to finish.
            bool transacaoObtida = ObterTransacao(sessao);
            try
            {

                foreach (ComandoBD comando in comandos)
                {
                    // Runs the SQL without clearing the session and without its own transaction,
                    // so it becomes part of this transaction.
                    if (comando.TipoComando == TipoComandoBD.ExecutarSQL)
                        ExecutarSQL(comando.Objeto as string, sessao, false, false);
                    else
                        ExecutarComandoComTratamentoHashCodesPAFECF(sessao, comando);
                }

                // Change-control rows are written before the commit, so they are saved or rolled
                // back together with the data.
                Fiscal.AtualizarControleAlteracaoDados(sessao);

                // A transaction begun by an outer call is left for that call to finish; this
                // call's work is only written into it, before the session may be cleared.
                if (transacaoObtida)
                    FinalizarUsoTransacao(true);
                else
                    sessao.Flush();
                if (limparSessao)
                    LimparSessaoAcessoBancoDados(sessao);
                // Atualizar os IDs do PDA, se estes foram atualizados para manter atualizados
                if (CacheDados.ExecutandoAplicativoPDA)
                {
                    // After the commit, each Venda gets its PreConta's id and each ItemVenda gets
                    // its ItemPreConta's id. With LazyLoad on, the session is never cleared, so
                    // the saved pre-bill objects are evicted one by one.
                    for (var i = 0; i < listaJaSalvacaoPDA.Count; i++)
                    {
                        if (comandos[i].Objeto.GetType() == typeof(Data.PreConta) && listaJaSalvacaoPDA[i].GetType() == typeof(Data.Venda))
                        {
                            (listaJaSalvacaoPDA[i] as Data.Venda).Id = (comandos[i].Objeto as Data.PreConta).Id;
                            if (LazyLoad)
                                sessao.Evict(comandos[i].Objeto);
                        }
                        else if (comandos[i].Objeto.GetType() == typeof(Data.ItemPreConta) && listaJaSalvacaoPDA[i].GetType() == typeof(Data.ItemVenda))
                        {
                            (listaJaSalvacaoPDA[i] as Data.ItemVenda).Id = (comandos[i].Objeto as Data.ItemPreConta).Id;
                            if (LazyLoad)
                                sessao.Evict(comandos[i].Objeto);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is written to the console, the transaction is rolled back, and the
                // exception is thrown again.
                String msg = Util.GetExceptionDetails(ex);
                Console.WriteLine(msg);
                if (transacaoObtida)
                    FinalizarUsoTransacao(false);
                throw ex;
            }
        }
        
        /// <summary>
        /// Clears the shared session, then saves every object in a single transaction.
        /// </summary>
        public static void SalvarListaObjetos(List<object> objs)
        {
            LimparSessaoAcessoBancoDados();
            SalvarListaObjetos(Sistema.Sessao, objs);
        }
        /// <summary>
        /// A null or empty argument list does nothing.
        /// </summary>
        public static void SalvarOuAtualizar(params object[] objs)
        {
            if(objs != null && objs.Length > 0)
            {
                SalvarListaObjetos(objs.ToList());
            }
        }
        /// <summary>
        /// All objects are saved as SalvarOuAtualizar in one transaction, so either all of them are
        /// stored or none are.
        /// </summary>
        public static void SalvarListaObjetos(ISession sessao, List<object> objs)
        {
            List<ComandoBD> comandos = new List<ComandoBD>();
            foreach (object obj in objs)
                comandos.Add(new ComandoBD() { Objeto = obj, TipoComando = TipoComandoBD.SalvarOuAtualizar });
            ExecutarComandosTransacionados(comandos, sessao);
        }

        public static void Excluir(Object obj)
        {
            Excluir(Sistema.Sessao, obj);
        }
        
        /// <summary>
        /// Deletion goes through a command so that range tracking records it as an exclusion.
        /// </summary>
        public static void Excluir(ISession sessao, Object obj)
        {
            List<ComandoBD> comandos = new List<ComandoBD>();
            comandos.Add(new ComandoBD() { Objeto = obj, TipoComando = TipoComandoBD.Excluir });
            ExecutarComandosTransacionados(comandos, sessao);
        }

        /// <summary>
        /// Runs in its own transaction, after clearing the session.
        /// </summary>
        public static int ExecutarSQL(string hql)
        {
            return ExecutarSQL(hql, Sistema.Sessao, true, true);
        }

        /// <summary>
        /// Runs the text as native SQL through CreateSQLQuery and returns the number of rows
        /// affected. Pass usarTransacao false to run inside a transaction the caller already holds.
        /// </summary>
        public static int ExecutarSQL(string hql, ISession sessao, bool limparSessao, bool usarTransacao)
        {
            if (limparSessao)
                LimparSessaoAcessoBancoDados(sessao);
            int resultado = 0;
            // A transaction this thread already holds is left for its owner to finish.
            bool transacaoObtida = usarTransacao && ObterTransacao(sessao);
            try
            {
                resultado = sessao.CreateSQLQuery(hql).ExecuteUpdate();
                if (transacaoObtida)
                    FinalizarUsoTransacao(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine(Util.GetExceptionDetails(ex));
                if (transacaoObtida)
                    FinalizarUsoTransacao(false);
                throw ex;
            }
            return resultado;
        }
        
        /// <summary>
        /// Uses NomeGeneratorID when it is set, and otherwise the name GEN_&lt;NomeTabela&gt;_ID,
        /// so a NomeTabela of VENDA gives GEN_VENDA_ID. Firebird's GEN_ID adds quantidade to the
        /// generator and returns the new value. RDB$DATABASE has one row, so exactly one value
        /// comes back.
        /// </summary>
        private static int obterProximoIdTabela(ISession sessao, InfoControleAlteracaoDadosTabela infoCADT, int quantidade)
        {
            string nomeGenId = infoCADT.NomeGeneratorID;
            if (Util.IsNullOrTrimEmpty(nomeGenId))
                nomeGenId = String.Format("GEN_{0}_ID", infoCADT.NomeTabela);
            object id = sessao.CreateSQLQuery(String.Format("SELECT GEN_ID({0}, {1}) FROM RDB$DATABASE", nomeGenId, quantidade)).UniqueResult();
            return Util.ToInt32(id.ToString());
        }

        /// <summary>
        /// Same query with an explicit generator name. A quantidade of n reserves n values and
        /// returns the last one, and 0 reads the current value without moving the generator.
        /// </summary>
        public static int ObterProximoIdTabela(ISession sessao, string nomeGenerator, int quantidade)
        {
            object id = sessao.CreateSQLQuery(String.Format("SELECT GEN_ID({0}, {1}) FROM RDB$DATABASE", nomeGenerator, quantidade)).UniqueResult();
            return Util.ToInt32(id.ToString());
        }

        public static void LimparSessaoAcessoBancoDados()
        {
            LimparSessaoAcessoBancoDados(Sistema.Sessao);
        }

        /// <summary>
        /// Does nothing while LazyLoad is on. ForcarLimpezaSessaoAcessoBancoDados clears the
        /// session regardless.
        /// </summary>
        public static void LimparSessaoAcessoBancoDados(ISession sessao)
        {
            if (!LazyLoad)
                sessao.Clear();
        }

        /// <summary>
        /// Reads CacheDados.LazyLoad on every access, so a change there takes effect on the next
        /// call.
        /// </summary>
        public static bool LazyLoad
        {
            get
            {
                return CacheDados.LazyLoad;
            }
        }

        /// <summary>
        /// Extension method that lets callers write sessao.Query&lt;T&gt;() to run LINQ queries
        /// through NHibernate.
        /// </summary>
        public static IQueryable<T> Query<T>(this ISession session)
        {
            return NHibernate.Linq.LinqExtensionMethods.Query<T>(session);
        }

        /// <summary>
        /// Counts the rows whose Id is not null, on the shared session.
        /// </summary>
        internal static int ObterQuantidadeLinhasTabela<T>() where T : class
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<T>().SetProjection(Projections.Count("Id"));
            return criteria.UniqueResult<int>();
        }

        public static int ObterMaiorIdExistenteTabela<T>() where T : class
        {
            return ObterMaiorIdExistenteTabela<T>(Sistema.Sessao);
        }

        /// <summary>
        /// Returns the Max of Id through a projection, so no entity is loaded.
        /// </summary>
        public static int ObterMaiorIdExistenteTabela<T>(ISession sessao) where T : class
        {
            ICriteria criteria = sessao.CreateCriteria<T>().SetProjection(Projections.Max("Id"));
            return criteria.UniqueResult<int>();
        }
        
        /// <summary>
        /// Checks only the outer exception type. A Firebird provider exception or an NHibernate ADO
        /// wrapper returns true; any other exception returns false, even if it wraps one of these.
        /// </summary>
        public static bool IsDatabaseError(this Exception exception)
        {
           return exception is FirebirdSql.Data.FirebirdClient.FbException || exception is NHibernate.Exceptions.GenericADOException;
        }

        public static void ForcarLimpezaSessaoAcessoBancoDados()
        {
            ForcarLimpezaSessaoAcessoBancoDados(Sistema.Sessao);
        }

        /// <summary>
        /// Clears the session without looking at LazyLoad.
        /// </summary>
        public static void ForcarLimpezaSessaoAcessoBancoDados(ISession sessao)
        {
            sessao.Clear();
        }

        /// <summary>
        /// Builds the SQL text for a criteria by casting to NHibernate's implementation classes.
        /// The casts throw if the criteria or its session are other types. For a polymorphic
        /// entity, only the first implementor is used.
        /// </summary>
        public static string GetGeneratedSql(ICriteria criteria)
        {
            var impl = (CriteriaImpl)criteria;
            var session = (SessionImpl)impl.Session;
            var factory = (SessionFactoryImpl)session.SessionFactory;
            string[] implementors = factory.GetImplementors(impl.EntityOrClassName);

            var loader = new NHibernate.Loader.Criteria.CriteriaLoader((NHibernate.Persister.Entity.IOuterJoinLoadable)factory.GetEntityPersister(implementors[0]),
                factory, 
                impl, 
                implementors[0],
                session.EnabledFilters);
            
            return loader.SqlString.ToString();
        }
    }
}
