using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlTypes;
using System.Data;
using NHibernate.Util;
using NHibernate.Transform;
using FirebirdSql.Data.FirebirdClient;
using NHibernate.Exceptions;
using NHibernate.Linq;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe com métodos utilitários para o acesso ao banco de dados NHibernate
    /// </summary>
    public static class DAO
    {
        /// <summary>
        /// Dicionário das transações abertas do NHibernate, onde a chave é o ID da Thread que abriu a transação.
        /// Utilizado quando cada Thread cria uma nova conexão com o banco de dados.
        /// Vide método <see cref="UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread"/>
        /// </summary>
        private static Dictionary<int, ITransaction> transacoesPorThread = null;
        /// <summary>
        /// Transação aberta do NHibernate utilizada por threads diferentes.
        /// Utilizado quando cada Thread utiliza a mesma conexão com banco de dados.
        /// Vide método <see cref="UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread"/>
        /// </summary>
        private static ITransaction transacaoUnica = null;
        private static object lockTransacoesPorThread = new object();
        /// <summary>
        /// Transação aberta do NHibernate.
        /// </summary>
        private static ITransaction transacao
        {
            get
            {
                // The mode is read on every access, so switching
                // Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread while a transaction
                // is open would hide that transaction from this property.
                if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                {
                    int threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                    lock (lockTransacoesPorThread)
                    {
                        if (transacoesPorThread != null && transacoesPorThread.ContainsKey(threadId))
                        {
                            return transacoesPorThread[threadId];
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
                else
                {
                    return transacaoUnica;
                }
            }
            set
            {
                if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                {
                    int threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

                    // The dictionary is created and written under a lock, since in per-thread
                    // mode several threads can reach this at the same time.
                    lock (lockTransacoesPorThread)
                    {
                        if (transacoesPorThread == null)
                            transacoesPorThread = new Dictionary<int, ITransaction>();
                        if (transacoesPorThread.ContainsKey(threadId))
                        {
                            transacoesPorThread[threadId] = value;
                        }
                        else
                        {
                            transacoesPorThread.Add(threadId, value);
                        }
                    }
                }
                else
                {
                    // In shared mode, every thread reads and writes this single field.
                    transacaoUnica = value;
                }
            }
        }

        private static object lockObject = new object();

        private static object lockObject2 = new object();

        /// <summary>
        /// Id da última thread que abriu uma transação, quando a transação é reutilizada por várias threads
        /// Utilizado quando cada Thread utiliza a mesma conexão com banco de dados.
        /// Vide método <see cref="UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread"/>
        /// </summary>
        private static int idThreadUtilizandoTransacao = 0;

        /// <summary>
        /// Tenta obter uma transação que ainda não foi aberta para a session especificada,
        /// caso já exista uma transação aberta por outra session, esse método fica 'congelado'
        /// em um laço de repetições que espera até que a transação aberta anteriormente seja liberada.
        /// </summary>
        /// <param name="session">Session na qual a transação será aberta</param>
        /// <returns></returns>
        public static bool ObterTransacao(ISession session)
        {
            return ObterTransacao(session, null);
        }

        /// <summary>
        /// Tenta obter uma transação que ainda não foi aberta para a session especificada,
        /// caso já exista uma transação aberta por outra session, esse método fica 'congelado'
        /// em um laço de repetições que espera até que a transação aberta anteriormente seja liberada.
        /// </summary>
        /// <param name="session">Session na qual a transação será aberta</param>
        /// <param name="isolationLevel">Nível de isolamento da transação a ser aberta</param>
        /// <returns></returns>
        public static bool ObterTransacao(ISession session, IsolationLevel? isolationLevel)
        {
            if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
            {
                // Não é necessário utilizar o lock em threads diferentes, pois as threads serão 2 conexões independentes no banco de dados

                if (!isolationLevel.HasValue)
                    transacao = session.BeginTransaction();
                else
                    transacao = session.BeginTransaction(isolationLevel.Value);

                // Each thread has its own connection and transaction, so the per-thread fiscal
                // insert/delete control is reset whenever a new transaction starts.
                Fiscal.LimparControleInclusoesExclusoesNaTransacaoPorThread();

                return true;
            }
            else // Caso NÃO utilize uma conexão de banco de dados para cada thread, iremos reutilizar a transação aberta anteriormente (as threads irão usar a mesma conexão com banco de dados)
            {

                bool retorno = false;
                // Re-entry by the thread that already holds the shared transaction returns false
                // without opening a new one, so only the call that returned true should finish it;
                // nested calls then join the outer transaction instead of committing it early.
                if (transacao != null && idThreadUtilizandoTransacao == System.Threading.Thread.CurrentThread.ManagedThreadId)
                    return retorno;

                lock (lockObject)
                {
                    int tempoDoLoooping = 5;
                    long tempoAguardando = 0;

                    // Polls every 5 ms while another thread holds the shared transaction. The wait
                    // has no time limit, so a holder that never calls FinalizarUsoTransacao blocks
                    // every other caller here indefinitely.
                    while (transacao != null && idThreadUtilizandoTransacao != System.Threading.Thread.CurrentThread.ManagedThreadId)
                    {
                        System.Threading.Thread.Sleep(tempoDoLoooping);
                        tempoAguardando += tempoDoLoooping;

                        // tempoAguardando grows in steps of 5, so it reaches exact multiples of
                        // 1000 and 3000; changing tempoDoLoooping to a value that does not divide
                        // them would silently stop these logs and the DoEvents calls.
                        if (tempoAguardando % 1000 == 0)
                            // Loga a cada segundo que a thread estiver aguardando
                            Util.GerarLog(TiposLog.SELECT, String.Format("Thread {0} está aguardando a liberação da transação por {1} milisegundo(s)", Sistema.IsInMainThread ? "principal" : "secundária", tempoAguardando));

                        if (tempoAguardando % 3000 == 0)
                        {
                            // Se ficar mais que 3 segundos aguardando, aciona a função de eventos a cada 3 segundo
                            Util.GerarLog(TiposLog.SELECT, "Vai executar 'Do Events'");
                            try
                            {
                                // Pumping the UI message queue lets the main thread keep
                                // processing events while it waits; any failure is only logged so
                                // the wait continues.
                                Util.DoEvents();
                                Util.GerarLog(TiposLog.SELECT, "Executou 'Do Events' com sucesso");
                            }
                            catch (Exception exAux)
                            {
                                Util.GerarLog(TiposLog.SELECT, "Falha na execução de 'Do Events': " + Util.GetExceptionDetails(exAux));
                            }
                        }
                    }

                    // Only waits longer than 50 ms (more than ten polling cycles) are logged, to
                    // avoid noise from brief contention.
                    if (tempoAguardando > 50)
                        // Loga caso tenha ficado aguardando
                        Util.GerarLog(TiposLog.SELECT, String.Format("Thread {0} esperou a liberação da transação por {1} milisegundo(s)", Sistema.IsInMainThread ? "principal" : "secundária", tempoAguardando));

                    // The shared transaction may still be non-null here only if the current thread
                    // already owns it, which the early return above excludes, so in practice this
                    // opens a new transaction.
                    if (transacao == null)
                    {
                        if (!isolationLevel.HasValue)
                            transacao = session.BeginTransaction();
                        else
                            transacao = session.BeginTransaction(isolationLevel.Value);

                        Fiscal.LimparControleInclusoesExclusoesNaTransacaoPorThread();

                        // Records the owner so that other threads keep waiting in the loop above
                        // and the owner's nested calls take the early return.
                        idThreadUtilizandoTransacao = System.Threading.Thread.CurrentThread.ManagedThreadId;

                        retorno = true;
                    }
                }
                return retorno;
            }
        }

        /// <summary>
        /// Finaliza o uso da transação atual, efetivando todas operações relacionadas a ela
        /// ou susbtituindo as operações realizadas por seus respectivos objetos na sessão.
        /// </summary>
        /// <param name="commit">TRUE para efetivar no banco de dados ou FALSE para "desfazer" a transação</param>
        public static void FinalizarUsoTransacao(bool commit)
        {
            if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
            {
                // Não é necessário utilizar o lock em threads diferentes, pois as threads serão 2 conexões independentes no banco de dados
                FinalizarUsoTransacaoNoThreadConnection(commit);

                return;
            }

            // Only the shared-connection mode locks, and with a different lock from
            // ObterTransacao, so finishing never waits behind a thread that is blocked in the
            // acquisition loop while holding lockObject.
            lock (lockObject2)
            {

                FinalizarUsoTransacaoNoThreadConnection(commit);

            }

        }

        private static void FinalizarUsoTransacaoNoThreadConnection(bool commit)
        {
            if (transacao != null)
            {
                // Commit/rollback na transação dos comandos SQL
                if (commit)
                    transacao.Commit();
                else
                {
                    // A failed rollback is the last step, so the transaction is still disposed and
                    // the slot emptied.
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
                // The transaction is disposed and cleared after commit or rollback so the next
                // ObterTransacao call can open a new one; if Commit throws, the reference is left
                // set for the caller's rollback.
                transacao.Dispose();
                transacao = null;
            }
            // Limpa a variável para outras threads terem acesso a ela
            idThreadUtilizandoTransacao = 0;

            // Clearing the fiscal control after commit or rollback keeps pending operations from
            // leaking into the next transaction opened on this thread.
            Fiscal.LimparControleInclusoesExclusoesNaTransacaoPorThread();
        }

        /// <summary>
        /// Executa um criteria especificando o tipo a ser retornado
        /// Utiliza a sessao passada como parametro
        /// </summary>
        public static T RecuperarObjetoUnicoComCriteria<T>(ISession sessao, ICriteria criteria) where T : class
        {
            return criteria.UniqueResult<T>();
        }

        public static T RecuperarObjetoUnicoComCriteriaEUnproxyTree<T>(ISession sessao, ICriteria criteria, int maxDepth) where T : class
        {
            T retorno = criteria.UniqueResult<T>();

            if (retorno != null)
                retorno = retorno.UnproxyObjectTree<T>(sessao.SessionFactory, maxDepth);

            return retorno;
        }

        /// <summary>
        /// Executa um criteria especificando o tipo a ser retornado
        /// Utiliza a sessao passada como parametro
        /// </summary>
        public static List<T> RecuperarListaObjetosComCriteria<T>(ISession sessao, ICriteria criteria) where T : class
        {
            List<T> retorno = new List<T>(criteria.List<T>());
            return retorno;
        }

        public static List<T> RecuperarListaObjetosComCriteriaEUnproxyTree<T>(ISession sessao, ICriteria criteria, int maxDepth) where T : class
        {
            IList<T> lista = criteria.List<T>();
            List<T> retorno = new List<T>();

            foreach (T item in lista)
            {
                T itemRetorno = null;

                if (lista != null)
                    itemRetorno = item.UnproxyObjectTree<T>(sessao.SessionFactory, maxDepth);

                retorno.Add(itemRetorno);
            }

            return retorno;
        }

        /// <summary>
        /// Recebe o tipo de objeto que será retornado
        /// Funciona com objetos normais e classes genéricas
        /// </summary>
        public static List<object> RecuperarLista(Type tipoObjeto)
        {
            return RecuperarLista(tipoObjeto, null, null);
        }

        /// <summary>
        /// Recebe o tipo de objeto que será retornado
        /// e os aliases de cada propriedade, que podem ser utilizados na ordenacao
        /// Funciona com objetos normais e classes genéricas
        /// </summary>
        public static List<object> RecuperarLista(Type tipoObjeto, string order, List<string> aliases)
        {
            return RecuperarLista(tipoObjeto, order, aliases, 0, 0);
        }

        /// <summary>
        /// Recebe o tipo de objeto que será retornado
        /// e os aliases de cada propriedade, que podem ser utilizados na ordenacao
        /// Funciona com objetos normais e classes genéricas
        /// </summary>
        public static List<object> RecuperarLista(Type tipoObjeto, string order, List<string> aliases, int idMinimo, int qtdMaximaLinhasRetornadas)
        {
            ICriteria crit = Sistema.Sessao.CreateCriteria(tipoObjeto);

            // idMinimo of 0 or less adds no filter; when positive, the lower bound is inclusive.
            if (idMinimo > 0)
                crit.Add(Restrictions.Ge("Id", idMinimo));

            IList<object> retorno;

            if (!Util.IsNullOrEmpty(aliases))
            {
                List<IProjection> projections = new List<IProjection>();
                foreach (string alias in aliases)
                {
                    // Each alias becomes a projection on the root entity;
                    // FullAliasToBeanResultTransformer then fills only those properties on new
                    // instances, so the returned objects are partially populated and not attached
                    // to the session.
                    projections.Add(("this." + alias).SetAlias());
                }
                crit.SetProjection(projections.ToArray());
                crit.SetResultTransformer(new FullAliasToBeanResultTransformer(tipoObjeto));
            }

            if (!Util.IsNullOrTrimEmpty(order))
                crit.AddOrder(new Order(order, true));

            // int.MaxValue is treated the same as 0, meaning no limit.
            if (qtdMaximaLinhasRetornadas > 0 && qtdMaximaLinhasRetornadas != int.MaxValue)
                crit.SetMaxResults(qtdMaximaLinhasRetornadas);

            retorno = crit.List<object>();

            // An empty result returns null rather than an empty list, so callers must check for
            // null.
            if (Util.IsNullOrEmpty(retorno))
                return null;

            return new List<object>(retorno);
        }

        /// <summary>
        /// Recebe a classe a qual o objeto é a instância, é recebido através de parâmetros genéricos (template), que são o "T"
        /// Dentro dos sinais de meno/maior indica que esse método terá um parâmetro de tipo T
        /// Para chamar esse método, faça:
        /// List&lt;Objeto&gt; listaObjetos = RecuperarLista&lt;Objeto&gt;();
        /// </summary>
        public static List<T> RecuperarLista<T>() where T : class
        {
            return RecuperarLista<T>(null, null);
        }

        /// <summary>
        /// Recebe a classe a qual o objeto é a instância e a sessão do NHibernate na qual o registro será recuperado
        /// , é recebido através de parâmetros genéricos (template), que são o "T"
        /// Dentro dos sinais de meno/maior indica que esse método terá um parâmetro de tipo T
        /// Para chamar esse método, faça:
        /// List&lt;Objeto&gt; listaObjetos = RecuperarLista&lt;Objeto&gt;();
        /// </summary>
        public static List<T> RecuperarLista<T>(ISession sessao) where T : class
        {
            return RecuperarLista<T>(sessao, null, null, 0, 0);
        }

        /// <summary>
        /// Recebe a classe a qual o objeto é a instância, é recebido através de parâmetros genéricos (template), que são o "T"
        /// Dentro dos sinais de meno/maior indica que esse método terá um parâmetro de tipo T
        /// e os aliases de cada propriedade, que podem ser utilizados na ordenacao
        /// A ordenacao tambem pode ser direta, porem a coluna devera ter o nome exato da propriedade
        /// Para chamar esse método, faça:
        /// List&lt;Objeto&gt; listaObjetos = RecuperarLista&lt;Objeto&gt;("Campo");
        /// </summary>
        public static List<T> RecuperarLista<T>(string order, List<string> aliases) where T : class
        {
            return RecuperarLista<T>(order, aliases, 0, 0);
        }

        /// <summary>
        /// Recebe a classe a qual o objeto é a instância, é recebido através de parâmetros genéricos (template), que são o "T"
        /// Dentro dos sinais de meno/maior indica que esse método terá um parâmetro de tipo T
        /// e os aliases de cada propriedade, que podem ser utilizados na ordenacao
        /// A ordenacao tambem pode ser direta, porem a coluna devera ter o nome exato da propriedade
        /// Para chamar esse método, faça:
        /// List&lt;Objeto&gt; listaObjetos = RecuperarLista&lt;Objeto&gt;("Campo");
        /// </summary>
        public static List<T> RecuperarLista<T>(string order, List<string> aliases, int idMinimo, int qtdMaximaLinhasRetornadas) where T : class
        {
            return RecuperarLista<T>(Sistema.Sessao, order, aliases, idMinimo, qtdMaximaLinhasRetornadas);
        }

        /// <summary>
        /// Recebe a classe a qual o objeto é a instância e a sessão do NHibernate na qual o registro será recuperado
        /// , é recebido através de parâmetros genéricos (template), que são o "T"
        /// Dentro dos sinais de meno/maior indica que esse método terá um parâmetro de tipo T
        /// e os aliases de cada propriedade, que podem ser utilizados na ordenacao
        /// A ordenacao tambem pode ser direta, porem a coluna devera ter o nome exato da propriedade
        /// Para chamar esse método, faça:
        /// List&lt;Objeto&gt; listaObjetos = RecuperarLista&lt;Objeto&gt;("Campo");
        /// </summary>
        public static List<T> RecuperarLista<T>(ISession sessao, string order, List<string> aliases, int idMinimo, int qtdMaximaLinhasRetornadas) where T : class
        {
            ICriteria crit = sessao.CreateCriteria<T>();

            if (idMinimo > 0)
                crit.Add(Restrictions.Ge("Id", idMinimo));

            IList<T> retorno;

            if (!Util.IsNullOrEmpty(aliases))
            {
                List<IProjection> projections = new List<IProjection>();
                foreach (string alias in aliases)
                {
                    projections.Add(("this." + alias).SetAlias());
                }
                crit.SetProjection(projections.ToArray());
                crit.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(T)));
            }

            if (!Util.IsNullOrTrimEmpty(order))
                crit.AddOrder(new Order(order, true));

            if (qtdMaximaLinhasRetornadas > 0 && qtdMaximaLinhasRetornadas != int.MaxValue)
                crit.SetMaxResults(qtdMaximaLinhasRetornadas);

            retorno = crit.List<T>();

            // As in the non-generic overload, no rows returns null instead of an empty list.
            if (Util.IsNullOrEmpty(retorno))
                return null;

            return new List<T>(retorno);
        }        

        /// <summary>
        /// Devolve um objeto singular caso ele exista no banco, senão exite retorna NULL
        /// Para chamar esse método, faça:
        /// Objeto objeto = RecuperarUnico&lt;Objeto&gt;(1);
        /// </summary>
        public static T RecuperarUnico<T>(int id) where T : class
        {
            return RecuperarUnico<T>(Sistema.Sessao, id);
        }

        /// <summary>
        /// Devolve um objeto singular caso ele exista no banco, senão exite retorna NULL
        /// Dentro dos sinais de meno/maior indica que esse método terá um parâmetro de tipo T
        /// Para chamar esse método, faça:
        /// Objeto objeto = RecuperarUnico&lt;Objeto&gt;(1);
        /// </summary>
        public static T RecuperarUnico<T>(ISession sessao, int id) where T : class
        {
            ICriteria crit = sessao.CreateCriteria<T>();
            crit.Add(Restrictions.IdEq(id));
            T retorno = crit.UniqueResult<T>();

            if (retorno != null)
                retorno = UnproxyTree<T>(sessao, retorno);

            return retorno;
        }

        /// <summary>
        /// Devolve um objeto singular caso ele exista no banco, senão exite retorna NULL
        /// Dentro dos sinais de meno/maior indica que esse método terá um parâmetro de tipo T
        /// Para chamar esse método, faça:
        /// Objeto objeto = RecuperarUnico&lt;Objeto&gt;(1);
        /// </summary>
        public static T RecuperarUnicoSemUnproxy<T>(ISession sessao, int id) where T : class
        {
            ICriteria crit = sessao.CreateCriteria<T>();
            crit.Add(Restrictions.IdEq(id));
            return crit.UniqueResult<T>();
        }

        /// <summary>
        /// Verifica se o ID contido na classe genérica passada por parâmetro existe no banco de dados.
        /// Para chamar esse método, faça:
        /// bool existeBD = VerificarExistenciaBD&lt;Objeto&gt;(1);
        /// </summary>
        public static bool VerificarExistenciaID<T>(int id) where T : class
        {
            return VerificarExistenciaID<T>(Sistema.Sessao, id);
        }

        /// <summary>
        /// Verifica se o ID contido na classe genérica passada por parâmetro existe no banco de dados.
        /// Para chamar esse método, faça:
        /// bool existeBD = VerificarExistenciaBD&lt;Objeto&gt;(1);
        /// </summary>
        public static bool VerificarExistenciaID<T>(ISession sessao, int id) where T : class
        {
            ICriteria crit = sessao.CreateCriteria<T>();
            crit.Add(Restrictions.IdEq(id));
            crit.SetProjection(Projections.Property("Id"));
            // With no matching row, UniqueResult<int> yields 0, so ids of 0 or below always report
            // as nonexistent.
            int retorno = crit.UniqueResult<int>();
            return (retorno > 0);
        }

        /// <summary>
        /// Unproxy do objeto com cascade all, caso ele seja proxy
        /// </summary>
        public static T UnproxyTree<T>(object obj) where T : class
        {
            return UnproxyTree<T>(Sistema.Sessao, obj);
        }

        /// <summary>
        /// Unproxy do objeto com cascade all, caso ele seja proxy
        /// </summary>
        public static T UnproxyTree<T>(ISession sessao, object obj) where T : class
        {
            // The default unproxy depth here is 4, while UnproxyTreeList uses 10.
            return UnproxyTree<T>(sessao, obj, 4);
        }

        /// <summary>
        /// Unproxy do objeto com cascade all, caso ele seja proxy
        /// </summary>
        public static T UnproxyTree<T>(ISession sessao, object obj, int maxDepth) where T : class
        {
            T retorno = null;

            if (obj != null)
                retorno = ((T)obj).UnproxyObjectTree<T>(sessao.SessionFactory, maxDepth);

            return retorno;
        }

        /// <summary>
        /// Unproxy do objeto com cascade all, caso ele seja proxy
        /// </summary>
        public static List<T> UnproxyTreeList<T>(IEnumerable<T> list) where T : class
        {
            return UnproxyTreeList<T>(Sistema.Sessao, list);
        }

        /// <summary>
        /// Unproxy do objeto com cascade all, caso ele seja proxy
        /// </summary>
        public static List<T> UnproxyTreeList<T>(ISession sessao, IEnumerable<T> list) where T : class
        {
            List<T> retorno = new List<T>();

            foreach (T item in list)
            {
                T objRetorno = null;

                if (list != null)
                    objRetorno = item.UnproxyObjectTree<T>(sessao.SessionFactory, 10);

                retorno.Add(objRetorno);
            }

            return retorno;
        }

        /// <summary>
        /// Salva o objeto com transacoes
        /// </summary>
        /// <param name="obj"></param>
        public static void Salvar(object obj)
        {
            Salvar(Sistema.Sessao, obj);
        }


        public static void Salvar(ISession sessao, object obj)
        {
            ExecutarComandosTransacionados(new List<ComandoBD> { new ComandoBD { Objeto = obj, TipoComando = TipoComandoBD.InserirOuAtualizar } }, sessao);
        }

        /// <summary>
        /// Executa o comando em banco de dados, já tratando o código de hash nos objetos relacionados ao PAF-ECF
        /// </summary>
        public static void ExecutarComandoComTratamentoHashCodesPAFECF(ISession sessao, ComandoBD comandoBD)
        {
            Type tipoObjeto = comandoBD.Objeto.GetType();

            InfoControleAlteracaoDadosTabela infoTabela = Fiscal.ObterInformacoesControleAlteracaoDadosTabela(tipoObjeto);

            bool ehNovoObjetoSemID = comandoBD.TipoComando == TipoComandoBD.Inserir;

            int idObjeto = -1;
            if (comandoBD.TipoComando == TipoComandoBD.Excluir)
            {
                sessao.Delete(comandoBD.Objeto);
            }
            else
            {
                if (infoTabela != null)
                {
                    if (comandoBD.TipoComando == TipoComandoBD.Inserir || comandoBD.TipoComando == TipoComandoBD.InserirOuAtualizar)
                    {
                        // A null id is read as 0 so it can be compared with IdIndicadorInsercao,
                        // the value that marks an object not yet saved.
                        idObjeto = (int)(infoTabela.PropriedadeId.GetValue(comandoBD.Objeto, null) ?? 0);

                        if (idObjeto == infoTabela.IdIndicadorInsercao)
                        {
                            ehNovoObjetoSemID = true;

                            // The id comes from the table's database generator rather than from
                            // NHibernate, so it is known before the hash code is computed and
                            // before the faixa control is recorded below.
                            idObjeto = obterProximoIdTabela(sessao, infoTabela, 1);
                            infoTabela.PropriedadeId.SetValue(comandoBD.Objeto, idObjeto, null);
                        }
                    }
                }

                if (CacheDados.UFAdotaPAFECF && infoTabela != null && infoTabela.CalcularHashCodeLinhaTabela)
                {
                    // The flag is raised only while the hash is computed; if GerarHashCodePAFECF
                    // throws, it stays true.
                    Sistema.AtualizandoHashCodeObjeto = true;
                    int hashCode = Fiscal.GerarHashCodePAFECF(comandoBD.Objeto);
                    Sistema.AtualizandoHashCodeObjeto = false;

                    infoTabela.PropriedadeHashCodeLinha.SetValue(comandoBD.Objeto, hashCode, null);

                    // Because the id was already assigned above, an object marked as new must use
                    // Save explicitly; SaveOrUpdate could treat a non-default id as an existing
                    // row.
                    if (ehNovoObjetoSemID)
                        sessao.Save(comandoBD.Objeto);
                    else
                        sessao.Update(comandoBD.Objeto);
                }
                else if (comandoBD.TipoComando == TipoComandoBD.Inserir)
                {
                    sessao.Save(comandoBD.Objeto);
                }
                else if (comandoBD.TipoComando == TipoComandoBD.Atualizar)
                {
                    sessao.Update(comandoBD.Objeto);
                }
                else
                {
                    sessao.SaveOrUpdate(comandoBD.Objeto);
                }
            }

            if (CacheDados.UFAdotaPAFECF && infoTabela != null && infoTabela.CalcularHashCodeFaixaTabela)
            {
                if (ehNovoObjetoSemID || comandoBD.TipoComando == TipoComandoBD.Excluir || comandoBD.ForcarAtualizacaoHashCodeFaixaTabela)
                {
                    // For Excluir and Atualizar the id was not read above, so it is read now; for
                    // a new object it already holds the generated value.
                    if (idObjeto == -1 || idObjeto == infoTabela.IdIndicadorInsercao)
                        idObjeto = (int)(infoTabela.PropriedadeId.GetValue(comandoBD.Objeto, null) ?? 0);

                    DateTime dataReferencia = DateTime.MinValue;
                    if (infoTabela.PropriedadeData != null)
                        dataReferencia = (DateTime)(infoTabela.PropriedadeData.GetValue(comandoBD.Objeto, null) ?? DateTime.MinValue);

                    Melnorel.RenlaZa.Data.ECF ecfObj = null;
                    if (infoTabela.PropriedadeECF != null)
                        ecfObj = (Melnorel.RenlaZa.Data.ECF)infoTabela.PropriedadeECF.GetValue(comandoBD.Objeto, null);

                    // Only inserts, deletes or forced updates add to the per-thread control;
                    // Fiscal.AtualizarControleAlteracaoDados applies these operations before the
                    // commit.
                    Fiscal.AdicionarOperacaoAControleInclusoesExclusoesNaTransacaoPorThread(tipoObjeto, infoTabela.IdTabela, dataReferencia, ecfObj, comandoBD.TipoComando == TipoComandoBD.Excluir ? TiposControleAlteracaoDados.Exclusao : TiposControleAlteracaoDados.Inclusao, idObjeto);
                }
            }
        }

        /// <summary>
        /// Executa uma lista de comandos na mesma transação e com a sessão padrão
        /// </summary>
        public static void ExecutarComandosTransacionados(List<ComandoBD> comandos)
        {
            ExecutarComandosTransacionados(comandos, Sistema.Sessao, true);
        }

        /// <summary>
        /// Executa uma lista de comandos na mesma transação utilizando a sessão passada como parâmetro
        /// </summary>
        public static void ExecutarComandosTransacionados(List<ComandoBD> comandos, ISession sessao)
        {
            ExecutarComandosTransacionados(comandos, sessao, true);
        }
        /// <summary>
        /// Executa uma lista de comandos na mesma transação utilizando a sessão passada como parâmetro
        /// </summary>
        public static void ExecutarComandosTransacionados(List<ComandoBD> comandos, ISession sessao, bool limparSessao)
        {
            // A null or empty list does nothing: no transaction is opened and the session is not
            // cleared.
            if (Util.IsNullOrEmpty(comandos)) return;

            // The original objects are kept in the same order as the commands so that, after
            // conversion to pre-conta, the ids assigned to the converted objects can be copied
            // back by index.
            List<object> objetoOriginal = new List<object>();

            // Modifica os documentos de venda para documentos de pré-conta
            if (CacheDados.ExecutandoAplicativoPDA)
            {
                foreach (ComandoBD comando in comandos)
                {
                    objetoOriginal.Add(comando.Objeto);
                }
                comandos = PreConta.ConverterComandosDAOVendaParaPreConta(comandos);
            }

            //------------------------------------------------------ POSSÍVEL PROBLEMA DE DESEMPENHO ------------------------------------------------------
            if (limparSessao) LimparSessaoAcessoBancoDados(sessao);

            // Only the call that actually opened the transaction finishes it, so when this call is
            // nested inside a transaction already open on this thread, the outer one is kept.
            bool transacaoPropria = ObterTransacao(sessao);

            try
            {
                foreach (ComandoBD comandoNH in comandos)
                {
                    if (comandoNH.TipoComando == TipoComandoBD.ExecutarSQL)
                    {
                        // ExecutarSQL is told not to open its own transaction or clear the
                        // session, so the statement runs inside this batch's transaction.
                        ExecutarSQL(comandoNH.Objeto as string, sessao, false, false);
                    }
                    else
                    {
                        ExecutarComandoComTratamentoHashCodesPAFECF(sessao, comandoNH);
                    }

                }

                // Must run after every command and before the commit, so the fiscal control rows
                // are saved atomically with the data they describe.
                Fiscal.AtualizarControleAlteracaoDados(sessao);

                // A nested call only writes its work into the outer transaction, before the
                // session may be cleared.
                if (transacaoPropria) FinalizarUsoTransacao(true);
                else sessao.Flush();
                //------------------------------------------------------ POSSÍVEL PROBLEMA DE DESEMPENHO ------------------------------------------------------
                if (limparSessao)
                    LimparSessaoAcessoBancoDados(sessao);

                if (CacheDados.ExecutandoAplicativoPDA) // Atualiza o valor do objeto original
                {
                    for (int i = 0; i < objetoOriginal.Count; i++)
                    {
                        // This pairing by index assumes ConverterComandosDAOVendaParaPreConta
                        // returns at least as many commands as it received, in matching order.
                        if (comandos[i].Objeto.GetType() == typeof(Melnorel.RenlaZa.Data.PreConta) && objetoOriginal[i].GetType() == typeof(Melnorel.RenlaZa.Data.Venda))
                        {
                            ((Melnorel.RenlaZa.Data.Venda)objetoOriginal[i]).Id = ((Melnorel.RenlaZa.Data.PreConta)comandos[i].Objeto).Id; // Atualiza o id para o correto
                            // With lazy loading the session is never cleared, so the converted
                            // pre-conta object is evicted to keep it from staying attached
                            // alongside the caller's Venda.
                            if (LazyLoad)
                            {
                                sessao.Evict(comandos[i].Objeto);
                            }

                        }
                        else if (comandos[i].Objeto.GetType() == typeof(Melnorel.RenlaZa.Data.ItemPreConta) && objetoOriginal[i].GetType() == typeof(Melnorel.RenlaZa.Data.ItemVenda))
                        {
                            ((Melnorel.RenlaZa.Data.ItemVenda)objetoOriginal[i]).Id = ((Melnorel.RenlaZa.Data.ItemPreConta)comandos[i].Objeto).Id; // Atualiza o id para o correto
                            if (LazyLoad)
                            {
                                sessao.Evict(comandos[i].Objeto);
                            }

                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(Util.GetExceptionDetails(ex));
                if (transacaoPropria) FinalizarUsoTransacao(false);
                // "throw ex" resets the stack trace to this line.
                throw ex;
            }

        }

        public static void SalvarListaObjetos(List<object> objs)
        {
            LimparSessaoAcessoBancoDados();
            SalvarListaObjetos(Sistema.Sessao, objs);
        }

        public static void SalvarListaObjetos(ISession sessao, List<object> objs)
        {
            List<ComandoBD> comandos = new List<ComandoBD>();

            foreach (var item in objs)
            {
                comandos.Add(new ComandoBD { Objeto = item, TipoComando = TipoComandoBD.InserirOuAtualizar });
            }


            ExecutarComandosTransacionados(comandos, sessao);
        }

        /// <summary>
        /// Exclui o objeto
        /// </summary>
        public static void Excluir(object obj)
        {
            Excluir(Sistema.Sessao, obj);
        }

        /// <summary>
        /// Exclui o objeto
        /// </summary>
        public static void Excluir(ISession sessao, object obj)
        {
            ExecutarComandosTransacionados(new List<ComandoBD> { new ComandoBD { Objeto = obj, TipoComando = TipoComandoBD.Excluir } }, sessao);
        }

        /// <summary>
        /// Executa uma instrucao SQL, deve ser um update, insert ou delete
        /// </summary>
        /// <param name="hql">Instrução a ser executada</param>
        /// <returns>Número de registros afetados pela operação</returns>
        public static int ExecutarSQL(string hql)
        {
            return ExecutarSQL(hql, Sistema.Sessao, true, true);
        }

        /// <summary>
        /// Executa uma instrucao SQL, deve ser um update, insert ou delete
        /// </summary>
        /// <param name="hql">Instrução a ser executada</param>
        /// <param name="sessao">Sessão na qual o comando será executado</param>
        /// <param name="limparSessao">Indica se a sessão é para ser limpa após a execução do comando</param>
        /// <returns>Número de registros afetados pela operação</returns>
        public static int ExecutarSQL(string hql, ISession sessao, bool limparSessao, bool usarTransacao)
        {
            // The clear happens before the transaction opens, so pending unflushed changes in the
            // session are discarded rather than written by this statement.
            if (limparSessao) LimparSessaoAcessoBancoDados(sessao);

            int retorno;

            bool transacaoPropria = usarTransacao && ObterTransacao(sessao);
            try
            {
                // The text is run as native SQL through CreateSQLQuery, even though the parameter
                // is named hql.
                retorno = sessao.CreateSQLQuery(hql).ExecuteUpdate();
                if (transacaoPropria) FinalizarUsoTransacao(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine(Util.GetExceptionDetails(ex));
                if (transacaoPropria) FinalizarUsoTransacao(false);
                throw ex;
            }
            return retorno;
        }

        /// <summary>
        /// Obtem o próximo id disponível na tabela informada.
        /// IMPORTANTE:
        /// - Caso a propriedade NomeGeneratorID esteja com valor na informação de controle alteração dados informada, irá considerar o seu valor como o nome do generator
        /// - Caso a propriedade NomeGeneratorID esteja nulo, irá considerar que o generator segue a nomenclatura "GEN_{NomeTabela}_ID" ex. para tabela TIPO_IMPOSTO, será "GEN_TIPO_IMPOSTO_ID"
        /// </summary>
        /// <param name="infoCADT">Informações de controle de alteração de dados para a entidade em questão</param>
        /// <param name="sessao">Sessão que será utilizada</param>
        private static int obterProximoIdTabela(ISession sessao, InfoControleAlteracaoDadosTabela infoCADT, int quantidade)
        {
            string nomeGenerator = infoCADT.NomeGeneratorID;
            if (Util.IsNullOrTrimEmpty(nomeGenerator))
            {
                nomeGenerator = String.Format("GEN_{0}_ID", infoCADT.NomeTabela);
            }

            // GEN_ID increments the Firebird generator by quantidade and returns the new value.
            // With quantidade 1 and a generator at 41, it returns 42. The increment is not rolled
            // back if the transaction fails, so ids may have gaps.
            return Util.ToInt32(sessao.CreateSQLQuery(String.Format("SELECT GEN_ID({0}, {1}) FROM RDB$DATABASE", nomeGenerator, quantidade)).UniqueResult().ToString());
        }

        public static int ObterProximoIdTabela(ISession sessao, string nomeGenerator, int quantidade)
        {
            // Same generator query as above; the generator name and amount are formatted directly
            // into the SQL text.
            return Util.ToInt32(sessao.CreateSQLQuery(String.Format("SELECT GEN_ID({0}, {1}) FROM RDB$DATABASE", nomeGenerator, quantidade)).UniqueResult().ToString());
        }

        /// <summary>
        /// Clear na sessão do NHibernate
        /// </summary>
        public static void LimparSessaoAcessoBancoDados()
        {
            LimparSessaoAcessoBancoDados(Sistema.Sessao);
        }

        /// <summary>
        /// Clear na sessão do NHibernate
        /// </summary>
        public static void LimparSessaoAcessoBancoDados(ISession sessao)
        {
            // With lazy loading on, the session is never cleared, because detaching entities would
            // break later lazy loads; use ForcarLimpezaSessaoAcessoBancoDados to clear regardless.
            if (!LazyLoad) sessao.Clear();
        }

        /// <summary>
        /// Indica se a aplicação está utilizando o recurso de LazyLoad para acessar o banco de dados.
        /// Caso sim, não executa Clear na sessão após cada operação para evitar o erro 'Session is closed!'
        /// </summary>
        public static bool LazyLoad { get { return CacheDados.LazyLoad; } }

        public static IQueryable<T> Query<T>(this ISession session)
        {
            return NHibernate.Linq.LinqExtensionMethods.Query<T>(session);
        }

        internal static int ObterQuantidadeLinhasTabela<T>() where T : class
        {
            return Sistema.Sessao.CreateCriteria<T>().SetProjection(Projections.Count("Id")).UniqueResult<int>();
        }

        /// <summary>
        /// Recupera o maior ID existente na tabela informada
        /// </summary>
        public static int ObterMaiorIdExistenteTabela<T>() where T : class
        {
            return ObterMaiorIdExistenteTabela<T>(Sistema.Sessao);
        }

        /// <summary>
        /// Recupera o maior ID existente na tabela informada
        /// </summary>
        public static int ObterMaiorIdExistenteTabela<T>(ISession sessao) where T : class
        {
            // On an empty table Max returns null, which UniqueResult<int> turns into 0.
            return sessao.CreateCriteria<T>().SetProjection(Projections.Max("Id")).UniqueResult<int>();
        }

        public static bool IsDatabaseError(this Exception exception)
        {
            return exception is FbException || exception is GenericADOException;
        }

        public static void ForcarLimpezaSessaoAcessoBancoDados()
        {
            ForcarLimpezaSessaoAcessoBancoDados(Sistema.Sessao);
        }

        public static void ForcarLimpezaSessaoAcessoBancoDados(ISession sessao)
        {
            sessao.Clear();
        }

        /// <summary>
        ///  Returns the SQL for the given <see cref="ICriteria" /> assuming
        ///  the given criteria adheres to the implementation used by NHibernate.
        ///  It will not work with custom implementations - so NH users beware.
        /// </summary>
        /// <param name="criteria">The expected to contain <strong>only</strong> select expression, restrictions and orderings</param>
        /// <returns>Hibernate's generated SQL, if any</returns>
        public static string GetGeneratedSql(ICriteria criteria)
        {
            // The casts require NHibernate's own CriteriaImpl, SessionImpl and SessionFactoryImpl;
            // any other implementation throws InvalidCastException. Only the first implementor of
            // the entity is used.
            var subCriteria = (NHibernate.Impl.CriteriaImpl)criteria;
            var sessionImp = (NHibernate.Impl.SessionImpl)subCriteria.Session;
            var factory = (NHibernate.Impl.SessionFactoryImpl)sessionImp.SessionFactory;
            var implementors = factory.GetImplementors(subCriteria.EntityOrClassName);

            var loader = new NHibernate.Loader.Criteria.CriteriaLoader((NHibernate.Persister.Entity.IOuterJoinLoadable)factory.GetEntityPersister(implementors[0]),
                                                                       factory,
                                                                       subCriteria,
                                                                       implementors[0],
                                                                       sessionImp.EnabledFilters);
            return loader.SqlString.ToString();
        }
    }

    /// <summary>
    /// A single unit of work for ExecutarComandosTransacionados. For ExecutarSQL, Objeto holds the
    /// SQL text; otherwise it holds the entity.
    /// </summary>
    public class ComandoBD
    {
        public object Objeto { get; set; }
        public TipoComandoBD TipoComando { get; set; }
        /// <summary>
        /// Adds the faixa control operation for an update as well, since by default only inserts
        /// and deletes add one.
        /// </summary>
        public bool ForcarAtualizacaoHashCodeFaixaTabela { get; set; }

        public ComandoBD()
        { }

        public ComandoBD(object objeto, TipoComandoBD tipoComando)
        {
            this.Objeto = objeto;
            this.TipoComando = tipoComando;
        }
    }

}
