/*
 * Runs one long-lived monitoring session for a single task queue, either of printer jobs or of SAT
 * operations, against its own copies of one or more database connections. Inicializar is the only
 * entry point: it opens each database, closes tasks left running, checks the printer or SAT with
 * up to three attempts, and then enters monitorar. Every two seconds, monitorar fetches pending
 * tasks from each open database and runs them one at a time. Failed jobs are retried and may wait
 * for an operator choice stored on the task row. An error that is not recovered ends the session
 * through tratarErro, which writes the message to the queue row in every open database. Shutdown
 * is a shared flag, set by Encerrar or by a sairGT.txt file next to the executable, and it is
 * checked between steps rather than interrupting them.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Melnorel.RenlaZa.SAT;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Melnorel.RenlaZa.GerenciadorTarefas.Business
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    using GerenciadorTarefas = Melnorel.RenlaZa.Business.GerenciadorTarefas;

    /// <summary>
    /// Inicializar blocks its calling thread for the whole session and raises all three events on
    /// that thread. Encerrar only sets a flag, so it takes effect at the next shutdown check, after
    /// the current device call, database call or sleep finishes.
    /// </summary>
    class MonitorFilaTarefas
    {
        /// <summary>
        /// Carries messages that do not stop monitoring, such as printer status text or a database
        /// that could not be opened.
        /// </summary>
        public delegate void DelegateEventoAvisoMonitoramento(MonitorFilaTarefas monitor, string msgAviso);
        /// <summary>
        /// Raised only at the normal end of Inicializar, after Encerrado is set; the error path
        /// raises the error event instead.
        /// </summary>
        public delegate void DelegateEventoEncerramentoMonitoramento(MonitorFilaTarefas monitor);
        /// <summary>
        /// Raised by tratarErro once monitoring has stopped, and also by a failed SAT task, after
        /// which monitoring continues.
        /// </summary>
        public delegate void DelegateEventoErroMonitoramento(MonitorFilaTarefas monitor, string msgErro);

        #region Propriedades públicas
        /// <summary>
        /// Fixed by the constructor. It selects which routing supplies the id and description,
        /// which device is opened, whether FilaImpressao or FilaSAT is read, and which tasks are
        /// fetched.
        /// </summary>
        private TiposTarefa tipoTarefasFila = TiposTarefa.Nenhum;
        /// <summary>
        /// Holds the copies made in the constructor, so opening and closing connections here never
        /// touches the objects the caller passed in.
        /// </summary>
        private List<ConexaoBancoDados> conexoesBancoDados = null;
        public event DelegateEventoErroMonitoramento EventoErroMonitoramento;
        public event DelegateEventoEncerramentoMonitoramento EventoEncerramentoMonitoramento;
        public event DelegateEventoAvisoMonitoramento EventoAvisoMonitoramento;
        #endregion

        #region Construtores
        /// <summary>
        /// Overload for SAT queues: the routing supplies the queue id, description, manufacturer
        /// and activation code. The code reads roteamentoFilaSAT only when tipoTarefas is
        /// ComandosSAT, so the two arguments must agree.
        /// </summary>
        public MonitorFilaTarefas(RoteamentoFilaSAT _roteamentoFilaSAT, TiposTarefa tipoTarefas, List<ConexaoBancoDados> conexoesBD) :
            this(tipoTarefas, conexoesBD)
        {
            this.roteamentoFilaSAT = _roteamentoFilaSAT;
        }
        /// <summary>
        /// Overload for printer queues. The routing supplies the queue id, description, printer
        /// address and cut settings, and it is read only when tipoTarefas is Impressao.
        /// </summary>
        public MonitorFilaTarefas(RoteamentoFilaImpressao _roteamentoFilaImpressao, TiposTarefa tipoTarefas, List<ConexaoBancoDados> conexoesBD) :
            this(tipoTarefas, conexoesBD)
        {
            this.roteamentoFilaImpressao = _roteamentoFilaImpressao;
        }

        /// <summary>
        /// Used on its own, this overload leaves both routing fields null, so IdFilaTarefas is 0
        /// and the description is empty. TiposTarefa.Nenhum is rejected only after the list has
        /// been copied.
        /// </summary>
        public MonitorFilaTarefas(TiposTarefa tipoTarefas, List<ConexaoBancoDados> conexoesBD)
        {
            this.tipoTarefasFila = tipoTarefas;

            //não vou usar o conexoesBD externo, e sim criar uma nova lista que só no final, no método FinalizarConexoes, é que vou fechar
            this.conexoesBancoDados = new List<ConexaoBancoDados>();
            foreach (ConexaoBancoDados c in conexoesBD)
            {
                // Only the listed settings are copied, so the open connection and session must be
                // created on each copy by abrirConexaoBD before they are used.
                this.conexoesBancoDados.Add(new ConexaoBancoDados()
                {
                    Apelido = c.Apelido,
                    Banco = c.Banco,
                    DadosConexao = c.DadosConexao,
                    Porta = c.Porta,
                    Senha = c.Senha,
                    Servidor = c.Servidor,
                    Usuario = c.Usuario,
                });
            }

            if (this.tipoTarefasFila == TiposTarefa.Nenhum)
                throw new Exception("Tipo de tarefa inválida!");
        }
        #endregion

        #region Propriedades
        #region Privadas
        /// <summary>
        /// Alias of the database currently being opened or scanned. The catch in Inicializar uses
        /// it to name the database in its failure message, so it is set before each open and each
        /// scan.
        /// </summary>
        private string apelidoBancoDadosAtual = null;
        /// <summary>
        /// Set by Encerrar or by the sairGT.txt check and never cleared. A second call to
        /// Inicializar on the same instance therefore skips straight to the end.
        /// </summary>
        private bool encerrarMonitoramento = false;
        /// <summary>
        /// Enables the per-cycle log lines. It is read once in Inicializar from the presence of
        /// Log.cfg or Log.cfg.txt in the executable folder.
        /// </summary>
        private bool gerarLogsAdicionais = false;
        StreamWriter log = null;
        DateTime dataUltimoArquivoLogCriado = DateTime.MinValue;
        #endregion
        #region Públicas
        public RoteamentoFilaImpressao RoteamentoFilaImpressao { get { return this.roteamentoFilaImpressao; } }
        public RoteamentoFilaSAT RoteamentoFilaSAT { get { return this.roteamentoFilaSAT; } }
        public List<ConexaoBancoDados> ConexoesBancoDados
        {
            get { return this.conexoesBancoDados; }
        }
        /// <summary>
        /// Returns the description only when the routing that matches the queue type exists. For
        /// example, a printer-type monitor built with only a SAT routing yields an empty string.
        /// </summary>
        public string DescricaoFilaTarefas
        {
            get
            {
                if (this.tipoTarefasFila == TiposTarefa.Impressao && this.roteamentoFilaImpressao != null)
                    return this.roteamentoFilaImpressao.DescricaoFilaTarefas;
                else if (this.tipoTarefasFila == TiposTarefa.ComandosSAT && this.roteamentoFilaSAT != null)
                    return this.roteamentoFilaSAT.DescricaoFila;
                else
                    return string.Empty;
            }
        }
        /// <summary>
        /// Follows the same rule as the description and returns 0 when the matching routing is
        /// missing. Every database query and every log prefix uses this id.
        /// </summary>
        public int IdFilaTarefas
        {
            get
            {
                if (this.tipoTarefasFila == TiposTarefa.Impressao && this.roteamentoFilaImpressao != null)
                    return this.roteamentoFilaImpressao.IdFila;
                else if (this.tipoTarefasFila == TiposTarefa.ComandosSAT && this.roteamentoFilaSAT != null)
                    return this.roteamentoFilaSAT.IdFila;
                else
                    return 0;
            }
        }
        /// <summary>
        /// Becomes true only when Inicializar finishes without an exception; after tratarErro it
        /// stays false.
        /// </summary>
        public bool Encerrado { get; set; }

        public TiposTarefa TipoTarefas { get { return this.tipoTarefasFila; } }
        #endregion
        #endregion

        #region Variáveis internas
        private RoteamentoFilaImpressao roteamentoFilaImpressao;
        private RoteamentoFilaSAT roteamentoFilaSAT;
        /// <summary>
        /// Keyed by alias, or by "sem nome" when there is none, so two connections without an alias
        /// share one timestamp.
        /// </summary>
        private Dictionary<string, DateTime> dataHoraUltimaTentativaConexaoBD;
        #endregion

        #region Públicos
        /// <summary>
        /// Runs the whole session in order: opening the databases, checking the device, then
        /// monitorar, which returns only on shutdown. Any exception from these steps, including
        /// those thrown by dispararExcecaoErroComunicacao or by monitorar losing every database, is
        /// caught below and turned into tratarErro.
        /// </summary>
        public void Inicializar()
        {
            try
            {
                gerarLog(string.Format("Inicializando monitoramento da fila de {0} número {1}", Util.GetDescription(tipoTarefasFila), IdFilaTarefas));

                // verificar se gerar logs adicionais (para não apareceram logs em "loop" toda hora quando não for essa a intenção)
                this.gerarLogsAdicionais = File.Exists(Path.Combine(Util.PastaExecutavel, "Log.cfg")) ||
                                           File.Exists(Path.Combine(Util.PastaExecutavel, "Log.cfg.txt"));
                gerarLog("Logs adicionais " + (gerarLogsAdicionais ? "ativados" : "desativados"));
                // Passes the same flag to CacheDados, so its extra logging follows the file check
                // made here.
                CacheDados.GerarLogsAdicionais = this.gerarLogsAdicionais;

                //verifica se foi solicitado o encerramento do aplicativo sairGT.txt
                if (!this.verificarExistenciaSolicitacaoEncerramento())
                {
                    // Becomes true as soon as one database is open. A database that fails only
                    // produces a warning in abrirConexaoBD, so the remaining databases are still
                    // tried.
                    bool temConexaoBancoDados = false;
                    foreach(ConexaoBancoDados dadosBanco in conexoesBancoDados)
                    { 
                        // Set before opening, so a database exception that reaches the catch names
                        // this alias.
                        apelidoBancoDadosAtual = dadosBanco.Apelido;

                        abrirConexaoBD(dadosBanco);

                        //verifica se foi solicitado o encerramento do aplicativo sairGT.txt
                        if (this.verificarExistenciaSolicitacaoEncerramento())
                            break;

                        if (dadosBanco.DbConnection != null && dadosBanco.DbConnection.State == System.Data.ConnectionState.Open)
                            temConexaoBancoDados = true;
                    }
                    // If none is open (for example, two databases that both fail their two
                    // attempts), the session stops here with the plural message and never reaches
                    // the device.
                    if (!temConexaoBancoDados)
                        throw new Exception(string.Format("Não conseguiu conexão com {0}", conexoesBancoDados.Count > 1 ? "nenhum dos bancos de dados configurados" : "o banco de dados configurado"));
                }

                //verifica se foi solicitado o encerramento do aplicativo sairGT.txt
                if (!this.verificarExistenciaSolicitacaoEncerramento())
                { 
                    if (tipoTarefasFila == TiposTarefa.Impressao)
                    {
                        gerarLog("Vai abrir comunicação com a impressora configurada no endereço " + (this.roteamentoFilaImpressao.EnderecoImpressora ?? "null"));

                        bool tentarNovamente;
                        int tentativa = 0;
                        do
                        {
                            tentarNovamente = false;
                            ++tentativa;
                            ResultadoMetodo resultadoInicializacaoImpressora = ComunicacaoImpressoraNaoFiscal.IniciarComunicacaoImpressoraNaoFiscal(this.roteamentoFilaImpressao);
                            if (resultadoInicializacaoImpressora.Sucesso)
                            {
                                // After a successful opening, the status is read once, and a
                                // non-empty description is raised as a warning without stopping.
                                RetornoImpressoraNaoFiscal retornoLeituraStatus = ComunicacaoImpressoraNaoFiscal.LerStatus();

                                if (retornoLeituraStatus.SucessoComando && !Util.IsNullOrTrimEmpty(retornoLeituraStatus.Descricao))
                                    EventoAvisoMonitoramento(this, retornoLeituraStatus.Descricao);

                                gerarLog("Conseguiu comunicação com a impressora" + (Util.IsNullOrTrimEmpty(retornoLeituraStatus.Descricao) ? string.Empty : " - Aviso retornado: " + retornoLeituraStatus.Descricao));
                            }
                            else
                            {
                                // Allows up to three attempts, two seconds apart. Attempts 1 and 2
                                // log and sleep; a third failure throws before the log line, so
                                // the waiting adds up to about four seconds.
                                if (tentativa >= 3)
                                    dispararExcecaoErroComunicacao(this.tipoTarefasFila, resultadoInicializacaoImpressora.Mensagem); //dispara exceção
                                gerarLog("Não conseguiu comunicação com a impressora, aguardando alguns segundos para tentar novamente");
                                Thread.Sleep(2000);
                                tentarNovamente = true;
                            }

                            //verifica se foi solicitado o encerramento do aplicativo sairGT.txt
                            if (this.verificarExistenciaSolicitacaoEncerramento())
                                break;

                        } while (tentarNovamente);
                    }
                    else if (tipoTarefasFila == TiposTarefa.ComandosSAT)
                    {
                        gerarLog("Vai consultar status operacional do SAT " + Util.GetDescription(this.roteamentoFilaSAT.FabricanteSAT));

                        bool tentarNovamente;
                        int tentativa = 0;
                        // Sets the manufacturer on both ComunicacaoSAT and SAT. Only the second
                        // call's result is checked, and a failure there stops before any status
                        // query.
                        ComunicacaoSAT.DefinirFabricanteSAT(this.roteamentoFilaSAT.FabricanteSAT);
                        ResultadoMetodo resultado = Melnorel.RenlaZa.SAT.SAT.DefinirFabricanteSAT(this.roteamentoFilaSAT.FabricanteSAT);
                        if (!resultado.Sucesso)
                            dispararExcecaoErroComunicacao(this.tipoTarefasFila, resultado.Mensagem);
                        do
                        {
                            tentarNovamente = false;
                            ++tentativa;

                            RetornoSAT retorno = ComunicacaoSAT.RealizarOperacaoSAT(OperacaoSAT.ConsultarStatusOperacional, this.roteamentoFilaSAT.CodigoAtivacao);
                            if (retorno.SucessoOperacao)
                            {
                                // The serial number returned by the device and the routing's
                                // activation code are stored together in
                                // ComunicacaoSAT.DadosEquipamentoSAT.
                                Melnorel.RenlaZa.Data.SAT sat = new Melnorel.RenlaZa.Data.SAT();
                                sat.NumeroSerie = retorno.NumeroSerieSAT;
                                sat.CodigoAtivacao = this.roteamentoFilaSAT.CodigoAtivacao;
                                ComunicacaoSAT.DadosEquipamentoSAT = sat;

                                gerarLog("Conseguiu consultar status operacional do SAT ");
                            }
                            else
                            {
                                // A reply that IsValido accepts but that is not a successful
                                // operation throws at once with its code and description, without
                                // retrying. A reply that is not valid gets up to three attempts,
                                // two seconds apart, as with the printer.
                                if (retorno.IsValido)
                                {
                                    this.dispararExcecaoErroComunicacao(this.tipoTarefasFila, string.Format("{0} - {1}", retorno.CodigoRetorno, retorno.DescricaoRetorno)); //dispara exceção
                                }
                                else
                                {
                                    if (tentativa >= 3)
                                        this.dispararExcecaoErroComunicacao(this.tipoTarefasFila, retorno.DescricaoRetorno);
                                    gerarLog("Não conseguiu comunicação com o SAT, aguardando alguns segundos para tentar novamente");
                                    Thread.Sleep(2000);
                                    tentarNovamente = true;
                                }
                            }

                            //verifica se foi solicitado o encerramento do aplicativo sairGT.txt
                            if (this.verificarExistenciaSolicitacaoEncerramento())
                                break;

                        } while (tentarNovamente);
                    }
                }

                // monitorar returns only after a shutdown request; then Encerrado is set and the
                // end event fires.
                if (!this.verificarExistenciaSolicitacaoEncerramento())
                    monitorar();
                this.Encerrado = true;

                this.EventoEncerramentoMonitoramento(this);
            }
            catch (Exception e)
            {
                // The full details are logged before the text shown to the operator may be
                // replaced below.
                string msgErro = Util.GetExceptionDetails(e);
                gerarLog("ERRO no monitoramento da fila: " + msgErro);

                // Database errors get a short text naming the alias. With apelidoBancoDadosAtual
                // set to Loja, the text ends in " 'Loja'"; with no alias, that part is omitted.
                if (DAO.IsDatabaseError(e))
                    msgErro = "Falha de conexão com o banco de dados" + (Util.IsNullOrTrimEmpty(this.apelidoBancoDadosAtual) ?
                                string.Empty : string.Format(" '{0}'", this.apelidoBancoDadosAtual));

                this.tratarErro(msgErro);
            }
        }

        /// <summary>
        /// Tries at most twice, two seconds apart, to reach the server, open the session and run
        /// the setup steps. Any exception inside that block counts as a failed attempt. After the
        /// second failure it raises a warning and returns without rethrowing, and callers detect
        /// the failure by checking the state of DbConnection.
        /// </summary>
        private void abrirConexaoBD(ConexaoBancoDados conexaoBD)
        {
            int qtdmMaximaVezesTentativas = 2;
            int tempoEsperaEntreTentativas = 2000;
            string apelidoBD = conexaoBD.Apelido ?? "sem nome";
            gerarLog("Vai abrir conexão com o banco de dados '" + apelidoBD + "'");

            // controle para só tentar abrir conexão, no máximo, a cada 5 minutos (esse controle evita excesso de logs sem que precise)
            if (this.dataHoraUltimaTentativaConexaoBD == null)
                this.dataHoraUltimaTentativaConexaoBD = new Dictionary<string, DateTime>();
            // The timestamp is taken before the attempt, so the window in monitorar counts from
            // the start of the last try, whether it succeeded or not.
            if (this.dataHoraUltimaTentativaConexaoBD.ContainsKey(apelidoBD))
                this.dataHoraUltimaTentativaConexaoBD[apelidoBD] = DateTime.Now;
            else
                this.dataHoraUltimaTentativaConexaoBD.Add(apelidoBD, DateTime.Now);

            bool tentarNovamente = false;
            int nroTentativa = 0;
            do
            {
                ++nroTentativa;
                tentarNovamente = false;
                bool exceptionAoAbrirConexao = false;
                string msgErro = string.Empty;
                try
                {
                    // Blank Porta falls back to 3050; any other value goes through Util.ToInt32
                    // before the server is tested.
                    if (!Util.TestarAcessoIPPorta(conexaoBD.Servidor, Util.IsNullOrTrimEmpty(conexaoBD.Porta) ? 3050 : Util.ToInt32(conexaoBD.Porta)))
                        throw new Exception("Não foi possível acessar o IP e porta configurados");

                    // abre conexão via NHibernate
                    Sistema.AbrirConexao(conexaoBD);

                    //atualizar o arquivo auxiliar RegCliente.sys com o CNPJ da empresa. 
                    //Dessa forma TclLocalizeNet/TclFile64 não estará mais acessando o banco de dados para capturar esse dado (muito mais rápido e lido em milissegundos).
                    gravarCNPJClienteArquivoAuxiliar(conexaoBD);

                    // se estiver iniciando monitoramento de uma fila de impressão, vai preferir atualizar o atributo DescricaoFilaTarefas a partir do banco de dados
                    // (pois ao iniciar uma nova fila para outro pdv, vai ser atualizado na tabela FilaImpressao do banco de dados central)
                    if (this.tipoTarefasFila == TiposTarefa.Impressao && Util.IsNullOrTrimEmpty(this.DescricaoFilaTarefas))
                    {
                        // Loaded with the session that has just been opened. If no row has this
                        // id, the description stays empty and is looked up again on the next
                        // opening.
                        FilaImpressao fila = DAO.RecuperarUnico<FilaImpressao>(conexaoBD.Sessao, this.IdFilaTarefas);
                        if (fila != null)
                            this.roteamentoFilaImpressao.DescricaoFilaTarefas = fila.Descricao;
                    }

                    // Runs on every successful opening, including reopenings during monitorar, so
                    // tasks left running in that database are closed with an error each time it
                    // reconnects.
                    this.executarProcedimentosPreMonitoramento(conexaoBD);
                }
                catch (Exception e)
                {
                    // msgErro keeps only the error from the latest attempt, and that text becomes
                    // the warning after the final attempt.
                    exceptionAoAbrirConexao = true;
                    msgErro = string.Format("Houve um erro na abertura do banco de dados '{0}': {1}", apelidoBD, Util.GetExceptionDetails(e));
                    gerarLog("Erro na conexão com o BD '" + apelidoBD + "': " + Util.GetExceptionDetails(e) + " - tentativa " + nroTentativa.ToString());
                }

                if (exceptionAoAbrirConexao)
                {
                    // Example with the limit of 2: attempt 1 fails, waits 2000 ms and retries;
                    // attempt 2 fails, raises the warning and leaves the loop.
                    if (nroTentativa >= qtdmMaximaVezesTentativas)
                    {
                        gerarLog(string.Format("Prosseguindo sem conseguir conexão com o banco de dados '{0}'. Vai tentar novamente mais tarde.", apelidoBD));
                        EventoAvisoMonitoramento(this, msgErro);
                        break;
                    }
                    else
                    {
                        gerarLog("Aguardando alguns segundos para tentar novamente a conexão com o BD");
                        Thread.Sleep(tempoEsperaEntreTentativas);
                        tentarNovamente = true;
                    }
                }
                else
                    gerarLog("Conseguiu conexão com o BD '" + apelidoBD + "'");

                //verifica se foi solicitado o encerramento do aplicativo sairGT.txt
                if (this.verificarExistenciaSolicitacaoEncerramento())
                    return;

            } while (tentarNovamente);
        }

        /// <summary>
        /// Atualiza o arquivo auxiliar RegCliente.sys com o CNPJ da empresa. 
        /// Dessa forma TclLocalizeNet/TclFile64 não estará mais acessando o banco de dados para capturar esse dado(muito mais rápido e lido em milissegundos).
        /// </summary>
        /// <param name="conexaoBD"></param>
        private void gravarCNPJClienteArquivoAuxiliar(ConexaoBancoDados conexaoBD)
        {
            // An exception while reading the CNPJ propagates to abrirConexaoBD and counts as a
            // failed connection attempt. A failure to write the file is only logged.
            string cnpjEmpresa = Sistema.ObterCNPJEmpresaCertificado(conexaoBD.Sessao);
            string msgErro;
            if (!Util.GravarCNPJClienteArquivoAuxiliar(cnpjEmpresa, out msgErro))
                gerarLog("ERRO ao tentar atualizar o arquivo RegCliente.sys: " + (msgErro ?? "NULO"));
        }

        /// <summary>
        /// Rewrites this queue's tasks that are still marked as running as concluded with
        /// ErroExecucao and a fixed message. All of them are saved in one transactional batch,
        /// which is empty when there are none.
        /// </summary>
        private void executarProcedimentosPreMonitoramento(ConexaoBancoDados conexao)
        {
            string apelidoBD = conexao.Apelido ?? "sem nome";

            if (this.gerarLogsAdicionais)
                gerarLog("Vai procurar tarefas em execução no BD '" + apelidoBD + "'");

            // encontrar tarefas em execução e então finalizar com erro
            List<Tarefa> tarefasEmExecucao = GerenciadorTarefas.RecuperarTarefasEmExecucao(conexao, this.IdFilaTarefas, this.tipoTarefasFila);
            List<ComandoBD> comandosBdEncerrarErro = new List<ComandoBD>();
            foreach (Tarefa t in tarefasEmExecucao)
            {
                t.Situacao = SituacoesTarefa.Concluida;
                t.ErroExecucao = true;
                t.MensagemResultadoExecucao = "Tarefa em execução finalizada pelo gerenciador.";
                comandosBdEncerrarErro.Add(new ComandoBD(t, TipoComandoBD.Salvar));
            }
            DAO.ExecutarComandosTransacionados(comandosBdEncerrarErro, conexao.Sessao, false);
        }

        /// <summary>
        /// Always throws. It only supplies a default text for the task type when descricaoErro is
        /// null or blank, so callers use it as the last step of an error branch.
        /// </summary>
        private void dispararExcecaoErroComunicacao(TiposTarefa tipoTarefa, string descricaoErro)
        {
            switch (tipoTarefa)
            {
                case TiposTarefa.Impressao:
                    if (Util.IsNullOrTrimEmpty(descricaoErro))
                        descricaoErro = "Falha de comunicação com a impressora";
                    break;
                case TiposTarefa.ComandosSAT:
                    if (Util.IsNullOrTrimEmpty(descricaoErro))
                        descricaoErro = "Falha de comunicação com o SAT";
                    break;
                default:
                    if (Util.IsNullOrTrimEmpty(descricaoErro))
                        descricaoErro = "Falha de comunicação";
                    break;
            }

            throw new Exception(descricaoErro); //dispara exceção
        }

        /// <summary>
        /// Passes the queue, 10, and a cutoff five days before now. It runs for each connected
        /// database on every cycle, even when no task was pending.
        /// </summary>
        private void tratarExclusaoTarefasAntigas(ConexaoBancoDados conexao)
        {
            GerenciadorTarefas.ExcluirTarefasConcluidasAntigas(conexao, this.IdFilaTarefas, this.tipoTarefasFila, 10, DateTime.Now.AddDays(-5));
        }

        #endregion
        #region Métodos para monitoramento da fila

        /// <summary>
        /// Each cycle reads the printer status (printer queues only), then visits every configured
        /// database. For each one it reopens it if closed and allowed, runs up to five pending
        /// tasks in order and deletes old tasks. After the pass it sleeps two seconds and repeats
        /// until shutdown. Exceptions are not caught here: they reach Inicializar, where tratarErro
        /// closes the connections instead of the call at the end.
        /// </summary>
        private void monitorar()
        {
            gerarLog("Iniciando monitoramento das tarefas da fila");

            // recupera o status atual da impressora
            RetornoImpressoraNaoFiscal retornoLeituraStatusImpressora = null;
            // Makes DefinirLogotipo run once per call, using the session of the first database
            // found connected.
            bool logotipoImpressao = false;

            do
            {
                if (tipoTarefasFila == TiposTarefa.Impressao)
                {
                    if (gerarLogsAdicionais)
                        gerarLog("Lendo status da impressora");

                    retornoLeituraStatusImpressora = ComunicacaoImpressoraNaoFiscal.LerStatus();
                    // A failed status read is repeated once after one second. If the second read
                    // also fails, it throws and ends monitoring.
                    if (!retornoLeituraStatusImpressora.SucessoComando) //tenta novamente
                    {
                        Thread.Sleep(1000);
                        retornoLeituraStatusImpressora = ComunicacaoImpressoraNaoFiscal.LerStatus();
                    }

                    if (retornoLeituraStatusImpressora.SucessoComando)
                    {
                        if (!Util.IsNullOrTrimEmpty(retornoLeituraStatusImpressora.Descricao))
                        {
                            // As long as a status description is present, each cycle raises it as
                            // a warning and writes it to the queue row in every open database.
                            this.EventoAvisoMonitoramento(this, retornoLeituraStatusImpressora.Descricao);
                            this.gravarMensagemAvisoErroFilaTarefas(retornoLeituraStatusImpressora.Descricao);
                        }
                    }
                    else
                    {
                        dispararExcecaoErroComunicacao(this.tipoTarefasFila, retornoLeituraStatusImpressora.Descricao);
                    }
                }

                //percorre todos os bancos de dados configurados
                bool encontrouPeloMenosUmBDConectado = false;

                foreach (ConexaoBancoDados conexao in this.conexoesBancoDados)
                {
                    this.apelidoBancoDadosAtual = conexao.Apelido;
                    string apelidoBD = conexao.Apelido ?? "sem nome";

                    // controle para só tentar abrir conexão, no máximo, a cada 5 minutos (esse controle evita excesso de logs sem que precise)
                    if (conexao.DbConnection == null || !(conexao.DbConnection.State == System.Data.ConnectionState.Open))
                    {
                        // Example: a closed database last tried three minutes ago is skipped; one
                        // tried six minutes ago gets two more attempts. Skipped databases count as
                        // not connected for the check after the pass.
                        if (this.dataHoraUltimaTentativaConexaoBD != null && this.dataHoraUltimaTentativaConexaoBD.ContainsKey(apelidoBD))
                        {
                            double minutosDesdeUltimaTentativa = DateTime.Now.Subtract(this.dataHoraUltimaTentativaConexaoBD[apelidoBD]).TotalMinutes;
                            if (minutosDesdeUltimaTentativa > 0 && minutosDesdeUltimaTentativa < 5)
                                continue; // fica no apenas aguardando tentar a próxima conexão
                        }

                        // A reopening also reruns the setup steps in abrirConexaoBD, including
                        // closing tasks left running.
                        abrirConexaoBD(conexao);

                        //verifica se foi solicitado o encerramento do aplicativo sairGT.txt
                        if (this.encerrarMonitoramento)
                            break;

                        if (conexao.DbConnection == null || !(conexao.DbConnection.State == System.Data.ConnectionState.Open))
                            continue;
                    }

                    encontrouPeloMenosUmBDConectado = true;

                    if (gerarLogsAdicionais)
                        gerarLog("Vai procurar tarefas pendentes no BD '" + apelidoBD + "'");

                    // Clears the session so the queue row and tasks are read from the database
                    // again, rather than taken from entities loaded in earlier cycles.
                    DAO.ForcarLimpezaSessaoAcessoBancoDados(conexao.Sessao);
                    FilaImpressao fila = null;
                    FilaSAT filaSAT = null;
                    if (tipoTarefasFila == TiposTarefa.Impressao)
                        fila = DAO.RecuperarUnico<FilaImpressao>(conexao.Sessao, this.IdFilaTarefas);
                    else if (tipoTarefasFila == TiposTarefa.ComandosSAT)
                        filaSAT = DAO.RecuperarUnico<FilaSAT>(conexao.Sessao, this.IdFilaTarefas);

                    List<Tarefa> listaTarefas = GerenciadorTarefas.RecuperarTarefasAguardandoExecucao(conexao, this.IdFilaTarefas, this.tipoTarefasFila, 5); //recupera 5 tarefas por vez
                    // Tasks beyond the five fetched wait for the next cycle, two seconds later.
                    if (Util.IsNullOrEmpty(listaTarefas))
                    {
                        if (gerarLogsAdicionais)
                            gerarLog("Nenhuma tarefa pendente encontrada");
                    }
                    else
                        gerarLog("Encontrada(s) " + listaTarefas.Count.ToString() + " tarefa(s) pendente(s)");

                    // Placed after the fetch, so it runs even when no task is pending;
                    // logotipoImpressao is never reset inside this loop.
                    if (tipoTarefasFila == TiposTarefa.Impressao && !logotipoImpressao)
                    {
                        ComunicacaoImpressoraNaoFiscal.DefinirLogotipo(conexao.Sessao, true);
                        logotipoImpressao = true;
                    }

                    //processa a fila encontrada
                    foreach (Tarefa tarefa in listaTarefas)
                    {
                        // A separate variable is needed because the executors take the task by ref
                        // and may replace it with a reloaded instance, and a foreach variable
                        // cannot be passed by ref.
                        Tarefa tarefaAtivaFila = tarefa;

                        //se o tratamento para erros de execução de tarefas tiver sido definido permanentemente para ignorar a tarefa com problemas, então vai apenas marcar a tarefa em questão como "concluída"
                        if (tarefa.TipoTratamentoErroExecucaoTarefa == TiposTratamentoErroExecucaoTarefa.Abortar)
                        {
                            tarefaAtivaFila.Situacao = SituacoesTarefa.Concluida;
                            DAO.Salvar(conexao.Sessao, tarefaAtivaFila);
                        }
                        else //senão, vai executar a tarefa usual
                        {
                            // The task's own type picks the executor. fila or filaSAT is null when
                            // the row was not found, and both executors check for that before
                            // using it.
                            if (tarefaAtivaFila.TipoTarefa == TiposTarefa.Impressao)
                            {
                                executarTarefaImpressao(ref retornoLeituraStatusImpressora, conexao, fila, ref tarefaAtivaFila);
                            }
                            else if (tarefaAtivaFila.TipoTarefa == TiposTarefa.ComandosSAT)
                            {
                                executarTarefaComandoSAT(conexao, filaSAT, ref tarefaAtivaFila);
                            }

                            // This leaves only the task loop; the checks below then leave the
                            // database loop and the cycle.
                            if (this.encerrarMonitoramento)
                                break;
                        }
                    }
                    //verifica se foi solicitado o encerramento do aplicativo sairGT.txt
                    if (this.encerrarMonitoramento)
                        break;

                    if (gerarLogsAdicionais)
                        gerarLog("Vai tratar exclusão de tarefas antigas no BD '" + apelidoBD + "'");
                    this.tratarExclusaoTarefasAntigas(conexao);

                    //verifica se foi solicitado o encerramento do aplicativo sairGT.txt
                    if (this.encerrarMonitoramento)
                        break;
                }

                if (!this.encerrarMonitoramento)
                {
                    // Because skipped databases count as not connected, a single configured
                    // database that is down ends monitoring on the first cycle that finds it
                    // closed. Whether it is retried or skipped, the result is this exception and
                    // tratarErro.
                    if (!encontrouPeloMenosUmBDConectado)
                        throw new Exception(string.Format("Perdeu conexão com {0}", this.conexoesBancoDados.Count > 1 ? "todos os bancos de dados configurados" : "o banco de dados configurado"));
                    Thread.Sleep(2000);
                }
                else
                    break;
            } while (!this.verificarExistenciaSolicitacaoEncerramento());

            // Reached only on a normal shutdown; on an exception, tratarErro closes the
            // connections instead.
            finalizarConexoes();
        }

        /// <summary>
        /// Reads the task content as TarefaSAT JSON, runs the requested operation and stores the
        /// outcome. There is no retry loop here: a failed task keeps its error recorded and stays
        /// for a later cycle. All database updates are saved in one batch before any event is
        /// raised.
        /// </summary>
        private void executarTarefaComandoSAT(ConexaoBancoDados conexao, FilaSAT filaSAT, ref Tarefa tarefa)
        {
            TarefaSAT dadosTarefa = Util.ToObjectFromJson<TarefaSAT>(tarefa.Conteudo);

            RetornoSAT retorno = new RetornoSAT();
            // With the offline emulator, a sale above
            // Sistema.ValorMaximoVendaEmModoDesenvolvimento only gets a refusal text. The device
            // is not called and the task is not marked as running.
            if (this.roteamentoFilaSAT.FabricanteSAT == FabricanteSAT.Sefaz && dadosTarefa.OperacaoSAT == OperacaoSAT.EnviarDadosVenda && dadosTarefa.ValorTotalVenda > Sistema.ValorMaximoVendaEmModoDesenvolvimento)
                retorno.DescricaoRetorno = string.Format("Operação não permitida. Motivo: venda com valor superior a R$ {0:0.00} utilizando emulador do SAT off line.", Sistema.ValorMaximoVendaEmModoDesenvolvimento);
            else
            {
                // Saved before the device call, so a task interrupted mid-operation is found as
                // running and closed with an error by executarProcedimentosPreMonitoramento on the
                // next opening.
                tarefa.Situacao = SituacoesTarefa.EmExecucao;
                gerarLog("Marcou tarefa com ID " + tarefa.Id.ToString() + " como 'Em execução'");
                DAO.Salvar(conexao.Sessao, tarefa);

                retorno = ComunicacaoSAT.RealizarOperacaoSAT(dadosTarefa.OperacaoSAT, dadosTarefa);
            }

            List<ComandoBD> comandosBD = new List<ComandoBD>();
            string msgLog = string.Empty;
            // Success is judged by IsValido, not by SucessoOperacao; a valid reply is stored whole
            // as JSON in Resposta.
            if (retorno.IsValido)
            {
                //tarefa concluída
                tarefa.Situacao = SituacoesTarefa.Concluida;
                tarefa.Resposta = Util.ToJson(retorno);
                tarefa.ErroExecucao = false;
                tarefa.MensagemResultadoExecucao = Util.SubstringEx(retorno.DescricaoRetorno, 200); //útil para exibir aviso caso defina a propriedade mensagem

                msgLog = "Marcou tarefa com ID " + tarefa.Id.ToString() + " como 'concluída'";
            }
            else
            {
                //ocorreu erro, mas não altera situação da tarefa e deixa para ser executada posteriormente
                tarefa.ErroExecucao = true;
                tarefa.MensagemResultadoExecucao = retorno.DescricaoRetorno;

                msgLog = "Marcou tarefa com ID " + tarefa.Id.ToString() + " como 'com erro'";
            }
            comandosBD.Add(new ComandoBD(tarefa, TipoComandoBD.SalvarOuAtualizar));
            // The queue's warning is cleared whenever it holds text, whether this task succeeded
            // or not.
            if (filaSAT != null && !Util.IsNullOrTrimEmpty(filaSAT.MensagemAvisoErro))
            {
                filaSAT.MensagemAvisoErro = null;
                comandosBD.Add(new ComandoBD(filaSAT, TipoComandoBD.SalvarOuAtualizar));
            }
            DAO.ExecutarComandosTransacionados(comandosBD, conexao.Sessao, false);

            gerarLog(msgLog);

            // Only a non-empty message raises an event: a warning when the reply was valid, an
            // error otherwise. Neither stops monitoring.
            if (!Util.IsNullOrTrimEmpty(tarefa.MensagemResultadoExecucao))
            {
                if (retorno.IsValido)
                    EventoAvisoMonitoramento(this, tarefa.MensagemResultadoExecucao);
                else
                    EventoErroMonitoramento(this, tarefa.MensagemResultadoExecucao);
            }
        }

        /// <summary>
        /// Loops until the task is concluded or ignored, shutdown is requested, or an exception is
        /// thrown. Attempt 1 prints directly and, on failure, waits two seconds. From attempt 2
        /// onward, the port is closed and reopened first. A failure then records the error and
        /// either waits for an operator choice, when AguardarDecisaoAposOcorrenciaErro is set, or
        /// throws and ends monitoring.
        /// </summary>
        private void executarTarefaImpressao(ref RetornoImpressoraNaoFiscal retornoImpressora, ConexaoBancoDados conexao, FilaImpressao fila, ref Tarefa tarefa)
        {
            bool tentarNovamente;
            int nroTentativa = 0;
            do
            {
                ++nroTentativa;
                gerarLog("Vai executar a tarefa com ID " + tarefa.Id.ToString() + (nroTentativa > 1 ? " - tentativa " + nroTentativa.ToString() : string.Empty));

                // Reset on each attempt. With empty content it stays this blank object, which
                // supplies the blank message saved below.
                retornoImpressora = new RetornoImpressoraNaoFiscal();
                tentarNovamente = false;
                // Starts as true, so a task with no content skips printing and is concluded
                // directly.
                bool execucaoImpressaoSucedida = true;

                //se a tarefa estiver sem conteúdo, apenas marca ela como concluída
                if (Util.IsNullOrTrimEmpty(tarefa.Conteudo))
                {
                    gerarLog("A tarefa com ID " + tarefa.Id.ToString() + " não tem conteúdo! Marcando como 'concluída'.");
                }
                else
                {
                    string valorImprimir = tarefa.Conteudo;

                    // Removes at most one trailing partial-cut tag, then one trailing total-cut
                    // tag. The cut itself comes from EncerrarImpressaoDocumento, using the
                    // routing's TipoCorteGuilhotina.
                    if (valorImprimir.EndsWith(Util.TagAcionarGuilhotinaCorteParcial))
                        valorImprimir = valorImprimir.Substring(0, valorImprimir.Length - Util.TagAcionarGuilhotinaCorteParcial.Length);

                    if (valorImprimir.EndsWith(Util.TagAcionarGuilhotinaCorteTotal))
                        valorImprimir = valorImprimir.Substring(0, valorImprimir.Length - Util.TagAcionarGuilhotinaCorteTotal.Length);

                    execucaoImpressaoSucedida = false;
                    // Runs only from attempt 2 on. For example, attempt 1 fails, and attempt 2
                    // closes and reopens the port before printing again.
                    if (nroTentativa > 1)
                    {
                        //verifica se no caso esperar X segundos facilitaria o resultado das próximas execuções. Exemplo comando de corte da impressora que gera erro quando solicitado muito cedo a outro comando, caso da impressão/verificação do status
                        ResultadoMetodo resultado = ComunicacaoImpressoraNaoFiscal.EncerrarComunicacaoImpressoraNaoFiscal();
                        if (resultado != null && resultado.Sucesso)
                            gerarLog("Fechou porta de comunicação com a impressora");
                        else
                            gerarLog("Erro no fechamento da porta de comunicação com a impressora" + (Util.IsNullOrTrimEmpty(resultado.Mensagem) ? string.Empty : ": " + resultado.Mensagem));

                        resultado = ComunicacaoImpressoraNaoFiscal.AbrirPorta(this.roteamentoFilaImpressao);
                        if (resultado != null && resultado.Sucesso)
                            gerarLog("Reabriu porta de comunicação com a impressora");
                        else
                        {
                            //como existe erro marca a tarefa como existente, pois mesmo tentando excuta-la e presenciado erro, não consegue solucionar.
                            if (!tarefa.ErroExecucao || tarefa.MensagemResultadoExecucao != retornoImpressora.Descricao)
                            {
                                tarefa.ErroExecucao = true;
                                tarefa.MensagemResultadoExecucao = Util.SubstringEx(retornoImpressora.Descricao, 200);
                                DAO.Salvar(conexao.Sessao, tarefa);
                                gerarLog("Marcou tarefa com ID " + tarefa.Id.ToString() + " como 'com erro'");
                            }

                            gerarLog("Erro na reabertura da porta de comunicação com a impressora" + (Util.IsNullOrTrimEmpty(resultado.Mensagem) ? string.Empty : ": " + resultado.Mensagem));

                            // Reached only when reopening fails. Each path below restarts the
                            // loop, returns or throws, so printing is never tried on a port that
                            // failed to reopen.
                            bool dispararExcecao = false;
                            if (tarefa.AguardarDecisaoAposOcorrenciaErro)
                            {
                                bool estourouTempoLimiteEspera;
                                tentarNovamente = aguardarDecisaoTipoTratamentoErro(conexao, ref tarefa, out estourouTempoLimiteEspera);

                                //verifica se foi solicitado o encerramento do aplicativo sairGT.txt
                                if (this.encerrarMonitoramento)
                                    return;

                                if (estourouTempoLimiteEspera)
                                {
                                    dispararExcecao = true;
                                }
                                else
                                {
                                    if (tentarNovamente)
                                    {
                                        Thread.Sleep(1000);
                                        // Reset to 0 so the next pass counts as attempt 1, which
                                        // prints without reopening the port.
                                        nroTentativa = 0;
                                        continue;
                                    }
                                    else
                                    {
                                        //erro ignorar permanentemente tarefa
                                        tarefa.Situacao = SituacoesTarefa.Concluida;
                                        DAO.Salvar(conexao.Sessao, tarefa);
                                        // tentarNovamente is false here, so continue jumps to the
                                        // loop condition and ends the method with the task
                                        // concluded.
                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                dispararExcecao = true;
                            }

                            if (dispararExcecao)
                                dispararExcecaoErroComunicacao(TiposTarefa.Impressao, resultado.Mensagem);

                        }
                    }
                    // Success requires three calls to succeed in order: print the text, read the
                    // status, and end the document with the routing's line count and cut type. The
                    // first failing reply stays in retornoImpressora.
                    retornoImpressora = ComunicacaoImpressoraNaoFiscal.ImprimirTexto(valorImprimir);

                    if (retornoImpressora.SucessoComando)
                    {
                        retornoImpressora = ComunicacaoImpressoraNaoFiscal.LerStatus();
                        if (retornoImpressora.SucessoComando)
                        {
                            retornoImpressora = ComunicacaoImpressoraNaoFiscal.EncerrarImpressaoDocumento(roteamentoFilaImpressao.NumeroLinhasPuladasParaCorteGuilhotina, this.roteamentoFilaImpressao.TipoCorteGuilhotina);
                            if (retornoImpressora.SucessoComando)
                            {
                                execucaoImpressaoSucedida = true;
                                Thread.Sleep(100);
                            }
                        }
                    }
                }
                if (execucaoImpressaoSucedida)
                {
                    //marca a tarefa como concluída e o aviso de erro da fila (se houver) deve ser limpa
                    List<ComandoBD> comandosBD = new List<ComandoBD>();
                    tarefa.Situacao = SituacoesTarefa.Concluida;
                    tarefa.ErroExecucao = false;
                    // The description from EncerrarImpressaoDocumento, possibly blank, becomes the
                    // task message.
                    tarefa.MensagemResultadoExecucao = Util.SubstringEx(retornoImpressora.Descricao, 200); //útil para exibir aviso caso defina a propriedade mensagem
                    comandosBD.Add(new ComandoBD(tarefa, TipoComandoBD.SalvarOuAtualizar));
                    // The queue warning takes the same text, which clears it when blank. It is
                    // saved only when it differs, and in the same transaction as the task.
                    if (fila != null && fila.MensagemAvisoErro != Util.SubstringEx(retornoImpressora.Descricao, 200))
                    {
                        fila.MensagemAvisoErro = Util.SubstringEx(retornoImpressora.Descricao, 200);
                        comandosBD.Add(new ComandoBD(fila, TipoComandoBD.SalvarOuAtualizar));
                    }
                    DAO.ExecutarComandosTransacionados(comandosBD, conexao.Sessao, false);

                    gerarLog("Marcou tarefa com ID " + tarefa.Id.ToString() + " como 'concluída'");

                    if (!Util.IsNullOrTrimEmpty(tarefa.MensagemResultadoExecucao))
                        EventoAvisoMonitoramento(this, tarefa.MensagemResultadoExecucao);
                }
                else
                {
                    // On attempt 1 this block is skipped and execution falls to the two-second
                    // wait. From attempt 2, every path inside continues, returns or throws, so the
                    // wait is reached only after a first failure.
                    if (nroTentativa > 1)
                    {
                        // Saves only when the error flag or message changes, so repeated failures
                        // with the same text do not rewrite the row.
                        if (!tarefa.ErroExecucao || tarefa.MensagemResultadoExecucao != retornoImpressora.Descricao)
                        {
                            tarefa.ErroExecucao = true;
                            tarefa.MensagemResultadoExecucao = retornoImpressora.Descricao;
                            DAO.Salvar(conexao.Sessao, tarefa);

                            gerarLog("Marcou tarefa com ID " + tarefa.Id.ToString() + " como 'com erro'");
                        }

                        bool dispararExcecao = false;
                        if (tarefa.AguardarDecisaoAposOcorrenciaErro)
                        {
                            bool deuTimeoutEsperarDecisao;
                            tentarNovamente = this.aguardarDecisaoTipoTratamentoErro(conexao, ref tarefa, out deuTimeoutEsperarDecisao);

                            //verifica se foi solicitado o encerramento do aplicativo sairGT.txt
                            if (this.encerrarMonitoramento)
                                return;

                            if (deuTimeoutEsperarDecisao)
                            {
                                dispararExcecao = true;
                            }
                            else
                            {
                                if (tentarNovamente)
                                {
                                    Thread.Sleep(1000);
                                    nroTentativa = 0;
                                    continue;
                                }
                                else
                                {
                                    //erro ignorar permanentemente tarefa
                                    tarefa.Situacao = SituacoesTarefa.Concluida;
                                    DAO.Salvar(conexao.Sessao, tarefa);
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            dispararExcecao = true;
                        }

                        if (dispararExcecao)
                            dispararExcecaoErroComunicacao(TiposTarefa.Impressao, "Falha na impressão" + (Util.IsNullOrTrimEmpty(tarefa.MensagemResultadoExecucao) ? string.Empty : "\r\n" + tarefa.MensagemResultadoExecucao));
                    }

                    gerarLog("Vai aguardar alguns segundos para tentar executar a tarefa novamente");
                    Thread.Sleep(2000);
                    // Sends the loop into attempt 2, which reopens the port before printing.
                    tentarNovamente = true;
                }

                //verifica se foi solicitado o encerramento do aplicativo sairGT.txt
                if (this.encerrarMonitoramento)
                    return;
            } while (tentarNovamente);
        }
        #endregion
        #region Tratamento de erro quando ocorrência (permite aguardar interação com o operaodor para repetir, ignorar tarefa ou apenas abandonar)

        /// <summary>
        /// Trata o erro retornando a tarefa para a fila com possibilidade da tarefa ser executada novamente, ignorada ou abandonada pelo gerenciador.
        /// </summary>
        /// <param name="conexao">Conexão com o banco de dados.</param>
        /// <param name="tarefa">Tarefa que gerou o erro.</param>
        /// <param name="estourouTempoLimiteEspera">Se foi estourado o tempo de espera da decisão do usuário para o tratamento do erro da tarefa.</param>
        /// <returns>Está marcado para repetir a tarefa.</returns>
        private bool aguardarDecisaoTipoTratamentoErro(ConexaoBancoDados conexao, ref Tarefa tarefa, out bool estourouTempoLimiteEspera)
        {
            // A choice already on the task decides at once: repeat returns true and ignore returns
            // false, without waiting. Repeat counts once: it is cleared, so the next failure asks
            // again. Otherwise the task is saved with the error flag set and the
            // choice reset, then reloaded until the operator sets one of those two values.
            estourouTempoLimiteEspera = false;
            if (tarefa.TipoTratamentoErroExecucaoTarefa == TiposTratamentoErroExecucaoTarefa.Repetir) //caso já esteja na situação de repetir, repete
            {
                tarefa.TipoTratamentoErroExecucaoTarefa = TiposTratamentoErroExecucaoTarefa.AguardandoDecisaoUsuario;
                return true;
            }
            else if (tarefa.TipoTratamentoErroExecucaoTarefa == TiposTratamentoErroExecucaoTarefa.Abortar) // caso já tenha sido definido para ignorar permanente, apenaes ignora
            {
                return false;
            }
            else
            {
                // With AguardandoDecisaoUsuario stored, any value other than the two choices keeps the polling
                // going.
                tarefa.TipoTratamentoErroExecucaoTarefa = TiposTratamentoErroExecucaoTarefa.AguardandoDecisaoUsuario;
                tarefa.ErroExecucao = true;
                DAO.Salvar(conexao.Sessao, tarefa);

                gerarLog("Aguardando decisão do usuário para o tratamento de erro na execução da tarefa com ID=" + tarefa.Id.ToString());
                bool repetirSolicitacaoTipoTratamento = false;
                bool aguardarDecisao = false;
                int tempoEsperaEntrePesquisas = 2000;
                int tempoDecorrido = 0;
                //tempo máximo de espera da decisão = 30 segundos => caso isso não ocorra, o monitor irá encerrar (vai tentar novamente), deixando uma mensagem de encerramento indicando o erro gerado na última tentativa de processar a fila.
                int tempoEsperaMaximaQuestionarDecisao = 30000;
                do
                {
                    aguardarDecisao = false;
                    // The sleep comes before the first read, so even an immediate choice is seen
                    // only after two seconds.
                    Thread.Sleep(tempoEsperaEntrePesquisas); //tempo de espera de 2 segundos
                    tempoDecorrido += tempoEsperaEntrePesquisas;

                    //verifica se foi solicitado o encerramento do aplicativo sairGT.txt
                    if (this.verificarExistenciaSolicitacaoEncerramento())
                        break;
                    conexao.Sessao.Evict(tarefa); //evit para forçar carregamento da sessão mesmo que a mesma em cache seja diferente da do banco de dados
                    // The reloaded entity replaces the caller's task through ref, so the caller's
                    // later saves write this instance.
                    tarefa = DAO.RecuperarUnicoSemUnproxy<Tarefa>(conexao.Sessao, tarefa.Id);

                    if (tarefa.TipoTratamentoErroExecucaoTarefa == TiposTratamentoErroExecucaoTarefa.Repetir)
                    {
                        gerarLog("Usuário optou por repetir a execução da tarefa com ID=" + tarefa.Id.ToString());
                        repetirSolicitacaoTipoTratamento = true;
                        tarefa.TipoTratamentoErroExecucaoTarefa = TiposTratamentoErroExecucaoTarefa.AguardandoDecisaoUsuario;
                    }
                    else if (tarefa.TipoTratamentoErroExecucaoTarefa == TiposTratamentoErroExecucaoTarefa.Abortar)
                    {
                        gerarLog("Usuário optou por desistir da execução da tarefa com ID=" + tarefa.Id.ToString());
                        repetirSolicitacaoTipoTratamento = false;
                    }
                    else
                    {
                        // With 2000 ms per poll and a 30000 ms limit, the fifteenth poll without a
                        // choice sets the flag. The method then returns false, and the caller
                        // throws.
                        if (tempoDecorrido >= tempoEsperaMaximaQuestionarDecisao)
                        {
                            estourouTempoLimiteEspera = true;
                        }
                        else
                            aguardarDecisao = true;
                    }
                } while (aguardarDecisao);

                return repetirSolicitacaoTipoTratamento;
            }
        }

        #endregion

        #region Métodos internos

        /// <summary>
        /// Armazena a mensagem de erro na fila respectiva. Além de possibilitar que seja exibida para o operador caso ele abra algum aplicativo do configrenlaza (painel de tarefas, painel do monitormedplus).
        /// </summary>
        /// <param name="msgErro">Mensagem de erro.</param>
        private void tratarErro(string msgErro)
        {
            // The message is written to the queue rows while the connections are still open. Only
            // then is the flag set, the connections closed and the error event raised.
            gravarMensagemAvisoErroFilaTarefas(msgErro);

            Encerrar();
            finalizarConexoes();

            EventoErroMonitoramento(this, msgErro);
        }

        /// <summary>
        /// Grava mensagem de aviso/erro para a fila de tarefas monitorada no pdv atual, em todas as bases configuradas.
        /// </summary>
        /// <param name="msgErro">Mensagem de aviso/erro a ser gravada.</param>
        private void gravarMensagemAvisoErroFilaTarefas(string msgErro)
        {
            gerarLog("Gravando mensagem de aviso/erro na fila de tarefas");
            if (this.conexoesBancoDados != null)
            {
                foreach (ConexaoBancoDados conexao in this.conexoesBancoDados)
                {
                    // Each database is handled on its own: an error is logged and the remaining
                    // databases still receive the message, while closed ones are skipped.
                    try
                    {
                        if (conexao.DbConnection != null && conexao.DbConnection.State == System.Data.ConnectionState.Open)
                        {
                            // Clears the session so the queue row is reloaded before it is
                            // changed.
                            DAO.ForcarLimpezaSessaoAcessoBancoDados(conexao.Sessao);

                            if (tipoTarefasFila == TiposTarefa.Impressao)
                            {
                                FilaImpressao fila = DAO.RecuperarUnico<FilaImpressao>(conexao.Sessao, this.IdFilaTarefas);
                                if (fila != null)
                                {
                                    // The text passes through Util.SubstringEx with 200, the same
                                    // limit applied to task messages.
                                    fila.MensagemAvisoErro = Util.SubstringEx(msgErro, 200);
                                    DAO.Salvar(conexao.Sessao, fila);
                                }
                            }
                            else if (tipoTarefasFila == TiposTarefa.ComandosSAT)
                            {
                                FilaSAT filaSAT = DAO.RecuperarUnico<FilaSAT>(conexao.Sessao, this.IdFilaTarefas);
                                if (filaSAT != null)
                                {
                                    filaSAT.MensagemAvisoErro = Util.SubstringEx(msgErro, 200);
                                    DAO.Salvar(conexao.Sessao, filaSAT);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        gerarLog(string.Format("ERRO ao tentar gravar mensagem de aviso/erro na fila de tarefas do banco de dados '{0}': {1}", conexao.Apelido ?? "** sem apelido **", Util.GetExceptionDetails(e)));
                    }
                }
            }
        }

        /// <summary>
        /// Finaliza as conexões com dos bancos de dados e impressora, caso existam.
        /// </summary>
        private void finalizarConexoes()
        {
            gerarLog("Finalizando conexões");
            try
            {
                // The printer instance is ended for SAT queues as well, before the databases are
                // closed.
                ComunicacaoImpressoraNaoFiscal.EncerrarInstanciaImpressora();

                foreach (ConexaoBancoDados conexao in conexoesBancoDados)
                {
                    // Every connection not already closed is closed. Errors from Close are
                    // swallowed so the remaining connections still get closed.
                    if (conexao != null && conexao.DbConnection != null && conexao.DbConnection.State != System.Data.ConnectionState.Closed)
                    {
                        try
                        {
                            conexao.DbConnection.Close();
                        }
                        catch { }
                    }
                }
                gerarLog("Conexões finalizadas");
            }
            catch (Exception e)
            {
                gerarLog("Erro na finalização das conexões: " + Util.GetExceptionDetails(e));
            }

            // Outside the try, so it runs even when closing the connections failed.
            if (log != null)
            {
                log.Close();
                log.Dispose();
                log = null;
            }
        }
        #endregion

        #region Métodos públicos
        /// <summary>
        /// Only sets the flag. The loops notice it at their next check, so a print, device call or
        /// sleep already in progress finishes first.
        /// </summary>
        public void Encerrar()
        {
            encerrarMonitoramento = true;
        }
        #endregion

        #region Métodos privados de apoio

        /// <summary>
        /// Once the flag is true the file is not looked up again, so after Encerrar this also
        /// returns true. sairGT.txt is searched for in Util.PastaExecutavel.
        /// </summary>
        private bool verificarExistenciaSolicitacaoEncerramento()
        {
            if (!encerrarMonitoramento)
            {
                encerrarMonitoramento = File.Exists(Path.Combine(Util.PastaExecutavel, "sairGT.txt"));
                if (encerrarMonitoramento)
                    Util.GerarLog(TiposLog.Debug, "Foi solicitado o encerramento do aplicativo através da criação do arquivo sairGT.txt");
            }
            return encerrarMonitoramento;
        }

        private void gerarLog(string texto)
        {
            // The prefix is the queue type description with accents and spaces removed, then an
            // underscore and the queue id; for queue 4 it ends in "_4", followed by " - " and the
            // text.
            string descricaoFila = Util.RemoverAcentos(Util.GetDescription(this.tipoTarefasFila)).Replace(" ", "");

            Util.GerarLog(TiposLog.GerenciadorTarefas, string.Format("{0}_{1} - {2}", descricaoFila, this.IdFilaTarefas, texto));
        }
        #endregion
    }
}
