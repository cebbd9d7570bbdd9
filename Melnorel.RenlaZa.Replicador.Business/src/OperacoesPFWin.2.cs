using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Replicador.Business
{
	/// <summary>
	/// Gerencia as operações de leitura no banco de dados do PF Win (diretamente no banco do PF Win ou via web service remoto)
	/// </summary>
	public class OperacoesPFWin
	{
		/// <summary>
		/// <para>Informa se esta instância está sendo executada através do web service.</para>
		/// <para>Valores possíveis: true ou false.</para>
		/// </summary>
		private bool executandoWebService;
        /// <summary>
        /// <para>Informa a instância do object de categoria Operacoes que será utilizada para as operações que envolvem a manipulação de dados via web service</para>
        /// </summary>
        private OperacoesWS operacoesWS;

        private static Dictionary<int, DateTime> dataHoraUltimoTratamentoFalhasDeadlock = null;

        private static object lockObject = new object();

        private static object lockObjectLog = new object();
     
		/// <summary>
		/// Retorna instância da classe que lida com as operações de manipulação de dados via web service
		/// </summary>
		/// <returns></returns>
        private OperacoesWS obterGerenciadorOperacoesWS()
        {
            if (operacoesWS != null)
            {
                return operacoesWS;
            }

            operacoesWS = new OperacoesWS();
            
			return operacoesWS;
        }
		
        /// <summary>
        /// Construtor da classe.
        /// </summary>
        /// <param name="_executandoWebService"></param>
		public OperacoesPFWin(bool _executandoWebService)
		{
			executandoWebService = _executandoWebService;
            GerarLogOperacaoPFWin("Iniciando gerenciador de operações PFWin - WS? " + (executandoWebService ? "SIM" : "NÃO"));
		}

        /// <summary>
        /// Obtém os itens para que sejam replicados para os Postos devido a alguma alteração em 
        /// algum de seus registros
        /// </summary>
        /// <param name="comunicacaoRetaguarda">Conexão usada para a obteção das tarefas de replicação</param>
        /// <param name="descricaoErro">Descrição do erro ocorrido na consulta</param>
        /// <param name="query">SELECT principal usado na consulta de solicitações de replicação. ATENÇÃO: é esperado que a primeira coluna da query seja o ID da tarefa de replicação</param>
        /// <param name="filtroEmpresa">Sub-select utilizado na consulta da fila de replicação. Trata-se de uma clausula WHERE adicional para obter o ID das empresas de um ramo</param>        
        /// <param name="qtdMaximaItensReplicacaoProcessamento">Quantidade máxima de tarefas de replicação que serão recebidas</param>
        /// <param name="idUltimoItemProcessado">Último registro da fila de replicação que foi processado. A partir deste registro que será extraída a fila de replicação</param>
        /// <param name="listaIdsTarefasComFalhasAProcessar">Lista de IDs de tarefas com falhas de replicação que precisam ser verificadas novamente</param>
        /// <param name="listaIdsTarefasComFalhasDeadlockTarefaDesconhecida">Lista de IDs de tarefas com falhas de replicação que precisam ser verificadas novamente (erro de deadlock, mas sem referência a tarefa que causou o erro)</param>
        /// <param name="listaIdsTarefasComFalhasDeadlockTarefaConhecida">Lista de IDs de tarefas com falhas de replicação que precisam ser verificadas novamente (erro de deadlock, com referência identificada para a tarefa que causou o erro)</param>
        /// <param name="idsItensNovasFalhasDeadlock">Lista de IDs de tarefas que provocaram erro por deadlock</param>
        /// <param name="idsItensFalhasDeadlockReferentesTarefasInexistentes">Lista de IDs de tarefas que, embora tenham erro de deadlock, não foram identificadas na base de dados</param>
        /// <param name="dadosTarefasDeadlockResolvido">Lista contendo dados das tarefas cujas falhas de 'deadlock' foram resolvidas</param>
        /// <returns></returns>
        public DataSet ObterItensReplicacao(IComunicacaoRetaguarda comunicacaoRetaguarda, out string descricaoErro, string query, string filtroEmpresa, int qtdMaximaItensReplicacaoProcessamento, int idUltimoItemProcessado, List<int> listaIdsTarefasComFalhasAProcessar, List<int> listaIdsTarefasComFalhasDeadlockTarefaDesconhecida, List<int> listaIdsTarefasComFalhasDeadlockTarefaConhecida, out List<int> idsItensNovasFalhasDeadlock, out List<int> idsItensFalhasDeadlockReferentesTarefasInexistentes, out List<ReplicacaoFalha> dadosTarefasDeadlockResolvido)
        {
            descricaoErro = null;

            DataSet dstItensReplicacao = null;
            idsItensFalhasDeadlockReferentesTarefasInexistentes = null;
            idsItensNovasFalhasDeadlock = null;
            dadosTarefasDeadlockResolvido = null;
            string orderByComRowNumber = "replicacao_cfwin_id ASC";
            
            GerarLogOperacaoPFWin("Vai consultar itens da fila de replicação", true);

            try
            {
                #region Trata tarefas que tiveram falha de 'deadlock' e estão sendo reprocessados mas não tem referência exata da tarefa
                // Ocorreram casos de a falha de deadlock ocorrer e o log de replicação não conseguir recuperar a referência exata da tarefa que corresponderia ao 'deadlock'
                // Neste caso, o conteúdo da lista 'listaIdsTarefasComFalhasDeadlockTarefaDesconhecida' será o ID de uma das tarefas em deadlock
                // Caso esta lista possua conteúdo, irá tratar as tarefas cujo erro de 'deadlock' não gera referências as tarefas que terão geraram o problema
                if (!Util.IsNullOrEmpty(listaIdsTarefasComFalhasDeadlockTarefaDesconhecida))
                {
                    GerarLogOperacaoPFWin("Vai tratar falhas de replicação do tipo 'Deadlock' - qtd: " + listaIdsTarefasComFalhasDeadlockTarefaDesconhecida.Count);
                    tratarTarefasReplicacaoComFalhaDeadlock(comunicacaoRetaguarda, query, filtroEmpresa, listaIdsTarefasComFalhasDeadlockTarefaDesconhecida, out idsItensFalhasDeadlockReferentesTarefasInexistentes, out dadosTarefasDeadlockResolvido);
                }
                #endregion

                #region Trata consulta principal da replicação
                query = query.ToUpper().Replace("SELECT", string.Format("SELECT FIRST {0}", qtdMaximaItensReplicacaoProcessamento));
                string filtroRegistros = string.Format("replicacao_cfwin_id > {0}", idUltimoItemProcessado);            

                
                // Caso existam tarefas com falha de deadlock para serem reprocessadas, vai incluí-las na consulta
                if (!Util.IsNullOrEmpty(listaIdsTarefasComFalhasAProcessar))
                {
                    filtroRegistros = "(" + filtroRegistros + string.Format(" OR replicacao_cfwin_id IN ({0})", string.Join(",", listaIdsTarefasComFalhasAProcessar)) + ")";
                }

                bool tentarNovamente = false;
                // Tenta realizar consulta da forma tradicional, acessando tarefas de replicação da empresa e que não estão em deadlock
                try
                {
                    string queryFinal = query + " WHERE " + filtroEmpresa + " AND " + filtroRegistros + " ORDER BY " + orderByComRowNumber;
                    dstItensReplicacao = obterDadosPFWin(comunicacaoRetaguarda, queryFinal, false, true, true);
                }
                catch
                {                
                    tentarNovamente = true;
                }
                
                /* Caso tenha ocorrido algum erro ao executar a query, vai tentar consultar novamente ignorando quais tarefas estão em 'Deadlock' porque posivelmente algum destes itens pode estar impossibilitando a consulta
                 * Isso poderia ser resolvido com a alteração da WITH NO LOCK para UNCOMMITED, mas então serão obtidos dados contaminados (que não são definitivos). Como o sistema da RenlaZa obtém informações do PF (e vice-versa) e posteriormente
                 * gera uma string para executar um UPDATE criando vínculos entre os registros (chaves de relacionamento), então vai ser necessário realizar uma consulta passando NO LOCK para assegurar que sejam obtidos apenas dados definitivos
                */            
                if (tentarNovamente)
                {
                    GerarLogOperacaoPFWin("Após erro na consulta das tarefas de replicação, vai tentar consultar ignorando as tarefas que possam estar em 'deadlock'");
                    string queryFinal = query + " WHERE " + filtroRegistros + " ORDER BY " + orderByComRowNumber;
                    dstItensReplicacao = obterDadosPFWin(comunicacaoRetaguarda, queryFinal, false, false, true);
                    
                    // Caso tenha conseguido consultar ignorando as tarefas que estão em deadlock, vai verificar se alguma tarefa apresentou numeração não contínua, mesmo que não tenha informado sobre o Deadlock
                    // Depois vai realizar nova consulta aplicando o filtro da empresa
                    if (Util.VerificarExistenciaConteudoDataSet(dstItensReplicacao))
                    {
                        GerarLogOperacaoPFWin("Conseguiu fazer a consulta ignorando possíveis tarefas em 'deadlock'. Qtd tarefas encontradas: " + dstItensReplicacao.Tables[0].Rows.Count);
                        idsItensNovasFalhasDeadlock = new List<int>();
                        int idTarefaReferencia = idUltimoItemProcessado;

                        foreach (DataRow row in dstItensReplicacao.Tables[0].Rows)
                        {
                            int idTarefa = row.Field<int>(0);

                            if (idTarefa > idUltimoItemProcessado)
                            {
                                if ((idTarefa - idTarefaReferencia) > 1)
                                {
                                    int idTarefaSaltada = idTarefaReferencia;

                                    while (true)
                                    {
                                        idTarefaSaltada++;

                                        if (idTarefaSaltada >= idTarefa)
                                        {
                                            break;
                                        }

                                        idsItensNovasFalhasDeadlock.Add(idTarefaSaltada);
                                    }
                                }
                            }

                            idTarefaReferencia = Math.Max(idTarefaReferencia, idTarefa);
                        }

                        queryFinal = query + " WHERE " + filtroEmpresa + " AND " + filtroRegistros + " ORDER BY " + orderByComRowNumber;
                        dstItensReplicacao = obterDadosPFWin(comunicacaoRetaguarda, queryFinal, false, false, true);
                    }
                    else
                    {
                        GerarLogOperacaoPFWin("Conseguiu fazer a consulta ignorando possíveis tarefas em 'deadlock', mas não encontrou nenhuma tarefa");
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                descricaoErro = Util.GetExceptionDetails(ex);
                GerarLogOperacaoPFWin("ERRO ao tentar consultar as próximas tarefas de replicação: " + descricaoErro);
                dstItensReplicacao = null;
            }

            // Caso existam tarefas com problemas de deadlock e que a referência da tarefa foi identificada, vai tratar a obtenção de suas informações que serão retornados nesta consulta
            if (!Util.IsNullOrEmpty(listaIdsTarefasComFalhasDeadlockTarefaConhecida))
            {
                string filtroRegistrosReferentesTarefasDeadlockResolvido = string.Format("replicacao_cfwin_id IN ({0})", string.Join(",", listaIdsTarefasComFalhasDeadlockTarefaConhecida));

                try
                {                    
                    string queryFinal = query + " WHERE " + filtroEmpresa + " AND " + filtroRegistrosReferentesTarefasDeadlockResolvido + " ORDER BY " + orderByComRowNumber;
                    DataSet dstTarefas = obterDadosPFWin(comunicacaoRetaguarda, queryFinal, false, false, true);
                   
                    if (dstItensReplicacao != null && Util.VerificarExistenciaConteudoDataSet(dstTarefas))
                    {
                        // Como é o conteúdo de uma segunda consulta, então copia a tabela que contém os dados solicitados para o primeiro DataSet que será retornado nesta função
                        DataTable dtb = dstTarefas.Tables[0];
                        dstTarefas.Tables.RemoveAt(0);
                        dtb.TableName = "TarefasDeadlock";
                        dstItensReplicacao.Tables.Add(dtb); 
                    }
                }
                catch (Exception ex)
                {
                    descricaoErro = Util.GetExceptionDetails(ex);
                    GerarLogOperacaoPFWin("ERRO ao tentar consultar os dados para a replicação das tarefas que tiveram o 'deadlock' resolvido: " + descricaoErro);
                    dstItensReplicacao = null;
                }
            }
            
            return dstItensReplicacao;
        }

        private void tratarTarefasReplicacaoComFalhaDeadlock(IComunicacaoRetaguarda comunicacaoRetaguarda, string query, string filtroEmpresa, List<int> listaIdsTarefasComFalhasDeadlock, out List<int> idsItensFalhasDeadlockReferentesTarefasInexistentes, out List<ReplicacaoFalha> dadosTarefasDeadlockResolvido)
        {
            idsItensFalhasDeadlockReferentesTarefasInexistentes = null;
            dadosTarefasDeadlockResolvido = null;
            int qtdErros = 0;

            foreach (int idTarefaReplicacao in listaIdsTarefasComFalhasDeadlock)
            {
                bool consultaExecutadaComSucesso = false;
                bool tarefaInclusaTesteResolucaoDeadlock = false;
                
                if (usarControleTestesResolucaoDeadlocks(idTarefaReplicacao, TiposOperacaoControleTesteDeadlock.VerificarNecessidadeNovoTesteResolucaoDeadlock))
                {
                    GerarLogOperacaoPFWin("Tratando falha 'deadlock' da tarefa com ID " + idTarefaReplicacao);
                    tarefaInclusaTesteResolucaoDeadlock = true;

                    string queryTarefaDeadlockResolvido = string.Format("{0} WHERE replicacao_cfwin_id = {1} AND {2}", query, idTarefaReplicacao, filtroEmpresa);

                    try
                    {
                        DataSet dstConsultaTarefaReferentedeadlockResolvido = obterDadosPFWin(comunicacaoRetaguarda, queryTarefaDeadlockResolvido, false, true, false);

                        if (Util.VerificarExistenciaConteudoDataSet(dstConsultaTarefaReferentedeadlockResolvido))
                        {
                            GerarLogOperacaoPFWin("Conseguiu consultar tarefa de replicação");
                            
                            string tabela = dstConsultaTarefaReferentedeadlockResolvido.Tables[0].Rows[0].Field<string>("TABELA");
                            string chavePrimaria = dstConsultaTarefaReferentedeadlockResolvido.Tables[0].Rows[0].Field<string>("CHAVE_PRIMARIA");
                            string operacao = dstConsultaTarefaReferentedeadlockResolvido.Tables[0].Rows[0].Field<string>("OPERACAO");

                            if  (dadosTarefasDeadlockResolvido == null)
                            {
                                dadosTarefasDeadlockResolvido = new List<ReplicacaoFalha>();
                            }

                            dadosTarefasDeadlockResolvido.Add(new ReplicacaoFalha()
                            {
                                NomeTabela = tabela,
                                IdTarefaReplicacao = idTarefaReplicacao,
                                ChavePrimaria = chavePrimaria,
                                ChavePrimariaNumerica = chavePrimaria.IndexOf('|') < 0 ? Util.ToInt32(chavePrimaria) : 0,
                                OperacaoReplicacao = operacao
                            });
                        }                                
                        else
                        {
                            GerarLogOperacaoPFWin("Não encontrou tarefa de replicação, pois ela não existe ou pertence a outra empresa");

                            if (idsItensFalhasDeadlockReferentesTarefasInexistentes == null)
                            {
                                idsItensFalhasDeadlockReferentesTarefasInexistentes = new List<int>();
                            }

                            idsItensFalhasDeadlockReferentesTarefasInexistentes.Add(idTarefaReplicacao);
                        }
                        
                        qtdErros = 0;
                        consultaExecutadaComSucesso = true;
                        usarControleTestesResolucaoDeadlocks(idTarefaReplicacao, TiposOperacaoControleTesteDeadlock.RemoverTarefaListaFalhasDeadlock);
                    }
                    catch (Exception ex)
                    {
                        consultaExecutadaComSucesso = false;
                        GerarLogOperacaoPFWin("Não conseguiu consultar os dados da tarefa de replicação (tratamento de falha 'deadlock'). Erro: " + Util.GetExceptionDetails(ex));
                    }
                }
                else
                {
                    GerarLogOperacaoPFWin(string.Format("Não vai testar a resolução do deadlock da tarefa com ID {0}, pois ela foi testada há menos de 1 minuto", idTarefaReplicacao), true);
                }

                if (tarefaInclusaTesteResolucaoDeadlock && !consultaExecutadaComSucesso)
                {
                    // Caso a tarefa tenha sido incluida novamente para teste de re-processamento, então atualiza a data da última execução
                    if (tarefaInclusaTesteResolucaoDeadlock)
                    {
                        usarControleTestesResolucaoDeadlocks(idTarefaReplicacao, TiposOperacaoControleTesteDeadlock.AtualizarHoraUltimoTeste);
                    }
                    
                    qtdErros++;

                    if (qtdErros >= 5)
                    {
                        GerarLogOperacaoPFWin("Abortando tratamento das falhas 'deadlock' após 5 testes mal sucedidos");
                        break;
                    }
                }
            }
        }

        private enum TiposOperacaoControleTesteDeadlock
        {
            VerificarNecessidadeNovoTesteResolucaoDeadlock,
            AtualizarHoraUltimoTeste,
            RemoverTarefaListaFalhasDeadlock
        }

        private static bool usarControleTestesResolucaoDeadlocks(int idTarefaReplicacao, TiposOperacaoControleTesteDeadlock tipoOperacao)
        {
            lock (lockObject)
            {
                switch (tipoOperacao)
                {
                    case TiposOperacaoControleTesteDeadlock.VerificarNecessidadeNovoTesteResolucaoDeadlock:
                        if (dataHoraUltimoTratamentoFalhasDeadlock != null && 
                            dataHoraUltimoTratamentoFalhasDeadlock.ContainsKey(idTarefaReplicacao))
                        {
                            double minutosUltimoTratamentoTarefaDeadlock = DateTime.Now.Subtract(dataHoraUltimoTratamentoFalhasDeadlock[idTarefaReplicacao]).TotalMinutes;

                            if (minutosUltimoTratamentoTarefaDeadlock > 0 && minutosUltimoTratamentoTarefaDeadlock < 1)
                            {                                
                                return false;
                            }
                        }

                        break;

                    case TiposOperacaoControleTesteDeadlock.AtualizarHoraUltimoTeste:
                        if (dataHoraUltimoTratamentoFalhasDeadlock == null)
                        {
                            dataHoraUltimoTratamentoFalhasDeadlock = new Dictionary<int, DateTime>();
                        }

                        if (dataHoraUltimoTratamentoFalhasDeadlock.ContainsKey(idTarefaReplicacao))
                        {
                            dataHoraUltimoTratamentoFalhasDeadlock[idTarefaReplicacao] = DateTime.Now;
                        }
                        else
                        {
                            dataHoraUltimoTratamentoFalhasDeadlock.Add(idTarefaReplicacao, DateTime.Now);
                        }

                        break;

                    case TiposOperacaoControleTesteDeadlock.RemoverTarefaListaFalhasDeadlock:
                        if (dataHoraUltimoTratamentoFalhasDeadlock != null && 
                            dataHoraUltimoTratamentoFalhasDeadlock.ContainsKey(idTarefaReplicacao))
                        {
                            dataHoraUltimoTratamentoFalhasDeadlock.Remove(idTarefaReplicacao);   
                        }
    
                        break;
                }

                return true;
            }
            
        }

        /// <summary>
        /// Obtém dados do PF Win, executando separadamente cada consulta que pode ser afetada por 'deadlock'
        /// </summary>
        /// <param name="comunicacaoRetaguarda">Conexão usada para a obteção dos dados</param>
        /// <param name="descricaoErro">Descrição do erro ocorrido</param>
        /// <param name="queriesParaExecucaoComum">Query executada em uma única consulta</param>
        /// <param name="queriesParaExecucaoComTesteDeadlock">Queries executadas separadamente, divididas pelo separador de comandos</param>
        /// <returns></returns>
        public DataSet ObterDadosPFWinComTesteDeadlock(IComunicacaoRetaguarda comunicacaoRetaguarda, out string descricaoErro, string queriesParaExecucaoComum, string queriesParaExecucaoComTesteDeadlock)
        {
            descricaoErro = null;
            DataSet dst; 
            
            if (Util.IsNullOrTrimEmpty(queriesParaExecucaoComum))
            {
                dst = new DataSet();
            }
            else
            {
                dst = obterDadosPFWin(comunicacaoRetaguarda, queriesParaExecucaoComum, false, true, true);
            }
           
            if (!Util.IsNullOrTrimEmpty(queriesParaExecucaoComTesteDeadlock))
            {
                queriesParaExecucaoComTesteDeadlock = queriesParaExecucaoComTesteDeadlock.Replace("\r", "").Replace("\n", ""); // Remove os caracteres enter

                string separador = executandoWebService? OperacoesWS.SeparadorComandosSQL: (comunicacaoRetaguarda as ComunicacaoConexaoDireta).SeparadorComandos;
                string[] queries = queriesParaExecucaoComTesteDeadlock.Split(new[] { separador }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string query in queries)
                {
                    DataSet dstComTesteDeadlock = obterDadosPFWin(comunicacaoRetaguarda, query, false, true, false);

                    if (Util.VerificarExistenciaConteudoDataSet(dstComTesteDeadlock))
                    {
                        dst.Merge(dstComTesteDeadlock);
                    }
                }
            }

            return dst;
        }

        /// <summary>
        /// Obtém os dados do PF Win (via web service ou conexão direta)
        /// </summary>
        /// <param name="comunicacaoRetaguarda">Conexão usada para a obteção das tarefas de replicação</param>
        /// <param name="comando"></param>
        /// <param name="commit"></param>
        /// <param name="readCommitted"></param>
        /// <param name="wait"></param>
        /// <returns></returns>
        private DataSet obterDadosPFWin(IComunicacaoRetaguarda comunicacaoRetaguarda, string comando, bool commit, bool readCommitted, bool wait)
        {
            if (executandoWebService)
            {
                string descricaoErro;
                DataSet dstResultado = obterGerenciadorOperacoesWS().ObterDadosPFWin(out descricaoErro, comando, commit, readCommitted, wait);

                if (dstResultado != null)
                {
                    return dstResultado;
                }
                else
                {
                    throw new Exception(descricaoErro);
                }
            }
            else
            {
                return (comunicacaoRetaguarda as ComunicacaoConexaoDireta).ObterDados(comando, commit, readCommitted, wait);
            }            
        }
        
        /// <summary>
        /// Gera log do web service durante as execuções.
        /// </summary>
        /// <param name="texto"></param>
        public void GerarLogOperacaoPFWin(string texto)
        {
            GerarLogOperacaoPFWin(texto, false);
        }

        /// <summary>
        /// Gera log do web service durante as execuções.
        /// </summary>
        /// <param name="texto"></param>
        /// <param name="apenasSeLogDetalhadoAtivo"></param>
        public void GerarLogOperacaoPFWin(string texto, bool apenasSeLogDetalhadoAtivo)
        {
            if (this.executandoWebService)
            {
                lock (lockObjectLog)
                {
                    try
                    {
                        #region Verifica se o serviço está configurado para utilizar a função de log
                        string logConfiguracao = ConfigurationManager.AppSettings["GerarLog"];

                        if (logConfiguracao == null || logConfiguracao.ToLower().Trim() != "true")
                        {
                            return;
                        }
                        #endregion

                        if (!System.IO.Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\Logs")))
                        {
                            System.IO.Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\Logs"));
                        }

                        StreamWriter objStreamW = new StreamWriter(
                            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\Logs", string.Format("LogWS - {0:yyyy-MM-dd}.log", DateTime.Today)),
                            true,
                            Encoding.Default
                        );

                        try
                        {
                            objStreamW.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " - " + texto);
                            objStreamW.Flush();
                        }
                        finally
                        {
                            objStreamW.Close();
                            objStreamW.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            /*se ocorreu algum erro na gravação das instruções e comandos executados
                             * gera um outro log apenas de erro para saber a causa */
                            StreamWriter objStreamW = new StreamWriter(
                                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\Logs", string.Format("ERRO - LogWS - {0:yyyy-MM-dd}.log", DateTime.Today)),
                                true,
                                Encoding.Default
                            );
                            try
                            {
                                objStreamW.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " - " + Util.GetExceptionDetails(ex));
                                objStreamW.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " - Texto Log: " + texto);
                                objStreamW.Flush();
                            }
                            finally
                            {
                                objStreamW.Close();
                            }
                        }
                        catch
                        {
                            /*se a gravação do log de erro deu algum problema
                             * (locked por ex - acesso de vários usuários simultaneamente) ignora o erro*/
                        }
                    }
                }
            }
            else
            {
                if (!apenasSeLogDetalhadoAtivo || CacheDados.GerarLogsAdicionais)
                {
                    Util.GerarLog(TiposLog.GeracaoDeLogAvulso, texto);
                }
            }            
        }
	}
}
