/*
 * Reads the next batch of pending replication tasks from the back-office database. Each query goes
 * either through an OperacoesWS gateway or through a direct connection, depending on the flag
 * given to the constructor. ObterItensReplicacao first retests tasks that earlier failed with
 * deadlocks. It then builds a FIRST-n query over tasks past the last processed ID plus listed
 * failures, and if that fails it retries without the company filter, reading gaps in the returned
 * IDs as new deadlock failures. A static per-task timestamp dictionary under a lock, shared by all
 * instances, spaces each task's retests at least a minute apart. All reads pass through
 * obterDadosPFWin, and logging goes either to a daily file or to the service log.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;

using FirebirdSql.Data.FirebirdClient;


namespace Melnorel.RenlaZa.Replicador.Business {
    public class OperacoesPFWin {
        /// <summary>
        /// Set once in the constructor; every query and every log call branches on it to choose the
        /// web service or the direct connection.
        /// </summary>
        private bool executandoWebService = false;
        /// <summary>
        /// Created lazily on the first web-service query and then reused for the life of this
        /// instance.
        /// </summary>
        private OperacoesWS operacoesWS   = null;

        // métodos construtores

        public OperacoesPFWin(bool _executandoWebService) {
            // Assigned before the first log call because GerarLogOperacaoPFWin already depends on
            // it.
            executandoWebService = _executandoWebService;
            GerarLogOperacaoPFWin("Iniciando gerenciador de operações PFWin - WS? " + (executandoWebService ? "SIM" : "NÃO"));
        }

        // métodos privados

        private OperacoesWS obterGerenciadorOperacoesWS() {
            if (operacoesWS != null) { return operacoesWS; }
            operacoesWS = new OperacoesWS();
            return operacoesWS;
        }

        // métodos públicos

        public DataSet ObterItensReplicacao(Data.Interfaces.IComunicacaoRetaguarda comunicacaoRetaguarda, out string descricaoErro
                                           ,string query, string filtroEmpresa, int qtdMaximaItensReplicacaoProcessamento
                                           ,int idUltimoItemProcessado, List<int> listaIdsTarefasComFalhasAProcessar, List<int> listaIdsTarefasComFalhasDeadlockTarefaDesconhecida, List<int> listaIdsTarefasComFalhasDeadlockTarefaConhecida
                                           ,out List<int> idsItensNovasFalhasDeadlock, out List<int> idsItensFalhasDeadlockReferentesTarefasInexistentes, out List<Data.ReplicacaoFalha> dadosTarefasDeadlockResolvido) {
            // Every out value starts null, so callers must read null as "nothing found" rather
            // than expect an empty list.
            descricaoErro = null;
            DataSet dataSet = null;
            idsItensFalhasDeadlockReferentesTarefasInexistentes = null;
            idsItensNovasFalhasDeadlock = null;
            dadosTarefasDeadlockResolvido = null;

            // Ascending ID order is what the gap detection in the fallback path relies on.
            string ordenacao = "replicacao_cfwin_id ASC";
            GerarLogOperacaoPFWin("Vai consultar itens da fila de replicação", true);

            try {

                // deve ser tratado ANTES de consultar as tarefas de replicação, pois algumas dessas tarefas podem ser apagadas ao tratar essas falhas
                // ao contrário, as tarefas que são apagadas desta forma não serão consultadas como próximas tarefas a serem replicadas e causarão problemas
                if (!Util.IsNullOrEmpty(listaIdsTarefasComFalhasDeadlockTarefaDesconhecida)) {
                    GerarLogOperacaoPFWin("Vai tratar falhas de replicação do tipo 'Deadlock' - qtd: " + listaIdsTarefasComFalhasDeadlockTarefaDesconhecida.Count.ToString());

                    // neste caso, as tarefas com o 'deadlock' podem ter sido resolvidas, por isto o sistema apaga o IT do item com falha e tenta novamente replicar a tarefa
                    // este processo será retentado em loop e o sistema verifica se a tarefa já foi apagada
                    // se ela já foi apagada, indica que a tarefa foi replicada com sucesso
                    tratarTarefasReplicacaoComFalhaDeadlock(comunicacaoRetaguarda, query, filtroEmpresa, listaIdsTarefasComFalhasDeadlockTarefaDesconhecida, out idsItensFalhasDeadlockReferentesTarefasInexistentes, out dadosTarefasDeadlockResolvido);
                }

                // Upper-cases the whole query and inserts FIRST into every SELECT it contains; for
                // example "select * from fila" with a limit of 50 becomes "SELECT FIRST 50 * FROM
                // FILA".
                query = query.ToUpper().Replace("SELECT", string.Format("SELECT FIRST {0}", qtdMaximaItensReplicacaoProcessamento));

                // Example: with idUltimoItemProcessado 120 this yields "replicacao_cfwin_id >
                // 120".
                string filtroSequenciaReplicacao = string.Format("replicacao_cfwin_id > {0}", idUltimoItemProcessado);

                // adiciona na query da fila de replicação as replicações que estavam em 'deadlock' ou falharam por outro motivo para tentar reprocessar
                if (!Util.IsNullOrEmpty(listaIdsTarefasComFalhasAProcessar)) {
                    // Example: failures [7,9] give "(replicacao_cfwin_id > 120 OR
                    // replicacao_cfwin_id IN (7,9))"; the parentheses keep the OR from binding
                    // with the company filter that is ANDed in later.
                    filtroSequenciaReplicacao = "(" + filtroSequenciaReplicacao + string.Format(" OR replicacao_cfwin_id IN ({0})", string.Join(",", listaIdsTarefasComFalhasAProcessar)) + ")";
                }

                // consulta a fila de replicação - alguns comandos não permitem nem 'WAIT' (seja 'PLAN', 'execute block', 'select from external file' etc)

                bool erroConsultaTarefasErroDeadlock = false;

                // primeiramente, tenta consultar com o filtro da empresa
                try {
                    // First attempt: company filter, with both the readCommitted and wait flags
                    // set.
                    string queryTarefasReplicacao = query + " WHERE " + filtroEmpresa + " AND " + filtroSequenciaReplicacao + " ORDER BY " + ordenacao;
                    dataSet = obterDadosPFWin(comunicacaoRetaguarda, queryTarefasReplicacao, false, true, true);

                } catch {
                    // Any exception, not only a deadlock, sends execution into the fallback below.
                    erroConsultaTarefasErroDeadlock = true;
                }

                if (erroConsultaTarefasErroDeadlock) {
                    // se falhar por qque deu erro de deadlock, tenta consultar sem ignorar tarefas em 'deadlock'
                    // se for o caso da consulta dar 'deadlock', isto fará a consulta falhar novamente
                    // where: não usa o filtro da empresa, pois como se trata de fila fica "achatada" por instalacao_id, empresa_id, sequencia_controle e seq_replicacao e ao adicionar o id da empresa na consulta acaba pegando tarefas na ordem maior e deixando
                    //        a lista desordenada o que causa que novas tarefas não sejam consultadas e não sejam replicadas (contra medida de segurança na consulta depois quebra a sequência de replicação)
                    GerarLogOperacaoPFWin("Após erro na consulta das tarefas de replicação, vai tentar consultar ignorando as tarefas que possam estar em 'deadlock'");
                    // The fallback drops the company filter and clears readCommitted; an exception
                    // here goes to the outer catch, which sets descricaoErro.
                    string queryTarefasErroDeadlock = query + " WHERE " + filtroSequenciaReplicacao + " ORDER BY " + ordenacao;
                    dataSet = obterDadosPFWin(comunicacaoRetaguarda, queryTarefasErroDeadlock, false, false, true);

                    if (Util.VerificarExistenciaConteudoDataSet(dataSet)) {
                        GerarLogOperacaoPFWin("Conseguiu fazer a consulta ignorando possíveis tarefas em 'deadlock'. Qtd tarefas encontradas: " + dataSet.Tables[0].Rows.Count);

                        // verifica tarefas novas com falha de deadlock, para registrar as falhas na tabela de falhas de replicação e na fila de TCs com falha (para aguardar HRs para nova tentativa)
                        // consegue isto ao detectar que no ID de tarefa retornado da consulta anterior existe algum "buraco", indicando tarefa não retornada por conta de 'deadlock'
                        idsItensNovasFalhasDeadlock = new List<int>();

                        // Gaps count only above idUltimoItemProcessado; e.g. last 100 and rows
                        // 101, 104, 105 mark 102 and 103 as new deadlock failures.
                        Int32 idAnteriorReplicacao = idUltimoItemProcessado;
                        foreach (DataRow registro in dataSet.Tables[0].Rows) {
                            // Column 0 must hold the integer task ID; Field<Int32> throws for
                            // DBNull or another type.
                            Int32 idReplicacaoAtual = registro.Field<Int32>(0);

                            // The first condition keeps rows that came back only through the
                            // failure IN list from opening a gap by themselves.
                            if (idReplicacaoAtual > idUltimoItemProcessado && (idReplicacaoAtual - idAnteriorReplicacao) > 1) {
                                Int32 idBuracoItem = idAnteriorReplicacao;
                                while (++idBuracoItem < idReplicacaoAtual) {
                                    idsItensNovasFalhasDeadlock.Add(idBuracoItem);
                                }
                            }

                            if (idReplicacaoAtual > idAnteriorReplicacao) { idAnteriorReplicacao = idReplicacaoAtual; }
                        }

                        // Repeats the query with the company filter so the returned rows are
                        // limited to this company, while the gaps found in the unfiltered list
                        // stay in idsItensNovasFalhasDeadlock.
                        string queryTarefasDeadlock = query + " WHERE " + filtroEmpresa + " AND " + filtroSequenciaReplicacao + " ORDER BY " + ordenacao;
                        dataSet = obterDadosPFWin(comunicacaoRetaguarda, queryTarefasDeadlock, false, false, true);

                    } else {
                        // dataSet keeps whatever the fallback returned, null or empty, and
                        // idsItensNovasFalhasDeadlock stays null.
                        GerarLogOperacaoPFWin("Conseguiu fazer a consulta ignorando possíveis tarefas em 'deadlock', mas não encontrou nenhuma tarefa");
                    }

                }

            } catch (Exception ex) {
                // On any failure the method returns a null DataSet with descricaoErro set; out
                // lists already filled by the deadlock handling keep their values.
                descricaoErro = Util.GetExceptionDetails(ex);
                GerarLogOperacaoPFWin("ERRO ao tentar consultar as próximas tarefas de replicação: " + descricaoErro);

                dataSet = null;
            }

            // consulta dados para as tarefas com problema de 'deadlock', mas que foram resolvidas
            if (!Util.IsNullOrEmpty(listaIdsTarefasComFalhasDeadlockTarefaConhecida)) {

                // Example: [5,8] gives "replicacao_cfwin_id IN (5,8)"; this step runs even when
                // the main query failed.
                string whereTarefaDeadlockResolvido = string.Format("replicacao_cfwin_id IN ({0})", string.Join(",", listaIdsTarefasComFalhasDeadlockTarefaConhecida));

                try {
                    string queryTarefasDeadlock = query + " WHERE " + filtroEmpresa + " AND " + whereTarefaDeadlockResolvido + " ORDER BY " + ordenacao;
                    DataSet dadosTarefasDeadlock = obterDadosPFWin(comunicacaoRetaguarda, queryTarefasDeadlock, false, false, true);
                    if (dataSet != null && Util.VerificarExistenciaConteudoDataSet(dadosTarefasDeadlock)) {
                        DataTable tabelaDadosTarefasDeadlock = dadosTarefasDeadlock.Tables[0];
                        // The table is detached first because DataSet.Tables.Add throws for a
                        // table that still belongs to another DataSet.
                        dadosTarefasDeadlock.Tables.RemoveAt(0);

                        // The name keeps these rows apart from the main task table inside the
                        // returned DataSet.
                        tabelaDadosTarefasDeadlock.TableName = "TarefasDeadlock";

                        dataSet.Tables.Add(tabelaDadosTarefasDeadlock);
                    }

                } catch (Exception ex) {
                    descricaoErro = Util.GetExceptionDetails(ex);
                    GerarLogOperacaoPFWin("ERRO ao tentar consultar os dados para a replicação das tarefas que tiveram o 'deadlock' resolvido: " + descricaoErro);

                    // A failure here also discards the main result, so the caller gets null for
                    // both.
                    dataSet = null;
                }
            }

            return dataSet;
        }

        // faz tratamento de falhas de replicação com falhas 'Deadlock'
        // neste caso, a tarefa deve ser tentada replicar e caso seja sucesso na replicação o sistema apaga do IT[IT_RETRY] o campo REPLICACAO_CFWIN_ID[IT_RETRY] e a próxima execução do job de replicação ignorará esta tarefa (caso ela ainda não tenha sido removida da fila de tarefas com falhas)
        private void tratarTarefasReplicacaoComFalhaDeadlock(Data.Interfaces.IComunicacaoRetaguarda comunicacaoRetaguarda, string query, string filtroEmpresa, List<int> listaIdsTarefasComFalhasDeadlock, out List<int> idsItensFalhasDeadlockReferentesTarefasInexistentes, out List<Data.ReplicacaoFalha> dadosTarefasDeadlockResolvido) {
            // Both lists are created only when their first entry is added, so the caller can
            // receive null.
            idsItensFalhasDeadlockReferentesTarefasInexistentes = null;
            dadosTarefasDeadlockResolvido = null;

            // Counts tasks tested and left unresolved since the last success; a success resets it,
            // and at 5 the loop stops, leaving the remaining IDs for a later call.
            int qtdTestes = 0;
            foreach (int idTarefaReplicacao in listaIdsTarefasComFalhasDeadlock) {

                bool tarefaResolvidaDeadlock = false, verificandoDeadlock = false;

                // verifica se já foi testado nova replicação da tarefa (só testa de novo a tarefa se já passou 1 minuto do último teste)
                if (usarControleTestesResolucaoDeadlocks(idTarefaReplicacao, TiposOperacaoControleTesteDeadlock.VerificarNecessidadeNovoTesteResolucaoDeadlock)) {

                    GerarLogOperacaoPFWin("Tratando falha 'deadlock' da tarefa com ID " + idTarefaReplicacao.ToString());
                    verificandoDeadlock = true;

                    // The company filter makes tasks of other companies come back empty, so they
                    // are handled as nonexistent.
                    string queryTarefa = string.Format("{0} WHERE replicacao_cfwin_id = {1} AND {2}", query, idTarefaReplicacao, filtroEmpresa);

                    // consulta dados da tarefa de replicação
                    try {
                        // trata 'deadlock' resolvido
                        DataSet dadosTarefaReplicacao = obterDadosPFWin(comunicacaoRetaguarda, queryTarefa, false, true, false);
                        if (Util.VerificarExistenciaConteudoDataSet(dadosTarefaReplicacao)) {
                            GerarLogOperacaoPFWin("Conseguiu consultar tarefa de replicação");

                            string nomeTabela     = Replicador.Field<string>(dadosTarefaReplicacao.Tables[0].Rows[0], "TABELA");
                            string chavePrimaria  = Replicador.Field<string>(dadosTarefaReplicacao.Tables[0].Rows[0], "CHAVE_PRIMARIA");
                            string operacao       = Replicador.Field<string>(dadosTarefaReplicacao.Tables[0].Rows[0], "OPERACAO");

                            dadosTarefasDeadlockResolvido = dadosTarefasDeadlockResolvido ?? new List<Data.ReplicacaoFalha>();
                            // Composite keys joined by '|' get ChavePrimariaNumerica 0; for
                            // example "42" gives 42 and "3|7" gives 0.
                            dadosTarefasDeadlockResolvido.Add(new Data.ReplicacaoFalha { NomeTabela = nomeTabela, IdTarefaReplicacao = idTarefaReplicacao, ChavePrimaria = chavePrimaria, ChavePrimariaNumerica = chavePrimaria.IndexOf('|') < 0 ? Util.ToInt32(chavePrimaria) : 0, OperacaoReplicacao = operacao });

                        } else {
                            GerarLogOperacaoPFWin("Não encontrou tarefa de replicação, pois ela não existe ou pertence a outra empresa");
                            idsItensFalhasDeadlockReferentesTarefasInexistentes = idsItensFalhasDeadlockReferentesTarefasInexistentes ?? new List<int>();
                            // Reported to the caller as a missing task.
                            idsItensFalhasDeadlockReferentesTarefasInexistentes.Add(idTarefaReplicacao); // assim remove do IT e só prossegue no tratamento se a alteração do IT der certo
                        }

                        // Both found and not-found tasks count as resolved, and the timestamp
                        // entry is removed so the same ID would be tested at once if it failed
                        // again.
                        tarefaResolvidaDeadlock = true;
                        qtdTestes = 0;
                        usarControleTestesResolucaoDeadlocks(idTarefaReplicacao, TiposOperacaoControleTesteDeadlock.RemoverTarefaListaFalhasDeadlock);

                    } catch (Exception ex) {
                        tarefaResolvidaDeadlock = false;
                        GerarLogOperacaoPFWin("Não conseguiu consultar os dados da tarefa de replicação (tratamento de falha 'deadlock'). Erro: " + Util.GetExceptionDetails(ex));
                    }


                } else {
                    GerarLogOperacaoPFWin(string.Format("Não vai testar a resolução do deadlock da tarefa com ID {0}, pois ela foi testada há menos de 1 minuto", idTarefaReplicacao), true);
                }


                // verifica se pode/deve tentar as tarefas seguintes em caso de tarefa com falha
                if (verificandoDeadlock && !tarefaResolvidaDeadlock) {
                    // A timestamp is recorded only when a test actually ran, so a skipped task
                    // keeps its older time and can be retested sooner.
                    if (verificandoDeadlock) { usarControleTestesResolucaoDeadlocks(idTarefaReplicacao, TiposOperacaoControleTesteDeadlock.AtualizarHoraUltimoTeste); }

                    if (++qtdTestes >= 5) {
                        GerarLogOperacaoPFWin("Abortando tratamento das falhas 'deadlock' após 5 testes mal sucedidos");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// All three operations go through one method so that every access to the shared dictionary
        /// happens under the same lock.
        /// </summary>
        private enum TiposOperacaoControleTesteDeadlock {
            VerificarNecessidadeNovoTesteResolucaoDeadlock,
            AtualizarHoraUltimoTeste,
            RemoverTarefaListaFalhasDeadlock
        }

        /// <summary>
        /// Static, so it is shared by all instances and threads in the process; keyed by task ID,
        /// it holds the local time of the last failed test and is created on the first record.
        /// </summary>
        private static Dictionary<int, DateTime> dataHoraUltimoTratamentoFalhasDeadlock = null;
        private static Object lockObject = new Object();
        /// <summary>
        /// A separate lock that serializes only the file logging in web-service mode.
        /// </summary>
        private static Object lockObjectLog = new Object();

        /// <summary>
        /// The return value matters only for the verify operation; the other operations always
        /// return true.
        /// </summary>
        private static bool usarControleTestesResolucaoDeadlocks(int idTarefaReplicacao, TiposOperacaoControleTesteDeadlock tipoOperacao) {
            lock (lockObject) {
                switch (tipoOperacao) {
                    case TiposOperacaoControleTesteDeadlock.VerificarNecessidadeNovoTesteResolucaoDeadlock:
                        if (dataHoraUltimoTratamentoFalhasDeadlock != null && dataHoraUltimoTratamentoFalhasDeadlock.ContainsKey(idTarefaReplicacao)) {
                            double minutosDesdeUltimoTeste = DateTime.Now.Subtract(dataHoraUltimoTratamentoFalhasDeadlock[idTarefaReplicacao]).TotalMinutes;
                            // Example: last test at 10:00:00 and now 10:00:40 gives 0.67 minutes,
                            // so it returns false; an elapsed time of zero or less allows a
                            // retest.
                            if (minutosDesdeUltimoTeste > 0 && minutosDesdeUltimoTeste < 1) { return false; }
                        }
                        break;
                    case TiposOperacaoControleTesteDeadlock.AtualizarHoraUltimoTeste:
                        if (dataHoraUltimoTratamentoFalhasDeadlock == null) { dataHoraUltimoTratamentoFalhasDeadlock = new Dictionary<int, DateTime>(); }
                        if (dataHoraUltimoTratamentoFalhasDeadlock.ContainsKey(idTarefaReplicacao)) { dataHoraUltimoTratamentoFalhasDeadlock[idTarefaReplicacao] = DateTime.Now; } else { dataHoraUltimoTratamentoFalhasDeadlock.Add(idTarefaReplicacao, DateTime.Now); }
                        break;
                    case TiposOperacaoControleTesteDeadlock.RemoverTarefaListaFalhasDeadlock:
                        if (dataHoraUltimoTratamentoFalhasDeadlock != null && dataHoraUltimoTratamentoFalhasDeadlock.ContainsKey(idTarefaReplicacao)) { dataHoraUltimoTratamentoFalhasDeadlock.Remove(idTarefaReplicacao); }
                        break;
                }

                return true;
            }
        }

        /// <summary>
        /// Runs the common queries in one call with wait set, then runs each deadlock-tested
        /// command alone with wait cleared, merging the non-empty results; a failing command throws
        /// out of the method, and descricaoErro is only reset to null.
        /// </summary>
        public DataSet ObterDadosPFWinComTesteDeadlock(Data.Interfaces.IComunicacaoRetaguarda comunicacaoRetaguarda, out string descricaoErro, string queriesParaExecucaoComum, string queriesParaExecucaoComTesteDeadlock) {
            descricaoErro = null;

            DataSet dataSet;
            if (!Util.IsNullOrTrimEmpty(queriesParaExecucaoComum)) {
                // comandos sem testes de deadlock
                dataSet = obterDadosPFWin(comunicacaoRetaguarda, queriesParaExecucaoComum, false, true, true);
            } else {
                // With no common queries, the merged result starts from an empty DataSet.
                dataSet = new DataSet();
            }

            if (!Util.IsNullOrTrimEmpty(queriesParaExecucaoComTesteDeadlock)) {
                // Line breaks are removed so that only the separator splits the text into
                // commands; empty pieces are dropped by the split.
                queriesParaExecucaoComTesteDeadlock = queriesParaExecucaoComTesteDeadlock.Replace("\r", "").Replace("\n", "");

                // In direct mode the communication object must be a ComunicacaoConexaoDireta,
                // since the as-cast gives null for any other implementation.
                string charSeparador = executandoWebService ? OperacoesWS.SeparadorComandosSQL : (comunicacaoRetaguarda as ComunicacaoConexaoDireta).SeparadorComandos;

                // comandos com testes de deadlock
                string[] comandosTesteDeadlock = queriesParaExecucaoComTesteDeadlock.Split(new string[] { charSeparador }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string queryQuery in comandosTesteDeadlock) {

                    DataSet dataSetTesteDeadlock = obterDadosPFWin(comunicacaoRetaguarda, queryQuery, false, true, false);
                    // DataSet.Merge combines tables with the same name, so rows from commands that
                    // return matching table names pile up in one table.
                    if (Util.VerificarExistenciaConteudoDataSet(dataSetTesteDeadlock)) { dataSet.Merge(dataSetTesteDeadlock); }
                }
            }

            return dataSet;
        }

        /// <summary>
        /// All reads pass through this method, and commit, readCommitted and wait are forwarded
        /// unchanged.
        /// </summary>
        private DataSet obterDadosPFWin(Data.Interfaces.IComunicacaoRetaguarda comunicacaoRetaguarda, string comando, bool commit, bool readCommitted, bool wait) {
            if (executandoWebService) {
                string erro;
                DataSet dadosWS = obterGerenciadorOperacoesWS().ObterDadosPFWin(out erro, comando, commit, readCommitted, wait);
                // The web-service path returns data or null; null is turned into an exception
                // carrying the service's error text.
                if (dadosWS != null) { return dadosWS; } else { throw new Exception(erro); }

            } else {
                DataSet dataSet = (comunicacaoRetaguarda as ComunicacaoConexaoDireta).ObterDados(comando, commit, readCommitted, wait);

                return dataSet;
            }
        }

        /// <summary>
        /// This overload always logs, whatever the detailed-log setting.
        /// </summary>
        public void GerarLogOperacaoPFWin(string texto) { GerarLogOperacaoPFWin(texto, false); }

        // adicionado para utilizar as mesmas configurações dos logs no serviço
        // utilizado pela aplicação web
        public void GerarLogOperacaoPFWin(string texto, bool apenasSeLogDetalhadoAtivo) {

            // In web-service mode the detailed-only flag is ignored; output depends only on the
            // GerarLog app setting being "true", compared after trimming and ignoring case.
            if (executandoWebService) {
                lock (lockObjectLog) {
                    try {
                        if (ConfigurationManager.AppSettings["GerarLog"] == null || ConfigurationManager.AppSettings["GerarLog"].ToLower().Trim() != "true") { return; }

                        if (!System.IO.Directory.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\Logs"))) { System.IO.Directory.CreateDirectory(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\Logs")); }

                        // One file per day in the Logs folder one level above the base directory,
                        // opened in append mode and closed after each line while the lock is held,
                        // so concurrent calls do not collide on the file.
                        System.IO.StreamWriter sw = new System.IO.StreamWriter(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\Logs", string.Format("LogWS - {0:yyyy-MM-dd}.log", DateTime.Today)), true, Encoding.Default);
                        try {
                            sw.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " - " + texto);
                            sw.Flush();
                        } finally {
                            sw.Close();
                            sw.Dispose();
                        }
                        sw = null;

                    } catch (Exception ex) {
                        // On failure, the exception and the original text go to a separate ERRO
                        // file, and any error there is swallowed so that logging never throws to
                        // the caller.
                        try {
                            System.IO.StreamWriter sw = new System.IO.StreamWriter(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\Logs", string.Format("ERRO - LogWS - {0:yyyy-MM-dd}.log", DateTime.Today)), true, Encoding.Default);
                            try {
                                sw.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " - " + Util.GetExceptionDetails(ex));
                                sw.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " - Texto Log: " + texto);
                                sw.Flush();
                            } finally {
                                sw.Close();
                            }

                        } catch {
                            // ignora
                        }
                    }
                }

            } else {
                // In service mode, detailed-only messages are written only when
                // CacheDados.GerarLogsAdicionais is on.
                if (!apenasSeLogDetalhadoAtivo || Data.CacheDados.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, texto);
            }
        }
    }
}
