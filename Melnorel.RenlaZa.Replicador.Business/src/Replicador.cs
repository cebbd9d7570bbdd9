/*
 * Copies data both ways between the till databases and the back-office database through the static
 * Replicador class, whose fields hold the shared state of the whole process. Inicializar loads the
 * connection settings and builds the IComunicacaoRetaguarda channel. ReplicarCargaInicialCaixa
 * then does a one-time load, table by table, and Processar runs the steady loop: for each
 * configured till database it pushes till changes out, pulls back-office changes in, and runs
 * throttled clean-up jobs. A REPLICACAO_STATUS row in each till database acts as a lock, with "0"
 * for idle, "1" for processing and "2" for loading, which every path takes and releases. Helper
 * methods check, start and stop the hosting Windows service, and embedded SQL scripts install the
 * back-office objects that replication needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using NHibernate;
using NHibernate.Criterion;
using System.Data;
using ServiceProcess = System.ServiceProcess;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;
using System.ComponentModel;
using System.Reflection;
using System.IO;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public static class Replicador
    {
        /// <summary>
        /// Windows service name used by every ServiceController call below.
        /// VerificarSeEstaInstalado matches it ignoring case and surrounding spaces.
        /// </summary>
        private static string nomeServico = "ReplicadorCF";
        /// <summary>
        /// Back-office host and database for a direct connection. When the connection passed to
        /// Inicializar has a port, servidor holds "host:port".
        /// </summary>
        private static string servidor, banco;
        private static string url;
        private static string usuarioURL, senhaURL;
        private static bool utilizarProxy;
        private static string servidorProxy, portaProxy, dominioProxy, usuarioProxy, senhaProxy;
        /// <summary>
        /// Decides which channel Inicializar creates: ComunicacaoConexaoDireta for ConexaoDireta
        /// and ComunicacaoInternet for anything else.
        /// </summary>
        private static ModoComunicacaoPostoFacil modoComunicacao;
        /// <summary>
        /// Till databases that Processar replicates in turn. Each one's 1-based position in this
        /// list becomes IdConexaoBancoDadosExecutandoReplicacao, which is the key of the
        /// per-connection dictionaries below.
        /// </summary>
        private static List<ConexaoBancoDados> listaConexoes = null;
        /// <summary>
        /// Seconds that Processar waits between cycles. Inicializar raises any value below 5 to 5.
        /// </summary>
        private static int intervalo;
        private static bool limparTabelaReplicacao;
        private static int quantidadeRegistros;
        /// <summary>
        /// Page size for the tables in listaTabela. ReplicarTabelaPFWin keeps asking for pages of
        /// this many rows until a page comes back shorter.
        /// </summary>
        private static int qtdRegistrosReplicadosPorVez;
        /// <summary>
        /// Number of one-minute reads that validarReplicacaoOcupada makes of a status row held by
        /// another process before it decides whether to take over.
        /// </summary>
        private static int qtdTentativasLiberacaoReplicador;
        /// <summary>
        /// Processar sets this to false at the start of each connection's turn. While it is true,
        /// that turn skips the back-office-to-till pass and VerificarDescarteFalhaNaoResolvida
        /// discards nothing.
        /// </summary>
        public static bool ErroConexaoWebService = false;
        /// <summary>
        /// Both processors are created on every successful Inicializar call. caixa also carries the
        /// till session (caixa.Sessao), which the replication methods reassign before they process
        /// anything.
        /// </summary>
        private static RetaguardaCaixa retaguarda = null;
        private static CaixaRetaguarda caixa = null;
        /// <summary>
        /// 1-based position of the connection whose turn is running. Processar restarts it at 0
        /// each cycle and increments it before each connection.
        /// </summary>
        public static int IdConexaoBancoDadosExecutandoReplicacao = 0;

        /// <summary>
        /// Certificate data of the till database being replicated. It is loaded at the start of
        /// each pass or load and set to null at the end, so it is only non-null while one of them
        /// is running.
        /// </summary>
        private static Registro registroConexaoAtual = null;
        /// <summary>
        /// Last certificate loaded by any pass. Unlike registroConexaoAtual, this class never
        /// clears it, so executarConsultaRequisicoesRemotas can still use it after the pass ends.
        /// </summary>
        private static Registro registroConexaoMaisRecente = null;

        /// <summary>
        /// Set back to null at the start of every back-office-to-till pass.
        /// </summary>
        public static System.Data.DataTable TarefasReplicacaoDelecaoPendentes = null;

        public static Dictionary<int, ControleReplicacaoEncerranteBicoTurno> ListaControleReplicacaoEncerranteBico = new Dictionary<int, ControleReplicacaoEncerranteBicoTurno>();

        /// <summary>
        /// Tables too large to fetch in one query. ReplicarTabelaPFWin reads them page by page
        /// through DivideTabelaGrande.
        /// </summary>
        public static readonly List<string> listaTabela = new List<string> { "PRM_ATR_LOGICO_PESSOA" };

        private static bool inicializado = false;
        private static string mensagemReplicador = string.Empty;

        public static string SeparadorNomeTabela = "|<#>|";
        public static int QtdMaximaIDsPorQueryRetaguarda = 400;

        /// <summary>
        /// Per-pass maps used by the till-to-back-office direction. The key is a record's till ID
        /// and the value is the ID it received in the back office; after processing, the value is
        /// written into that till record's PFWinId. All seven maps are emptied at the start of each
        /// such pass.
        /// </summary>
        public static Dictionary<int, int> AssociacaoIdsCartasFreteReplicados = null;
        public static Dictionary<int, int> AssociacaoIdsChequesReplicados = null;
        public static Dictionary<int, int> AssociacaoIdsNotasPrazoReplicadas = null;
        public static Dictionary<int, int> AssociacaoIdsHaverAdiantamentosReplicados = null;
        public static Dictionary<int, int> AssociacaoIdsMedicoesFisicasReplicados = null;
        public static Dictionary<int, int> AssociacaoIdsChequesEmitidosReplicados = null;
        public static Dictionary<int, int> AssociacaoIdsTransferenciasEstoqueReplicadas = null;
        /// <summary>
        /// Tank-stock recalculations gathered during a back-office-to-till pass. They run only
        /// after that pass's final commit.
        /// </summary>
        public static List<ParametrosRecalculoEstoqueTanque> RecalculosEstoqueTanquePendentes = null;
        /// <summary>
        /// Clients whose credit position is recalculated at the end of a back-office-to-till pass
        /// or of the one-off table tasks. The list is emptied at the start of each
        /// back-office-to-till pass.
        /// </summary>
        public static List<int> ListaIdsClientesRecalcularPosicaoCredito = null;
        /// <summary>
        /// Quoted, comma-separated table names built once in Inicializar. They go into the SQL IN
        /// lists of the back-office WHERE clause.
        /// </summary>
        private static string nomesTabelasVinculadasPessoa = null;
        private static string nomesTabelasVinculadasContaCorrente = null;

        /// <summary>
        /// Time of the last failure retry in the back-office-to-till direction. Its starting value,
        /// MinValue, makes the first pass always retry.
        /// </summary>
        private static DateTime dataHoraUltimoTratamentoFalhasReplicacao = DateTime.MinValue;
        public static bool ProcessandoReplicacaoInicial;

        /// <summary>
        /// For each connection position, the parameter-change time already loaded into memory.
        /// Profiles are reloaded only when the back office reports a newer time.
        /// </summary>
        private static Dictionary<int, DateTime> dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados = null;

        /// <summary>
        /// Limits the activity file to one write every 2 minutes.
        /// </summary>
        private static DateTime dataHoraUltimoIndicadorAtividadeServicoReplicador = DateTime.MinValue;

        /// <summary>
        /// Limits the check of the two companion services to once an hour.
        /// </summary>
        private static DateTime dataHoraUltimaVerificacaoExecucaoServicosDataLake = DateTime.MinValue;

        /// <summary>
        /// For each connection position, the time of the last purge of old daily stock rows. It
        /// limits the purge to once a minute per database.
        /// </summary>
        private static Dictionary<int, DateTime> dataHoraUltimaExclusaoRegistrosEstoqueDiario_PorBD = null;

        /// <summary>
        /// True while the last check found a problem to show. It makes
        /// ExecutarVerificacoesTemporarias check again on every call instead of waiting 30 minutes,
        /// so a message is cleared soon after the problem goes away.
        /// </summary>
        private static bool apresentandoProblemaReplicacaoNaTela = false;

        /// <summary>
        /// Limits the deletion of old resolved failures to once every 15 minutes. It is set before
        /// the work starts, so a run that fails still waits.
        /// </summary>
        private static DateTime dataHoraUltimoTratamentoExclusaoFalhasReplicacaoResolvidasAntigas = DateTime.MinValue;

        /// <summary>
        /// Limits the back-office script check to once every 24 hours.
        /// </summary>
        private static DateTime dataHoraUltimaVerificacaoScriptsPFWin = DateTime.MinValue;

        /// <summary>
        /// Script list built once by obterScriptsPFWin and reused for the rest of the process.
        /// </summary>
        private static List<ScriptPFWin> scriptsPFWin = null;

        /// <summary>
        /// Set to true only while consultarScriptsJaExecutadosPFWin repeats its query, and set back
        /// to false in a finally block.
        /// </summary>
        public static bool DesativarConnectionPool_ConexaoPFWin = false;

        #region Propriedades

        public static string Servidor { get { return servidor; } }
        public static string Banco { get { return banco; } }
        public static string Usuario { get { return CacheDados.UsuarioPadraoAcessoPFWin; } }
        public static string Senha { get { return CacheDados.SenhaPadraoAcessoPFWin; } }
        public static string URL { get { return url; } }
        public static string UsuarioURL { get { return usuarioURL; } }
        public static string SenhaURL { get { return senhaURL; } }
        public static bool UtilizarProxy { get { return utilizarProxy; } }
        public static string ServidorProxy { get { return servidorProxy; } }
        public static string PortaProxy { get { return portaProxy; } }
        public static string DominioProxy { get { return dominioProxy; } }
        public static string UsuarioProxy { get { return usuarioProxy; } }
        public static string SenhaProxy { get { return senhaProxy; } }
        public static ModoComunicacaoPostoFacil ModoComunicacao { get { return modoComunicacao; } }
        /// <summary>
        /// Same list object that Inicializar loads. Processar walks it in order, and that order
        /// fixes each connection's position key.
        /// </summary>
        public static List<ConexaoBancoDados> ListaConexoes { get { return listaConexoes; } }
        public static int Intervalo { get { return intervalo; } }
        public static bool LimparTabelaReplicacao { get { return limparTabelaReplicacao; } }
        public static int QuantidadeRegistros { get { return quantidadeRegistros; } }
        /// <summary>
        /// Channel to the back office. Inicializar finishes the old channel before creating a new
        /// one, and passes the new one to PDV as well, so both use the same channel.
        /// </summary>
        public static IComunicacaoRetaguarda ComunicacaoRetaguarda { get; set; }

        /// <summary>
        /// Becomes true only at the end of a successful Inicializar call. Processar uses it to
        /// initialise lazily on its first call.
        /// </summary>
        public static bool Inicializado { get { return inicializado; } }
        /// <summary>
        /// Holds the error details of a failed Inicializar call, or the message from a refused
        /// initial load. The replication passes set it back to empty when they start.
        /// </summary>
        public static string MensagemReplicador { get { return mensagemReplicador; } }

        /// <summary>
        /// Evento para acompanhamento do progresso da replicação inicial
        /// </summary>
        public static event EventHandler<ProgressChangedEventArgs> ProgressoReplicacaoInicial;

        /// <summary>
        /// Evento para notificação de atualização do status das falhas de replicação para a tela
        /// </summary>
        public static event delegateInformarFalhasReplicacao OnStatusFalhasChanged;

        /// <summary>
        /// Delegate para apresentação das falhas de replicação na tela
        /// </summary>
        public delegate void delegateInformarFalhasReplicacao(string mensagemFalhaAtividadeReplicacao);

        public static RetaguardaCaixa Retaguarda { get { return retaguarda; } }
        public static CaixaRetaguarda Caixa { get { return caixa; } }
        public static Registro RegistroConexaoAtual { get { return registroConexaoAtual; } }

        #endregion

        #region Funções

        /// <summary>
        /// Função que inicializa o Replicador
        /// </summary>
        /// <param name="obterConfiguracoesBasicas">Indica se serão obtidas as configurações básicas do Posto Fácil e da Replicação</param>
        /// <param name="conexaoPostoFacil">Conexão com o Posto Fácil, caso as configurações básicas sejam passadas por parâmetro</param>
        /// <returns>true se o Replicador foi inicializado corretamente e false caso contrário (CaixaRetaguarda.MensagemReplicador retornará a mensagem de erro na inicialização)</returns>
        public static bool Inicializar(bool obterConfiguracoesBasicas, ConexaoBancoDados conexaoPostoFacil)
        {
            // This overload always asks for keep-alive HTTP connections, which only matter when
            // the internet channel is chosen.
            return Inicializar(obterConfiguracoesBasicas, conexaoPostoFacil, true);
        }

        /// <summary>
        /// Função que inicializa o Replicador
        /// </summary>
        /// <param name="obterConfiguracoesBasicas">Indica se serão obtidas as configurações básicas do Posto Fácil e da Replicação</param>
        /// <param name="conexaoPostoFacil">Conexão com o Posto Fácil, caso as configurações básicas sejam passadas por parâmetro</param>
        /// <returns>true se o Replicador foi inicializado corretamente e false caso contrário (CaixaRetaguarda.MensagemReplicador retornará a mensagem de erro na inicialização)</returns>
        public static bool Inicializar(bool obterConfiguracoesBasicas, ConexaoBancoDados conexaoPostoFacil, bool utilizarHttpConnectionKeepAlive)
        {
            try
            {
                // With obterConfiguracoesBasicas, every setting comes from Configuracao, including
                // the replication settings. Otherwise only the back-office access fields of the
                // given connection are copied, and interval, page size and the other replication
                // settings keep their current values. With false and a null connection nothing is
                // read at all.
                if (obterConfiguracoesBasicas)
                {
                    Configuracao.ObterConfiguracoesBasicasPostoFacil(out servidor, out banco, out url, out usuarioURL, out senhaURL, out utilizarProxy, out servidorProxy, out portaProxy, out dominioProxy, out usuarioProxy, out senhaProxy, out modoComunicacao);
                    Configuracao.ObterConfiguracoesBasicasReplicador(out listaConexoes, out intervalo, out limparTabelaReplicacao, out quantidadeRegistros, out qtdRegistrosReplicadosPorVez, out qtdTentativasLiberacaoReplicador);
                }
                else if (conexaoPostoFacil != null)
                {
                    modoComunicacao = conexaoPostoFacil.ModoComunicacao;

                    if (conexaoPostoFacil.ModoComunicacao.Equals(ModoComunicacaoPostoFacil.ConexaoDireta))
                    {
                        // Example: Servidor "srv" with Porta "3050" gives "srv:3050". An empty
                        // port leaves just "srv".
                        if (!Util.IsNullOrEmpty(conexaoPostoFacil.Porta))
                            servidor = conexaoPostoFacil.Servidor + ":" + conexaoPostoFacil.Porta;
                        else
                            servidor = conexaoPostoFacil.Servidor;

                        banco = conexaoPostoFacil.Banco;
                    }
                    else
                    {
                        url = conexaoPostoFacil.Url;
                        usuarioURL = conexaoPostoFacil.UsuarioUrl;
                        senhaURL = conexaoPostoFacil.SenhaUrl;
                        utilizarProxy = conexaoPostoFacil.UtilizaProxy;
                        servidorProxy = conexaoPostoFacil.ServidorProxy;
                        portaProxy = conexaoPostoFacil.PortaProxy;
                        dominioProxy = conexaoPostoFacil.DominioProxy;
                        usuarioProxy = conexaoPostoFacil.UsuarioProxy;
                        senhaProxy = conexaoPostoFacil.SenhaProxy;
                    }
                }

                // Prevents a busy loop. A configured interval of 0 or 2 becomes 5, which Processar
                // turns into a 5000 ms wait.
                if (intervalo < 5)
                    intervalo = 5;

                // The previous channel is finished before it is replaced, so calling Inicializar
                // again does not leave it open.
                if (ComunicacaoRetaguarda != null)
                    ComunicacaoRetaguarda.Finalizar();

                ComunicacaoRetaguarda = (modoComunicacao == ModoComunicacaoPostoFacil.ConexaoDireta ? (IComunicacaoRetaguarda)new ComunicacaoConexaoDireta() : (IComunicacaoRetaguarda)new ComunicacaoInternet(utilizarHttpConnectionKeepAlive));

                // PDV gets the same channel object, so till code and replication talk to the back
                // office through one channel.
                Melnorel.RenlaZa.Business.PDV.ComunicacaoRetaguarda = ComunicacaoRetaguarda;
            }
            catch (Exception e)
            {
                // Any failure above returns here, before retaguarda and caixa are created. The
                // error details are left in MensagemReplicador.
                inicializado = false;
                mensagemReplicador = Util.GetExceptionDetails(e);
                return inicializado;
            }

            // The processors are created again on every successful call, so a session held by the
            // old caixa is dropped and must be set again before use.
            retaguarda = new RetaguardaCaixa();
            caixa = new CaixaRetaguarda();

            // Tables whose rows belong to a person. The back-office WHERE clause uses them to also
            // accept rows from the company that owns the clients, when that company is not the
            // current one.
            List<string> lstNomesTabelasVinculadasPessoa = new List<string>
            {
                { "PESSOA" }, { "TELEFONE" }, { "ENDERECO" }, { "PESSOA_PJ" }, { "PESSOA_PF" }, { "CARTAO_MAGNETICO" },
                { "FUNCIONARIO" }, { "CONVENIADO" }, {"PRM_ATR_LOGICO_PESSOA"}, {"PRM_ATR_LOGICO_VEICULO"},  { "VEICULO" }, { "VEICULO_TIPO_COM" }, {"COD_BARRA"},
                {"PRECO_ESPECIAL"}, {"REQUISICAO"}, {"HAVER_ADIANTAMENTO"}, {"BOLETO"}, {"EXTRATO"}, {"NF_MODELO1"}, {"PARCELA_CREDIARIO"}, {"CARTA_FRETE"},
                { "GRUPO_PRECO_PESSOA" }, { "EMAIL" }
            };
            // Example: a list with only PESSOA and TELEFONE would give 'PESSOA','TELEFONE', ready
            // to go inside IN (...).
            nomesTabelasVinculadasPessoa = "'" + string.Join("','", lstNomesTabelasVinculadasPessoa) + "'";

            // Account tables. The WHERE clause uses them for the company that owns the current
            // accounts, when that company is not the current one.
            List<string> lstNomesTabelasVinculadasContaCorrente = new List<string>
            {
                { "CONTA_CORRENTE" }
            };
            nomesTabelasVinculadasContaCorrente = "'" + string.Join("','", lstNomesTabelasVinculadasContaCorrente) + "'";

            inicializado = true;

            return inicializado;
        }


        #region Replicador - Carga Inicial

        /// <summary>
        /// Função que faz a replicação inicial dos dados
        /// Faz a carga das tabelas baseado na lista do método ObterListaOrdenadaTabelasReplicacaoInicial
        /// </summary>
        /// <param name="sessao">Sessão existente para conexão com o banco de dados</param>
        /// <returns>True se a replicação foi concluída sem erros e false caso contrário</returns>
        public static bool ReplicarCargaInicialCaixa(ISession sessao)
        {
            // Marks the process as running the initial load. The catch below sets it back to false
            // on failure.
            Sistema.isCargaInicial = true;

            ITransaction transacao = null;
            ReplicacaoStatus replicacaoStatus = null;
            // caixa gets the caller's session, so every table written by ReplicarTabelaPFWin goes
            // through it.
            caixa.Sessao = sessao;

            // Certificate data read from the till database. Its company ID selects the back-office
            // rows below, and it is also recorded as the most recent certificate.
            registroConexaoAtual = new Registro();
            registroConexaoAtual.CarregarDadosCertificado(Registro.ObterRegistroBancoDados(sessao));
            registroConexaoMaisRecente = registroConexaoAtual;

            try
            {
                // Verifica se tem o registro, se a data de expiração não estourou, se tem licença pra usar o CFWIN, se está em dia com boletos e está com o plugin liberado
                if (registroConexaoAtual.ContemErro)
                    throw new Exception(string.Format("Certificado de serviços inválido.\r\nSituação do certificado: {0} ({1})", Sistema.Registro.MensagemSituacao, Convert.ToInt32(Sistema.Registro.Situacao)));

                // The session is cleared first, so the status row read next comes fresh from the
                // database.
                DAO.LimparSessaoAcessoBancoDados(sessao);

                try
                {
                    transacao = sessao.BeginTransaction();

                    // Only the first REPLICACAO_STATUS row is used. When the table is empty, a new
                    // ReplicacaoStatus is created here and saved below with Id 1.
                    ICriteria criteria = sessao.CreateCriteria<ReplicacaoStatus>();
                    criteria.SetMaxResults(1);
                    replicacaoStatus = criteria.UniqueResult<ReplicacaoStatus>() ?? new ReplicacaoStatus();

                    // Verifica novamente se status do replicador está livre. Isso é necessário, pois o serviço Replicador pode entrar no Sistema.cs ao mesmo tempo que o PAF.
                    if (replicacaoStatus.Status == "1") // Em processamento
                    {
                        transacao.Rollback();

                        // Volta a tela de login
                        mensagemReplicador = "Já existe uma replicação em andamento. Aguarde a conclusão para continuar.";
                        return false;
                    }
                    else
                    {
                        // With status "2", validarReplicacaoOcupada refuses the timed passes until
                        // this load sets the status back.
                        replicacaoStatus.Status = "2"; // Em carga (Inicial ou Avulsa)

                        if (replicacaoStatus.Id == 0)
                        {
                            replicacaoStatus.Id = 1;
                            sessao.Save(replicacaoStatus);
                        }
                        else
                            sessao.Update(replicacaoStatus);

                        // The commit happens at once, so other processes see the claim before the
                        // long load starts.
                        transacao.Commit();
                    }
                }
                catch (Exception e)
                {
                    // An error during the rollback is swallowed, so the original exception is the
                    // one thrown on.
                    if (transacao != null)
                    {
                        try
                        {
                            transacao.Rollback();
                        }
                        catch
                        {
                        }
                    }

                    throw e;
                }

                #region Replicação Inicial PFWIN

                DataSet dsTemp = null;
                String sqlMaxIdResposta = string.Empty;

                // Se não for replicação inicial (ou seja, se for avulsa), o Sistema.isCargaInicial é false e o retaguarda.Processar() não atualiza o campo REPLICACAO_STATUS.ULTIMO_ID_REPLICADO_ORIGEM_CF.
                // Por isso agora vai atualizar o último REPLICACAO_ID do CFWIN aqui no código.
                sqlMaxIdResposta = @"
                    SELECT FIRST 1
                         EMPRESA_ID
                        ,CF_WINDOWS
                    FROM EMPRESA
                    WHERE EMPRESA_ID = {0}";
                sqlMaxIdResposta = string.Format(sqlMaxIdResposta, registroConexaoAtual.IdEmpresa);
                dsTemp = ComunicacaoRetaguarda.ObterDados(sqlMaxIdResposta);

                if (Util.IsEmpty(dsTemp.Tables[0]) || Util.IsNullOrEmpty(dsTemp.Tables[0].Rows) || dsTemp.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() <= 0)
                {
                    throw new ApplicationException("A empresa registrada no certificado não existe no banco de dados do " + Util.RetaguardaNome + ".");
                }

                // The flag is read as a nullable short. Null, or any value other than 1, counts as
                // not set, and the flag is then written as 1.
                bool cfWIN = (dsTemp.Tables[0].Rows[0].Field<short?>(1).GetValueOrDefault() == 1);

                // Se o CFWIN não estiver marcado, marca agora.
                if (!cfWIN) ComunicacaoRetaguarda.ExecutarComando("UPDATE EMPRESA SET CF_WINDOWS = 1 WHERE EMPRESA_ID = " + registroConexaoAtual.IdEmpresa);

                // The newest REPLICACAO_CFWIN row sets the starting point for later
                // back-office-to-till passes: its ID becomes UltimoIdReplicadoOrigemPF, which
                // those passes give to ObterItensReplicacao as their starting ID.
                sqlMaxIdResposta = @"
                    SELECT FIRST 1 REPLICACAO_CFWIN_ID
                          ,EMPRESA_ID
                          ,COBERTURA_ID
                          ,TABELA
                          ,OPERACAO
                          ,CHAVE_PRIMARIA
                          ,DAT_INCLUSAO
                    FROM REPLICACAO_CFWIN
                    ORDER BY REPLICACAO_CFWIN_ID DESC";

                dsTemp = ComunicacaoRetaguarda.ObterDados(sqlMaxIdResposta);
                if (!Util.IsEmpty(dsTemp.Tables[0]))
                {
                    // Field here is this class's helper. It returns 0 or MinValue when the back
                    // office does not have the column.
                    replicacaoStatus.UltimoIdReplicadoOrigemPF = Field<int>(dsTemp.Tables[0].Rows[0], "REPLICACAO_CFWIN_ID");
                    replicacaoStatus.DataHoraConclusaoUltimaReplicacao = Field<DateTime>(dsTemp.Tables[0].Rows[0], "DAT_INCLUSAO");
                }

                // Este if foi feito para evitar de passar por cima de uma carga em andamento mesmo depois que um replicação foi encerrada à força ou se deu erro
                // no processo.
                if (File.Exists(Path.Combine(Util.PastaExecutavel, "ControleReplicacaoInicial.sys")))
                {
                    // When the checkpoint file exists but the till has no fuel types at all, the
                    // file is deleted. Without this, a fresh till database would skip every table
                    // that the file lists.
                    ICriteria sqlTotalTipoCombustivel = Sistema.Sessao.CreateCriteria<TipoCombustivel>()
                        .SetProjection(Projections.Count("Id"));

                    int quantidadeRegistrosTipoCombustivel = sqlTotalTipoCombustivel.UniqueResult<int?>().GetValueOrDefault();

                    if (quantidadeRegistrosTipoCombustivel <= 0)
                        File.Delete(Path.Combine(Util.PastaExecutavel, "ControleReplicacaoInicial.sys"));
                }

                // Counts errors for the table calls below. Each call runs only while it is still
                // 0.
                int qtdErros = 0;

                // Coverages, PDVs and PDAs are loaded first so the check below can see whether the
                // till has anything to work with.
                if (qtdErros == 0) ReplicarTabelaPFWin("Coberturas", "COBERTURA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("PDVs", "PDV", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("PDAs", "PDA", ref qtdErros);

                // Counts coverages first and then PDVs. Example: 2 coverages and 0 PDVs leave
                // quantidadeRegistros at 0 after the second count, so the load stops. With 0
                // coverages it stops without counting PDVs.
                ICriteria sqlTotalRegistrosCoberturaAndPDVs = Sistema.Sessao.CreateCriteria<Cobertura>()
                    .SetProjection(Projections.Count("Id"));

                int quantidadeRegistros = sqlTotalRegistrosCoberturaAndPDVs.UniqueResult<int?>().GetValueOrDefault();

                /**
                 * Se há coberturas cadastradas primeiro verificamos os PDVs pois 
                 * no caso de erro de replicação o sistema pode estar liberado 
                 * pendente cadastro dos PDVs no PFWin.
                 */
                if (quantidadeRegistros > 0)
                {
                    sqlTotalRegistrosCoberturaAndPDVs = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.PDV>()
                        .SetProjection(Projections.Count("Id"));

                    quantidadeRegistros = sqlTotalRegistrosCoberturaAndPDVs.UniqueResult<int?>().GetValueOrDefault();
                }

                /**
                 * Valida se contem pelo menos 1 cobertura ou PDV cadastrado no sistema
                 */
                if (quantidadeRegistros == 0)
                {
                    // The load ends here with a logged error and a message to the operator. The
                    // status row is left as this method set it.
                    Util.GerarLog(TiposLog.Geral, "ERRO na replicação inicial: Não existem coberturas e/ou PDVs cadastrados no PFWin");

                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Antes de fazer a replicação inicial de dados, é necessário cadastrar as coberturas e PDVs no PFWin.", Data.Enum.TiposMensagem.Erro);

                    return false;
                }

                // From here, each table is loaded in this fixed order through ReplicarTabelaPFWin
                // with replicacaoInicialSistema true. Tables already listed in a recent checkpoint
                // file are skipped, and an exception from any table ends the whole load in the
                // outer catch. Insert new tables after the tables they read from, as with
                // TIPO_COMBUSTIVEL before COMBUSTIVEL.
                if (qtdErros == 0) ReplicarTabelaPFWin("Tipos de Combustível", "TIPO_COMBUSTIVEL", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Combustíveis", "COMBUSTIVEL", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Filas de produção", "FILA_PRODUCAO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Subtipos de Prazo", "SUB_TIPO_PRAZO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Prazos", "PRAZO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Grupos de Preços Especiais", "GRUPO_PRECO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Pessoas", "PESSOA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Produtos Nível 1", "PRODUTO_NIVEL1", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Produtos Nível 2", "PRODUTO_NIVEL2", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Motivos Desoneração ICMS", "MOTIVOS_DESONERACAO_ICMS", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Produtos", "PRODUTO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Combo Mix", "TB_COMBO_MIX", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Combo Grupo", "TB_COMBO_GRUPO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Combo Grupo Item", "TB_COMBO_GRUPO_ITEM", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Serviços Nível 1", "SERVICO_NIVEL1", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Lista Serviços", "LISTA_SERVICOS", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Serviços", "SERVICO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Grupos de Preços Especiais de Clientes", "GRUPO_PRECO_PESSOA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Pessoas Físicas", "PESSOA_PF", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Pessoas Jurídicas", "PESSOA_PJ", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Funcionários", "FUNCIONARIO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Conveniados", "CONVENIADO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Parâmetros Atributo Lógicos", "PRM_ATR_LOGICO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Parâmetros de Pessoas", "PRM_ATR_LOGICO_PESSOA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Tipos de Tanque", "TIPO_TANQUE", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Tanques", "TANQUE", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Bombas", "BOMBA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Bicos", "BICO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Veículos", "VEICULO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Tipos de Combustível de Veículo", "VEICULO_TIPO_COM", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Parâmetros de Veículos", "PRM_ATR_LOGICO_VEICULO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Códigos de Barras", "COD_BARRA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Preços de Combustíveis", "PRECO_COMB", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Preços Especiais", "PRECO_ESPECIAL", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Bancos", "BANCO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Contas Correntes", "CONTA_CORRENTE", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Gerenciadores de TEF", "GERENCIADOR_TEF", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Cartões", "CARTAO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Cartões Magnéticos", "CARTAO_MAGNETICO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Países", "PAIS", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Cidades", "CIDADE", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Endereços", "ENDERECO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Telefones", "TELEFONE", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("E-mails", "EMAIL", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Empresa", "EMPRESA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Códigos de Barras de Produtos", "COD_BARRA_PRODUTO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Componentes de Produtos", "COMPONENTE", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Alíneas", "ALINEAS", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Cheques", "CHEQUE_PRE_AVISTA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Cheques Devolvidos", "CHEQUE_SEMFUNDO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Boletos", "BOLETO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Extratos", "EXTRATO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Notas Fiscais", "NF_MODELO1", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Haveres/Adiantamentos", "HAVER_ADIANTAMENTO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Requisições", "REQUISICAO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Crediários", "PARCELA_CREDIARIO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Cartas-Fretes", "CARTA_FRETE", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Tipos de Retirada", "RETIRADA_TIPO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Tipos de Modalidade de Caixa", "TIPO_MODALIDADE_CAIXA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Últimos Encerrantes", "MOVIMENTO_ENC", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Tipos de Despesa Nível 1", "DESPESA_NIVEL1", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Tipos de Despesa Nível 2", "DESPESA_NIVEL2", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Tipos de Despesa Nível 3", "DESPESA_NIVEL3", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Tipos de Receita", "RECEITA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Perfis de Empresa", "PERFIL_EMPRESA_EMPRESA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Perfis da Rede", "PERFIL_REDE", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Restrições de Clientes", "RESTR_CLIENTE_ABAST", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Redes Administradoras de Cartões de Crédito e Débito", "REDE_ADMINISTRADORA_CARTAO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Bandeiras de Cartões de Crédito e Débito", "BANDEIRA_CARTAO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Estoques de Produtos", "ESTOQUE_PRODUTO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Restrições de Produtos por Cobertura", "PRODUTO_NIVEL1_COBERTURA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Regimes Tributários", "REGIME_TRIBUTARIO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Aliquotas Regime Tributário", "REGIME_TRIBUTARIO_ALIQUOTA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Lacres das Bombas", "LACRE_BOMBA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Medições Físicas", "MEDICAO_FISICA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Compras de Combustíveis", "DISTRIBUICAO_TANQUE", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Locais de Estoque", "LOCAL_ESTOQUE", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Estoque de produtos por local", "LOCAL_ESTOQUE_PRODUTO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Naturezas de Operação", "NATUREZA_OPERACAO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Códigos fiscais de operações e prestações (CFOP)", "CFOP", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Planilhas referentes à lei De Olho no Imposto", "PERFIL_IBPT", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Alíquotas referentes à lei De Olho no Imposto", "ALIQUOTAS_IBPT", ref qtdErros);
                // Runs right after the IBPT rates, and records the migration only when the back
                // office has the PERFIL_IBPT_ID column.
                if (qtdErros == 0) atualizarControleMigracaoAliquotasIBPT();

                if (qtdErros == 0) ReplicarTabelaPFWin("Modelos de documento fiscal que podem ser acobertados", "MODELO_DOC_FISCAL_ACOBERTAMENTO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Parâmetros de integração com outros sistemas", "PRM_INTEGRACAO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Valores de parâmetros de integração com outros sistemas", "PRM_INTEGRACAO_VALOR", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Layouts de impressão de cheques", "CHEQUE_MODELO_IMPRESSAO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Estoques iniciais diários", "ESTOQUE_INICIO_DIA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Primeiro documento emitido por ECF", "PRIMEIRO_DOC_ECF_DIA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Compras de mercadorias", "COMPRA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Itens de compras de mercadorias", "ITEM_COMPRA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Máquinas cartão", "MAQUINA_CARTAO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Tabela ANP", "CODIGO_ANP", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Controle de Encerrantes", "CONTR_ENCERRANTES_PAF", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Delivery", "DELIVERY", ref qtdErros);

                // These two tables are loaded only for registrations that have both the
                // integration flag and the marketing plan flag. VerificarTarefasReplicacaoAvulsas
                // checks the same two flags.
                if (qtdErros == 0)
                    if (Sistema.Registro.PossuiIntegracaoIpiranga && Sistema.Registro.PossuiPlanoMarketing)
                        ReplicarTabelaPFWin("Tabela IPP_KMV", "IPP_KMV", ref qtdErros);

                if (qtdErros == 0)
                    if (Sistema.Registro.PossuiIntegracaoIpiranga && Sistema.Registro.PossuiPlanoMarketing)
                        ReplicarTabelaPFWin("Tabela IPP_COMBUSTIVEL", "IPP_COMBUSTIVEL", ref qtdErros);

                if (qtdErros == 0) ReplicarTabelaPFWin("Combustíveis Sujeitos a Tributação Monofásica", "COMB_SUJ_TRIB_MONOFASICA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Combustível Empresa", "COMBUSTIVEL_EMPRESA", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Combustível Importador Produtor", "COMBUSTIVEL_IMPORTADOR_PRODUTOR", ref qtdErros);

                if (qtdErros == 0) ReplicarTabelaPFWin("Máquinas Smart POS", "MAQUINA_SMART_POS", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Parâmetros de Máquinas Smart POS", "PRM_ATR_LOGICO_MAQ_SMART_POS", ref qtdErros);

                if (qtdErros == 0) ReplicarTabelaPFWin("Configuração do Autoatendimento", "CONFIG_AUTOATENDIMENTO", ref qtdErros);
                if (qtdErros == 0) ReplicarTabelaPFWin("Parâmetros Lógicos de Configuração do Autoatendimento", "PRM_ATR_LOGICO_CONFIG_AUTOATEND", ref qtdErros);

                if (qtdErros == 0) ReplicarTabelaPFWin("Tabela SAT", "SAT", ref qtdErros);

                // After all tables, the till generator for sales is raised so it is not below the
                // back office's highest sale ID for this terminal.
                if (qtdErros == 0) alterarGeneratorVendaCFWIN_BDPFWin();

                //BUG#292207 CFWin - Erro na replicação de encerrantes - Início
                if (qtdErros == 0) alterarGeneratorAbastecimentoPendente_BDCFWin(sessao);
                //BUG#292207 CFWin - Erro na replicação de encerrantes - Fim

                DAO.LimparSessaoAcessoBancoDados(sessao);

                // The status row is finished in one transaction. On success it goes to "0". When
                // errors were counted it is deleted, so the next load starts with a new row with
                // Id 1.
                transacao = sessao.BeginTransaction();
                try
                {
                    if (qtdErros == 0)
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Atualizando parâmetros");

                        // Profiles and permissions are rebuilt from the data just loaded. A
                        // default user is created when the till has no users, so someone can log
                        // in.
                        Perfil.RecarregarConteudoPerfisMemoria();
                        Seguranca.AtualizarPermissoes();

                        if (!Melnorel.RenlaZa.Business.Usuario.ExistemUsuarios())
                            Melnorel.RenlaZa.Business.Usuario.IncluirUsuarioPadrao();

                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                        replicacaoStatus.Status = "0"; // Sem processamento

                        sessao.Update(replicacaoStatus);
                    }
                    else
                        sessao.Delete(replicacaoStatus);

                    transacao.Commit();

                    // Rerquisito para apresentar a tela de configuração de parâmetros do PFWin em algumas situações
                    ProcessarImportacaoParametrosDoPfwin();
                }
                catch (Exception e)
                {
                    transacao.Rollback();

                    throw e;
                }

                // Clearing the certificate lets IniciarRegistroConexaoAtual load it again the next
                // time it is needed.
                registroConexaoAtual = null;

                // The checkpoint file is removed only on full success. A failed load therefore
                // resumes, within 24 hours, after the tables it already recorded.
                if (qtdErros == 0 && File.Exists(Path.Combine(Util.PastaExecutavel, "ControleReplicacaoInicial.sys")))
                    File.Delete(Path.Combine(Util.PastaExecutavel, "ControleReplicacaoInicial.sys"));

                return qtdErros == 0;

                #endregion
            }
            catch (Exception ex)
            {
                // Any failure, including one from a single table, is recorded as an error event
                // and reported as false.
                Sistema.isCargaInicial = false;
                Sistema.RegistrarEvento(TipoRegistroEvento.Erro, string.Format("Erro durante a replicação inicial: {0}", Util.GetExceptionDetails(ex)));
                registroConexaoAtual = null;
                Sistema.isCargaInicial = false;
                return false;
            }
        }

        /// <summary>
        /// Stores a till parameter file in the back-office CONFIGURACAO_CFWIN table as UTF-8 bytes,
        /// tagged with the company, the coverage and the export option plus one. Nothing is stored
        /// when the text is empty, or when ValidaQuantidadeArquivosParametrizacaoRetaguarda returns
        /// false. Errors are only logged and never reach the caller.
        /// </summary>
        public static void ExportarArquivoParametrizacaoParaRetaguarda(string arquivo, OpcoesExportacao opcoesExportacao)
        {
            try
            {
                if (Util.IsNullOrEmpty(arquivo) || !ValidaQuantidadeArquivosParametrizacaoRetaguarda())
                    return;

                byte[] arquivoBytes = Encoding.UTF8.GetBytes(arquivo);

                string sqlInserirConfiguracao = "INSERT INTO CONFIGURACAO_CFWIN(EMPRESA_ID, COBERTURA_ID, TIPO_ARQUIVO, ARQUIVO, DATA_HORA)" +
                    "VALUES(@empresaId, @coberturaId, @opcaoExportacao, @arquivo, CURRENT_TIMESTAMP);";

                // The option is stored as its enum value plus 1, and
                // ProcessarImportacaoParametrosDoPfwin subtracts 1 to find it again. Example:
                // option 0 is saved as 1.
                List<object> parametros = new List<object>
                {
                    new ComunicacaoConexaoDireta.ParametrosExecutarComando() { Descricao = "@empresaId", Valor = Sistema.Empresa.Id },
                    new ComunicacaoConexaoDireta.ParametrosExecutarComando() { Descricao = "@coberturaId", Valor = Sistema.Cobertura.Id },
                    new ComunicacaoConexaoDireta.ParametrosExecutarComando() { Descricao = "@opcaoExportacao", Valor = ((int)opcoesExportacao) + 1 },
                    new ComunicacaoConexaoDireta.ParametrosExecutarComando() { Descricao = "@arquivo", Valor = arquivoBytes }
                };

                ComunicacaoRetaguarda.ExecutarComandoComParametros(sqlInserirConfiguracao, parametros, false);
            }
            catch(Exception ex)
            {
                Util.GerarLog(TiposLog.Replicador, "Erro ao exportar arquivo de configuração dos parâmetros do caixa para o retaguarda. " + ex.Message);
            }
        }

        /// <summary>
        /// Evitar acúmulo de arquivos de configuração referentes aos parâmetros do caixa para o Retaguarda.
        /// Comportamento de como um fifo com no máximo 5 arquivos
        /// </summary>
        private static bool ValidaQuantidadeArquivosParametrizacaoRetaguarda()
        {
            // Reads the company's stored files in ascending ID order, so the first rows are the
            // oldest.
            string sqlObterConfiguracaoCFWIN = string.Format("SELECT CONFIGURACAO_CFWIN_ID FROM CONFIGURACAO_CFWIN WHERE EMPRESA_ID={0} ORDER BY CONFIGURACAO_CFWIN_ID", Sistema.Empresa.Id);
            DataSet ds = ComunicacaoRetaguarda.ObterDados(sqlObterConfiguracaoCFWIN);

            // A missing result means the back office could not be read, and the caller then skips
            // the insert.
            if (ds == null || ds.Tables == null || ds.Tables.Count == 0)
                return false;

            // No stored files yet, so the insert may go ahead.
            if (ds.Tables[0].Rows.Count == 0)
                return true;

            try
            {
                // Keeps 4 rows so that the insert that follows makes 5. Example: with 7 rows, 7 -
                // 4 = 3 IDs are deleted, the three lowest. A comma follows each index below 7 - 5
                // = 2, so the list reads "a,b,c". With exactly 5 rows, one ID is deleted and no
                // comma is written.
                if (ds.Tables[0].Rows.Count >= 5)
                {
                    int totalRegistros = ds.Tables[0].Rows.Count;

                    string idsParaExcluir = null;

                    for (int i = 0; i < (totalRegistros - 4); i++)
                    {
                        idsParaExcluir += ds.Tables[0].Rows[i][0].ToString();

                        if (i < (totalRegistros - 5))
                            idsParaExcluir += ",";
                    }

                    string sqlDeleteRegistro = "DELETE FROM CONFIGURACAO_CFWIN WHERE CONFIGURACAO_CFWIN_ID IN (" + idsParaExcluir + ")";

                    ComunicacaoRetaguarda.ExecutarComando(sqlDeleteRegistro);
                    return true;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while deleting makes the caller skip the insert, so the table does
                // not grow past its limit.
                Util.GerarLog(TiposLog.Replicador, "Erro ao validar quantidade de arquivos de configurações do caixa que estão na retaguarda. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Always asks the operator before importing.
        /// </summary>
        public static void ProcessarImportacaoParametrosDoPfwin()
        {
            ProcessarImportacaoParametrosDoPfwin(false);
        }

        public static void ProcessarImportacaoParametrosDoPfwin(bool importarSemPerguntar)
        {
            // The question is skipped when importarSemPerguntar is true. A "no" answer ends the
            // method without doing anything.
            if (importarSemPerguntar || CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realizar a importação do arquivo de configuração de parâmetros?", Data.Enum.TiposMensagem.Pergunta))
            {
                try
                {
                    // The till's first company supplies the ID that filters the back-office rows.
                    Empresa empresaCaixa = Enumerable.Take(DAO.RecuperarLista<Empresa>(), 1).SingleOrDefault();
                    Cobertura coberturaCaixa = Enumerable.Take(DAO.RecuperarLista<Cobertura>(), 1).SingleOrDefault();

                    bool erroObterDadosRetaguarda = false;
                    List<ItemImportacaoParametroPfwin> listaParametros = new List<ItemImportacaoParametroPfwin>();

                    // Reads at most the five stored files with the highest IDs for this company,
                    // joined with COBERTURA to get the coverage name shown in the grid.
                    string sqlObterQtdConfiguracoesPfwin = "SELECT FIRST 5" +
                        "CC.CONFIGURACAO_CFWIN_ID, " +
                        "CC.EMPRESA_ID, " +
                        "C.COBERTURA_ID, " +
                        "C.DESCRICAO AS COBERTURA, " +
                        "CC.TIPO_ARQUIVO, " +
                        "CC.ARQUIVO, "+
                        "CC.DATA_HORA " +
                        "FROM CONFIGURACAO_CFWIN CC INNER JOIN COBERTURA C ON C.COBERTURA_ID=CC.COBERTURA_ID " +
                        string.Format("WHERE CC.EMPRESA_ID={0} AND C.EMPRESA_ID=CC.EMPRESA_ID ", empresaCaixa.Id) +
                        "ORDER BY CC.CONFIGURACAO_CFWIN_ID DESC";
                    DataSet ds = ComunicacaoRetaguarda.ObterDados(sqlObterQtdConfiguracoesPfwin);

                    // A missing result and an empty result lead to the same message, which asks
                    // for manual configuration.
                    if (ds == null || ds.Tables == null || ds.Tables.Count == 0)
                        erroObterDadosRetaguarda = true;

                    if (!erroObterDadosRetaguarda && ds.Tables[0].Rows.Count == 0)
                        erroObterDadosRetaguarda = true;

                    if (erroObterDadosRetaguarda)
                    {
                        CacheDados
                            .ComunicacaoUsuario
                            .ApresentarMensagemOK("Não foram encontrados arquivos para a configuração de parâmetros.\nRealize o processo de configuração manualmente.",
                                TiposMensagem.Erro);
                    }
                    else
                    {
                        // Rows arrive with the highest ID first. The list is reversed after the
                        // loop, so the list given to the grid runs from the lowest ID to the
                        // highest.
                        foreach(DataRow linha in ds.Tables[0].Rows)
                        {
                            string tipoArquivo = null;

                            // TIPO_ARQUIVO holds the OpcoesExportacao value plus 1, so a stored 1
                            // maps to value 0. When no value matches, TipoArquivo stays null and
                            // the grid shows it empty.
                            foreach (OpcoesExportacao enumiten in Enum.GetValues(typeof(OpcoesExportacao)))
                            {
                                if (Convert.ToInt32(linha["TIPO_ARQUIVO"]) -1 == (int) enumiten)
                                {
                                    tipoArquivo = enumiten.GetDescription();
                                    break;
                                }
                            }

                            listaParametros.Add(new ItemImportacaoParametroPfwin()
                            {
                                Id = Convert.ToInt32(linha["CONFIGURACAO_CFWIN_ID"]),
                                EmpresaId = Convert.ToInt32(linha["EMPRESA_ID"]),
                                CoberturaId = Convert.ToInt32(linha["COBERTURA_ID"]),
                                CoberturaDescricao = linha["COBERTURA"].ToString(),
                                TipoArquivo = tipoArquivo,
                                Arquivo = linha["ARQUIVO"] as byte[],
                                DataHora = Convert.ToDateTime(linha["DATA_HORA"])
                            });
                        }

                        // Deixar o que está em ordem decrescente de inclusão para evitar o caso em que dois arquivos são gerados no mesmo segundo 
                        listaParametros.Reverse();

                        // The company column is added only in development mode. The other three
                        // columns are always shown.
                        List<ColunaGridSelecao> colunasGridTiposConvenio = new List<ColunaGridSelecao>();
                        // Se o ambiente NÃO estiver em modo de desenvolvimento não apresenta a coluna de EmpresaId
                        if (Sistema.ModoDesenvolvimento)
                        {
                            colunasGridTiposConvenio.Add(new ColunaGridSelecao
                            {
                                Descricao = "Empresa",
                                Propriedade = "EmpresaId",
                                LarguraMinima = 50,
                                TipoCampo = TiposCampoPesquisa.Inteiro
                            });
                        }

                        colunasGridTiposConvenio.Add(new ColunaGridSelecao
                        {
                            Descricao = "Cobertura",
                            Propriedade = "CoberturaDescricao",
                            LarguraMinima = 75,
                            TipoCampo = TiposCampoPesquisa.Texto
                        });

                        colunasGridTiposConvenio.Add(new ColunaGridSelecao
                        {
                            Descricao = "Tipo de exportação",
                            Propriedade = "TipoArquivo",
                            LarguraMinima = 160,
                            TipoCampo = TiposCampoPesquisa.Texto
                        });

                        colunasGridTiposConvenio.Add(new ColunaGridSelecao
                        {
                            Descricao = "Data e hora",
                            Propriedade = "DataHora",
                            LarguraMinima = 140,
                            TipoCampo = TiposCampoPesquisa.DataHora
                        });

                        // The grid returns the chosen item in Conteudo. Only a Sucesso result goes
                        // on to the import.
                        RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Parâmetros de configuração do Caixa",
                            colunasGridTiposConvenio, listaParametros, "Selecione o parâmetro de configuração:");

                        if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Sucesso)
                        {
                            // The bytes are decoded as UTF-8, the same encoding
                            // ExportarArquivoParametrizacaoParaRetaguarda used to store them.
                            string stringArquivo = Encoding.UTF8.GetString((retorno.Conteudo as ItemImportacaoParametroPfwin).Arquivo);

                            // Perfil.ImportarParametrizacaoArquivo reports success as a boolean,
                            // and each result gets its own message.
                            if (Perfil.ImportarParametrizacaoArquivo(null, stringArquivo))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Importação concluída com sucesso.");
                            }
                            else
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu um erro durante o processo de importação.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any error in reading, selecting or importing is logged and shown as one
                    // generic message.
                    Util.GerarLog(TiposLog.Replicador, "Erro ao exportar arquivo de configuração dos parâmetros do caixa para o retaguarda. " + ex.Message);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu um erro durante a importação do retaguarda. Realize o processo de configuração manualmente.");
                }
            }
        }

        /// <summary>
        /// Alterar o generator GEN_ABASTECIMENTO_PENDENTE_ID do BD do caixa
        /// </summary>
        private static void alterarGeneratorAbastecimentoPendente_BDCFWin(ISession sessao)
        {
            // Highest IdUltimoAbastecimentoAtual among the till's ControleEncerrantesPAF rows. It
            // is 0 when there are none, and then nothing changes.
            int sqlUltimoControleEncerranteDataReplicacao = sessao.QueryOver<ControleEncerrantesPAF>()
                .Select(x => x.IdUltimoAbastecimentoAtual)
                .OrderBy(x => x.IdUltimoAbastecimentoAtual).Desc
                .Take(1)
                .SingleOrDefault<int?>()
                .GetValueOrDefault();

            if (sqlUltimoControleEncerranteDataReplicacao > 0)
            {
                int idGenerator = DAO.ObterProximoIdTabela(sessao, "GEN_ABASTECIMENTO_PENDENTE_ID", 1);

                // The generator is moved only when it is behind, to the highest ID plus 100.
                // Example: a highest ID of 800 and a returned value of 500 set the generator to
                // 900. A returned value of 850 leaves it alone.
                if (idGenerator < sqlUltimoControleEncerranteDataReplicacao)
                    DAO.ExecutarSQL(string.Format("SET GENERATOR GEN_ABASTECIMENTO_PENDENTE_ID TO {0};", sqlUltimoControleEncerranteDataReplicacao + 100), sessao, false, true);
            }
        }

        /// <summary>
        /// Registra que ocorreu a migração das alíquotas IBPT, no caixa
        /// </summary>
        private static void atualizarControleMigracaoAliquotasIBPT()
        {
            // Recorded only when the back office's PERFIL_IBPT table has the PERFIL_IBPT_ID
            // column.
            if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("PERFIL_IBPT", "PERFIL_IBPT_ID"))
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.MigracaoAliquotasIBPT, "2|OK");
        }

        /// <summary>
        /// Raises the till's gen_venda_id Firebird generator to the highest CFWIN_ID that the back
        /// office holds for this company and terminal, so the values it hands out next are above
        /// that maximum. Example: a back-office maximum of 1500 with the generator at 1200 sets it
        /// to 1500. A generator at 1600 is left alone. Errors are logged and thrown on, which stops
        /// the initial load.
        /// </summary>
        private static void alterarGeneratorVendaCFWIN_BDPFWin()
        {
            try
            {
                string sql = string.Format("SELECT MAX(CFWIN_ID) FROM VENDA_CFWIN WHERE EMPRESA_ID = {0} AND PDV_ID = {1}",
                    RegistroConexaoAtual.IdEmpresa, Sistema.NumeroTerminal);
                DataSet ds = ComunicacaoRetaguarda.ObterDados(sql);
                // An empty VENDA_CFWIN gives MAX null, which is read as 0 and never raises the
                // generator.
                int idCFWin = ds.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault();

                // GEN_ID with a step of 0 reads the generator's current value without moving it.
                int genVenda = Util.ToInt32(Sistema.Sessao.CreateSQLQuery("SELECT GEN_ID(gen_venda_id, 0) FROM RDB$DATABASE").UniqueResult().ToString());

                if (idCFWin > genVenda)
                {
                    // The SET GENERATOR statement runs as a plain command on the connection behind
                    // Sistema.Conexao.
                    IDbCommand comando = Sistema.Conexao.DbConnection.CreateCommand();
                    comando.CommandText = string.Format("SET GENERATOR gen_venda_id TO {0};", idCFWin);
                    comando.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                string mensagem = "ERRO na atualização do generator gen_venda_id: " + Util.GetExceptionDetails(e);
                Util.GerarLog(TiposLog.Replicador, mensagem);
                throw e;
            }
        }
        #endregion Replicador - Carga Inicial


        #region Novo Procedimento de Replicação Inicial e/ou Avulsa

        /// <summary>
        /// Função que verifica a existência das tarefas de replicação avulsas no banco de dados em comparação a uma lista pré-definida
        /// e dispara a tarefa de replicação correspondente. Essas tarefas servem para atualizar os dados nos postos que ficaram sem replicar bombas e bicos
        /// </summary>
        /// <param name="sessao">Sessão existente para conexão com o banco de dados</param>
        public static void VerificarTarefasReplicacaoAvulsas(ISession sessao, ConexaoBancoDados conexao, bool fezReplicacaoInicial)
        {
            // Each entry pairs a table with a version string. A task counts as done only when a
            // stored ReplicacaoAvulsaEfetuada has the same name and the same version. So adding an
            // entry for a table that is already listed, with a new version, makes that table be
            // copied again.
            List<ReplicacaoAvulsaEfetuada> listaAvulsasProcessar = new List<ReplicacaoAvulsaEfetuada>();

            ReplicacaoAvulsaEfetuada itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "BOMBA";
            itemTemp.Versao = "1.2.2.0";
            itemTemp.Motivo = "Replicar as bombas, tabela recém criada no CFWin";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "BICO";
            itemTemp.Versao = "1.2.2.0";
            itemTemp.Motivo = "Replicar os vínculos dos bicos com as bombas, recém criados no CFWin";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "GRUPO_PRECO_PESSOA";
            itemTemp.Versao = "1.2.10.1";
            itemTemp.Motivo = "Replicar a tabela GRUPO_PRECO_PESSOA, criada no PFWin na versão 3.6.0";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "CARTAO";
            itemTemp.Versao = "1.2.11.2";
            itemTemp.Motivo = "Replicar o vínculo com a tabela GERENCIADOR_TEF que até então não era usada no CFWin";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "EMPRESA";
            itemTemp.Versao = "3.0.4.0";
            itemTemp.Motivo = "Replicar o vínculo com a tabela CIDADE";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "CARTAO";
            itemTemp.Versao = "3.0.4.0";
            itemTemp.Motivo = "Replicar o ID do FORNECEDOR (rede administradora)";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "DESPESA_NIVEL3";
            itemTemp.Versao = "3.0.5.0";
            itemTemp.Motivo = "Replicar o novo campo PERMITIR_LANCAMENTO_CAIXA";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "EMAIL";
            itemTemp.Versao = "3.0.6.0";
            itemTemp.Motivo = "Replicar os novos campos da tabela EMAIL";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "GERENCIADOR_TEF";
            itemTemp.Versao = "3.0.7.0";
            itemTemp.Motivo = "Replicar os novos campos da tabela GERENCIADOR_TEF";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "PRODUTO_NIVEL1";
            itemTemp.Versao = "3.0.9.0";
            itemTemp.Motivo = "Replicar o campo COD_TICKETCAR, que não era replicado antes";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "BOLETO";
            itemTemp.Versao = "3.0.17.0";
            itemTemp.Motivo = "Replicar o campo 'SN_AVULSO'";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "PDA";
            itemTemp.Versao = "3.0.19.0";
            itemTemp.Motivo = "Replicar a nova tabela 'PDA'";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "SUB_TIPO_PRAZO";
            itemTemp.Versao = "3.0.20.1";
            itemTemp.Motivo = "Replicar a nova tabela 'SUB_TIPO_PRAZO'";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "PRAZO";
            itemTemp.Versao = "3.0.20.1";
            itemTemp.Motivo = "Replicar o novo campo 'SUB_TIPO_PRAZO_ID'";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "LOCAL_ESTOQUE";
            itemTemp.Versao = "3.0.23.0";
            itemTemp.Motivo = "Replicar a nova tabela LOCAL_ESTOQUE";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "LOCAL_ESTOQUE_PRODUTO";
            itemTemp.Versao = "3.0.23.0";
            itemTemp.Motivo = "Replicar a nova tabela LOCAL_ESTOQUE_PRODUTO";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "CARTAO";
            itemTemp.Versao = "3.0.26.0";
            itemTemp.Motivo = "Replicar o novo campo da tabela CARTAO_EMPRESA";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "REGIME_TRIBUTARIO";
            itemTemp.Versao = "4.0.0.0";
            itemTemp.Motivo = "Replicar a tabela REGIME_TRIBUTARIO";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "BOMBA";
            itemTemp.Versao = "4.1.0.0";
            itemTemp.Motivo = "Replicar a tabela BOMBA";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "LACRE_BOMBA";
            itemTemp.Versao = "4.1.0.0";
            itemTemp.Motivo = "Replicar a tabela LACRE_BOMBA";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "NATUREZA_OPERACAO";
            itemTemp.Versao = "4.1.0.0";
            itemTemp.Motivo = "Replicar a tabela NATUREZA_OPERACAO";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "CFOP";
            itemTemp.Versao = "4.1.0.0";
            itemTemp.Motivo = "Replicar a tabela CFOP";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "LISTA_SERVICOS";
            itemTemp.Versao = "4.5.4.0";
            itemTemp.Motivo = "Replicar a tabela LISTA_SERVICOS";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "SERVICO";
            itemTemp.Versao = "4.5.4.0";
            itemTemp.Motivo = "Replicar campo CODIGO_CNAE da tabela SERVICO";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "REGIME_TRIBUTARIO_ALIQUOTA";
            itemTemp.Versao = "4.1.0.0";
            itemTemp.Motivo = "Replicar a tabela REGIME_TRIBUTARIO_ALIQUOTA";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "PRODUTO_NIVEL1";
            itemTemp.Versao = "4.1.2.1";
            itemTemp.Motivo = "Replicar o campo COD_VALECARD";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "MODELO_DOC_FISCAL_ACOBERTAMENTO";
            itemTemp.Versao = "4.2.2.0";
            itemTemp.Motivo = "Replicar a tabela MODELO_DOC_FISCAL_ACOBERTAMENTO";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "PRM_INTEGRACAO";
            itemTemp.Versao = "4.3.1.0";
            itemTemp.Motivo = "Replicar a tabela PRM_INTEGRACAO";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "PRM_INTEGRACAO_VALOR";
            itemTemp.Versao = "4.3.1.0";
            itemTemp.Motivo = "Replicar a tabela PRM_INTEGRACAO_VALOR";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "RECEITA";
            itemTemp.Versao = "4.4.4.0";
            itemTemp.Motivo = "Replicar o novo campo SUB_TIPO_RECEITA";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "GERENCIADOR_TEF";
            itemTemp.Versao = "4.4.4.2";
            itemTemp.Motivo = "Garantir a replicação do gerenciador Seicon com os dados atualizados";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "CHEQUE_MODELO_IMPRESSAO";
            itemTemp.Versao = "4.4.6.0";
            itemTemp.Motivo = "Replicar os layouts de impressão de cheques";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "CONTA_CORRENTE";
            itemTemp.Versao = "4.4.6.0";
            itemTemp.Motivo = "Replicar o campo que identifica o layout de impressão de cheques";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "PRODUTO_NIVEL2";
            itemTemp.Versao = "4.5.0.0";
            itemTemp.Motivo = "Replicar o novo campo FILA_PRODUCAO_ID";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "FILA_PRODUCAO";
            itemTemp.Versao = "4.5.2.3";
            itemTemp.Motivo = "Replicar o novo campo SN_ATIVO da tabela FILA_PRODUCAO";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "COD_BARRA_PRODUTO";
            itemTemp.Versao = "4.5.6.0";
            itemTemp.Motivo = "Replicar o campo SN_GTIN da tabela COD_BARRA_PRODUTO";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "PERFIL_EMPRESA_EMPRESA";
            itemTemp.Versao = "4.5.6.1";
            itemTemp.Motivo = "Replicar a tabela PERFIL_EMPRESA_EMPRESA";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "PDV";
            itemTemp.Versao = "5.0.3.8";
            itemTemp.Motivo = "Atualização do campo 'SN_ATIVO' dos PDVs";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "PDA";
            itemTemp.Versao = "5.0.3.8";
            itemTemp.Motivo = "Atualização do campo 'SN_ATIVO' dos PDAs";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "COMPRA";
            itemTemp.Versao = "6.2.3.50";
            itemTemp.Motivo = "Replicar a tabela COMPRA";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "ITEM_COMPRA";
            itemTemp.Versao = "6.2.3.50";
            itemTemp.Motivo = "Replicar a tabela ITEM_COMPRA";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "MAQUINA_CARTAO";
            itemTemp.Versao = "6.2.6.1";
            itemTemp.Motivo = "Replicar a tabela MAQUINA_CARTAO";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "PESSOA";
            itemTemp.Versao = "6.5.0.1";
            itemTemp.Motivo = "Replicar a tabela PESSOA (Fabricantes)";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "CODIGO_ANP";
            itemTemp.Versao = "6.5.1.0";
            itemTemp.Motivo = "Replicar a tabela CODIGO_ANP";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "CONTR_ENCERRANTES_PAF";
            itemTemp.Versao = "6.8.0.1";
            itemTemp.Motivo = "Replicar a tabela CONTR_ENCERRANTES_PAF";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "COMBUSTIVEL";
            itemTemp.Versao = "6.11.0.5";
            itemTemp.Motivo = "Replicar campos para NFC-e 4.0 da tabela COMBUSTIVEL";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "EXECUTAVEIS";
            itemTemp.Versao = "6.14.0.1";
            itemTemp.Motivo = "Replicar a tabela EXECUTAVEIS";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "MOTIVOS_DESONERACAO_ICMS";
            itemTemp.Versao = "6.26.0.3";
            itemTemp.Motivo = "Replicar motivos de desoneração ICMS";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "PRODUTO";
            itemTemp.Versao = "6.26.0.3";
            itemTemp.Motivo = "Replicar aliquotas ICMS Desonerado";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "TB_COMBO_MIX";
            itemTemp.Versao = "6.40.2.1";
            itemTemp.Motivo = "Replicar Combo Mix";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "TB_COMBO_GRUPO";
            itemTemp.Versao = "6.40.2.1";
            itemTemp.Motivo = "Replicar Combo Grupo";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "TB_COMBO_GRUPO_ITEM";
            itemTemp.Versao = "6.40.2.1";
            itemTemp.Motivo = "Replicar Combo Grupo Item";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "DELIVERY";
            itemTemp.Versao = "6.45.0.0";
            itemTemp.Motivo = "Replicar configurações Delivery";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "TANQUE";
            itemTemp.Versao = "6.44.0.4";
            itemTemp.Motivo = "Replicar produto da tabela TANQUE";
            listaAvulsasProcessar.Add(itemTemp);

            itemTemp = new ReplicacaoAvulsaEfetuada();
            itemTemp.NomeTarefaReplicacao = "PRODUTO_NIVEL1";
            itemTemp.Versao = "6.45.0.2";
            itemTemp.Motivo = "Replicar o campo SN_ADITIVO_REAGENTE";
            listaAvulsasProcessar.Add(itemTemp);

            // These two tasks are added only for registrations that have both the integration flag
            // and the marketing plan flag, matching the initial load.
            if (Sistema.Registro.PossuiIntegracaoIpiranga && Sistema.Registro.PossuiPlanoMarketing)
            {
                itemTemp = new ReplicacaoAvulsaEfetuada();
                itemTemp.NomeTarefaReplicacao = "IPP_KMV";
                itemTemp.Versao = "4.45.0.3";
                itemTemp.Motivo = "Replicar tabela IPP_KMV";
                listaAvulsasProcessar.Add(itemTemp);

                itemTemp = new ReplicacaoAvulsaEfetuada();
                itemTemp.NomeTarefaReplicacao = "IPP_COMBUSTIVEL";
                itemTemp.Versao = "4.45.0.3";
                itemTemp.Motivo = "Replicar tabela IPP_COMBUSTIVEL";
                listaAvulsasProcessar.Add(itemTemp);
            }

            // Tasks already run, read from the till database. A null list means every task is
            // still pending.
            List<ReplicacaoAvulsaEfetuada> listaProcessadas = DAO.RecuperarLista<ReplicacaoAvulsaEfetuada>();

            foreach (ReplicacaoAvulsaEfetuada avulsa in listaAvulsasProcessar)
            {
                int qtdErros = 0;
                bool houveExecucaoSucesso = false;
                bool tarefaJaExecutada = false;
                // Verifica se a tarefa já foi executada
                if (listaProcessadas != null)
                {
                    foreach (ReplicacaoAvulsaEfetuada processada in listaProcessadas)
                    {
                        if (avulsa.NomeTarefaReplicacao == processada.NomeTarefaReplicacao && avulsa.Versao == processada.Versao)
                        {
                            // A tarefa já existe, tem que pular
                            tarefaJaExecutada = true;
                            break;
                        }
                    }
                }

                if (tarefaJaExecutada)
                    continue;

                // Right after an initial load, every table is already current, so pending tasks
                // are only marked as done. Otherwise each pending task copies its whole table
                // again from the back office.
                if (!fezReplicacaoInicial)
                {
                    try
                    {
                        // Loads the certificate for the first task that runs. An invalid
                        // certificate throws, so the task is logged as failed and left unmarked.
                        IniciarRegistroConexaoAtual(sessao, conexao);

                        // Uses the table name as both the description and the table. With
                        // replicacaoInicialSistema false the checkpoint file is not used, and a
                        // missing instruction or three failed web calls give false instead of an
                        // exception.
                        houveExecucaoSucesso = ReplicarTabelaPFWin(avulsa.NomeTarefaReplicacao, avulsa.NomeTarefaReplicacao, ref qtdErros, false);
                    }
                    catch (Exception ex)
                    {
                        Util.GerarLog(TiposLog.Geral, Util.GetExceptionDetails(ex));
                        houveExecucaoSucesso = false;
                    }
                }
                
                // A failed task is not saved, so it is tried again on the next call.
                if (fezReplicacaoInicial || (houveExecucaoSucesso && qtdErros == 0))
                    DAO.Salvar(sessao, avulsa); // Marca a tarefa como executada
            }

            // Caso haja associação de clientes, recalcular posição de créditos
            if (!Util.IsNullOrEmpty(ListaIdsClientesRecalcularPosicaoCredito))
            {
                // All credit recalculations share one transaction, committed after the last
                // client.
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recalculando saldo de Notas a Prazo dos clientes");

                ITransaction transaction = sessao.BeginTransaction();
                foreach (int pessoaId in ListaIdsClientesRecalcularPosicaoCredito)
                {
                    RenlaZa.Business.Cliente.AtualizarPosicaoCreditoCliente(pessoaId, true);
                }
                transaction.Commit();

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        /// <summary>
        /// Loads registroConexaoAtual from the given session only when none is loaded, and throws
        /// when the certificate situation is not OK. This check is stricter than
        /// pararReplicadorPorSituacao, which lets several other situations pass. It also gives
        /// caixa the session when caixa has none, and leaves an existing one in place.
        /// </summary>
        public static void IniciarRegistroConexaoAtual(ISession sessao, ConexaoBancoDados conexao)
        {
            if (registroConexaoAtual == null)
            {
                registroConexaoAtual = new Registro();
                registroConexaoAtual.CarregarDadosCertificado(Registro.ObterRegistroBancoDados(sessao));
                registroConexaoMaisRecente = registroConexaoAtual;

                if (registroConexaoAtual.Situacao != SituacaoRegistro.OK)
                    throw new Exception(string.Format("Erro ao obter o registro da conexão {0}; Situação do certificado: {1} ({2}).", conexao.Apelido, registroConexaoAtual.MensagemSituacao, registroConexaoAtual.Situacao));
            }

            if (caixa.Sessao == null)
                caixa.Sessao = sessao;
        }

        /// <summary>
        /// Método que faz a replicação de dados das tabelas avulsas do PostoFacil para o CFWin
        /// </summary>
        /// <param name="descricao">Descrição do Item que está sendo replicado</param>
        /// <param name="tabela">Tabela que será replicada</param>
        /// <param name="quantidadeErros">Quantidade de erros na replicação</param>
		public static void ReplicarTabelaPFWin(string descricao, string tabela, ref int quantidadeErros)
        {
            // The three-argument form is the initial-load form. It uses the checkpoint file and
            // throws after the third web failure.
            ReplicarTabelaPFWin(descricao, tabela, ref quantidadeErros, true);
        }

        /// <summary>
        /// Copies one whole table from the back office into the till. It returns true when the
        /// table was copied, when the checkpoint skipped it, or, in the initial load, when there
        /// was no instruction. In the other mode it returns false for a missing instruction or
        /// after three web failures. Only WebException is retried, up to three attempts one second
        /// apart; any other exception goes straight to the caller.
        /// </summary>
        public static bool ReplicarTabelaPFWin(string descricao, string tabela, ref int quantidadeErros, bool replicacaoInicialSistema)
        {
            string nomeArquivoControleTabelasReplicadas = Path.Combine(Util.PastaExecutavel, "ControleReplicacaoInicial.sys");
            // Checkpoint file: when it was written within the last 24 hours, it lists the tables
            // already loaded, one per line, and a listed table is skipped. An older file is
            // deleted so every table loads again. Example: a file last written 30 hours ago is
            // deleted even if it lists this table.
            if (replicacaoInicialSistema)
            {
                if (File.Exists(nomeArquivoControleTabelasReplicadas))
                {
                    FileInfo ficheiro = new FileInfo(nomeArquivoControleTabelasReplicadas);
                    TimeSpan diferenca = DateTime.Now.Subtract(ficheiro.LastWriteTime);
                    if (diferenca.TotalHours <= 24)
                    {
                        string[] linhas = File.ReadAllLines(nomeArquivoControleTabelasReplicadas);
                        if (linhas.Contains(tabela))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        File.Delete(nomeArquivoControleTabelasReplicadas);
                    }
                }
            }

            // Subscribers receive -1 as the progress value and the description as the user state.
            InformarProgressoReplicacao(-1, descricao);

            string instrucao = string.Empty;
            DataSet dados = null;

            // Tentar executar até 3 vezes caso ocorra algum erro de comunicação com o webservice
            for (int i = 1; i <= 3; i++)
            {
                dados = null;

                try
                {
                    // Attempts 2 and 3 are logged and wait one second first.
                    if (i > 1)
                    {
                        Util.GerarLog(TiposLog.Replicador, "Tentativa " + i.ToString() + " de replicação inicial/avulsa da tabela " + tabela);
                        Thread.Sleep(1000);
                    }

                    // retaguarda builds the back-office query for the whole table. An empty or
                    // blank result means there is nothing to fetch.
                    instrucao = retaguarda.ObterInstrucao(tabela, null);

                    if (string.IsNullOrWhiteSpace(instrucao))
                    {
                        if (replicacaoInicialSistema)
                        {
                            break;
                        }
                        else
                        {
                            return false;
                        }
                    }

                    // Tables in listaTabela are read in pages. Example: with a page size of 1000
                    // and 2500 rows, offsets 0, 1000 and 2000 return 1000, 1000 and 500 rows, and
                    // the short last page ends the loop.
                    if (listaTabela.Contains(tabela))
                    {
                        int BLOCO_REGISTRO = qtdRegistrosReplicadosPorVez;
                        int offset = 0;

                        //Executa pelo menos uma vez e enquanto o objeto retornado a pesquisa for igual ao número de registro por consulta
                        do
                        {
                            dados = ReplicarDadosPFWin(instrucao, tabela, nomeArquivoControleTabelasReplicadas, offset, qtdRegistrosReplicadosPorVez, replicacaoInicialSistema, dados, true);
                            offset += BLOCO_REGISTRO;
                        }
                        while (dados.Tables[0].Rows.Count == BLOCO_REGISTRO);
                        dados = null;
                    }
                    else
                    {
                        // All other tables come in a single query with no paging.
                        dados = ReplicarDadosPFWin(instrucao, tabela, nomeArquivoControleTabelasReplicadas, 0, 0, replicacaoInicialSistema, dados, false);
                        dados = null;
                    }

                    if (tabela == "EXECUTAVEIS")
                    {
                        if (dados != null && !Util.IsEmpty(dados) && !Util.IsNullOrEmpty(dados.Tables) && !Util.IsNullOrEmpty(dados.Tables[0].Rows))
                        {
                            Version versaoNoPFWin = new Version(dados.Tables[0].Rows[0].ItemArray[3].ToString());
                            Version versaoAtualCaixa = Assembly.LoadFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Melnorel.RenlaZa.Data.dll")).GetName().Version;
                            if (versaoNoPFWin.Major < versaoAtualCaixa.Major)
                                dados = null;
                            else if (versaoNoPFWin.Major == versaoAtualCaixa.Major)
                            {
                                if (versaoNoPFWin.Minor < versaoAtualCaixa.Minor)
                                    dados = null;
                                else if (versaoNoPFWin.Minor == versaoAtualCaixa.Minor && versaoNoPFWin.Minor > 0)
                                {
                                    if (versaoNoPFWin.Build > 0 && versaoNoPFWin.Build < versaoAtualCaixa.Build)
                                        dados = null;
                                    else if (versaoNoPFWin.Build == versaoAtualCaixa.Build)
                                    {
                                        if (versaoNoPFWin.Revision > 0 && versaoNoPFWin.Revision < versaoAtualCaixa.Revision)
                                            dados = null;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (System.Net.WebException wex)
                {
                    // Every web failure is logged. On the third one, the initial load throws and a
                    // one-off task returns false; before that, the loop tries again.
                    Util.GerarLog(TiposLog.Replicador, "ERRO na replicação inicial/avulsa da tabela " + tabela + ": " + Util.GetExceptionDetails(wex));

                    if (i >= 3)
                    {
                        if (replicacaoInicialSistema)
                            throw wex;
                        else
                            return false;
                    }

                    continue;
                }

                // Reached after any attempt that did not fail, and ends the retry loop.
                break;
            }

            dados = null;

            return true;
        }

        /// <summary>
        /// Turns an instruction holding one SELECT into one page. Every "SELECT" in the text gets
        /// "FIRST count skip offset", all "|&lt;;&gt;|" markers are removed, and one marker is
        /// added at the end. Example: "SELECT A FROM T" with count 1000 and offset 2000 becomes
        /// "SELECT FIRST 1000 skip 2000 A FROM T |&lt;;&gt;|".
        /// </summary>
        public static string DivideTabelaGrande(string comando, int offset, int count)
        {
            // The channel's command separator is added first when the text does not already end
            // with it.
            if (!string.IsNullOrWhiteSpace(comando) && !comando.EndsWith(ComunicacaoRetaguarda.SeparadorComandos))
                comando = comando + ComunicacaoRetaguarda.SeparadorComandos;

            comando = comando.Replace("|<;>|", string.Empty);
            comando = comando.Replace("SELECT", string.Format("SELECT FIRST {0} skip {1}", count, offset));
            comando = comando + " |<;>|";

            // The logged number is offset plus count, which is the last row this page can reach.
            // Example: the first page of 1000 logs 1000.
            Util.GerarLog(TiposLog.Replicador, "Quantidade de linhas a serem replicadas da tabela dividida: " + (offset + count));

            return comando;
        }

        /// <summary>
        /// Fetches one table, or one page of it, from the back office and writes it into the till
        /// through caixa.Processar. The result table is renamed after the source table before it is
        /// handed over. In the initial load, when no errors were counted, the table name is added
        /// to the checkpoint file (for a paged table, with its last page), so a restart within 24
        /// hours skips that table.
        /// </summary>
        public static DataSet ReplicarDadosPFWin(string script, string tabela, string nomeArquivoControleTabelasReplicadas, int offset, int count, bool replicacaoInicialSistema, DataSet dataSet, bool contemTabelaGrande)
        {
            int qtdErros = 0;

            if (contemTabelaGrande)
                dataSet = ComunicacaoRetaguarda.ObterDados(DivideTabelaGrande(script, offset, count));
            else
                dataSet = ComunicacaoRetaguarda.ObterDados(script);

            contemTabelaGrande = false;

            if (dataSet != null)
            {
                dataSet.Tables[0].TableName = tabela;

                if (tabela.IsNullOrEmpty() == false)
                {
                    Util.GerarLog(TiposLog.Replicador, "Nome da tabela replicada: " + tabela);
                }
                else
                {
                    Util.GerarLog(TiposLog.Replicador, "Tabela nula ou vazia");
                }

                // The flag's old value is saved and put back on both exits. A caller that already
                // had it set to true still has it true afterwards.
                bool flagReplicacaoAndamento = CacheDados.ProcessandoReplicacaoDados;
                try
                {
                    // Impede de abrir várias telas
                    CacheDados.ProcessandoReplicacaoDados = true;
                    caixa.Processar(dataSet, null, null);
                    CacheDados.ProcessandoReplicacaoDados = flagReplicacaoAndamento;
                }
                catch (Exception ex)
                {
                    CacheDados.ProcessandoReplicacaoDados = flagReplicacaoAndamento;
                    throw ex;
                }

                // caixa's error count is read after each call, so it counts only this table or
                // page.
                qtdErros += caixa.QuantidadeErros;
            }

            // The StreamWriter opens the file for appending and creates it if it is missing. A
            // paged table is added only with its last page, the one shorter than count, so a load
            // stopped between pages loads the table again.
            if (qtdErros == 0 & replicacaoInicialSistema && (count == 0 || dataSet.Tables[0].Rows.Count != count))
            {
                StreamWriter arquivoTexto = new StreamWriter(nomeArquivoControleTabelasReplicadas, true);
                arquivoTexto.WriteLine(tabela);
                arquivoTexto.Flush();
                arquivoTexto.Close();
            }

            return dataSet;
        }

        /// <summary>
        /// Método que informa o progresso da replicação inicial
        /// </summary>
        /// <param name="progresso">Índice de progresso</param>
        /// <param name="descricao">Descrição do item sendo replicado</param>
        public static void InformarProgressoReplicacao(int progresso, string descricao)
        {
            // caixa is passed as the sender. With no subscriber, nothing happens.
            if (ProgressoReplicacaoInicial != null)
                ProgressoReplicacaoInicial(caixa, new ProgressChangedEventArgs(progresso, descricao));
        }

        #endregion

        /// <summary>
        /// Pulls pending back-office changes into one till database. It takes the status lock, asks
        /// the back office for REPLICACAO_CFWIN rows after the last replicated ID together with
        /// earlier failures to retry, fetches their data and applies it through caixa.Processar. It
        /// then releases the lock and runs the queued tank-stock recalculations. On failure,
        /// TratarExcecaoFinalizarConexao releases the lock and stores the message. The exception is
        /// then thrown on, unless it came from a back-office call.
        /// </summary>
        private static void replicarDeRetaguardaParaCaixa(ConexaoBancoDados conexao, bool forcada)
        {
            // Computed before the session is set up. When the pass itself opens the session or the
            // connection, it closes them at the end. A forced pass never closes them.
            bool abriuSessao = !forcada && (conexao.Sessao == null || !conexao.Sessao.IsOpen);
            bool abriuConexaoBancoAntesDesteMetodo = !forcada && (!(conexao != null && conexao.DbConnection != null) || conexao.DbConnection.State == ConnectionState.Closed);

            ISession sessao = null;
            mensagemReplicador = string.Empty;
            Exception exErro = null;
            bool ocorreuErroWebService = false;
            bool existeReplicacaoProcessando = false;
            TarefasReplicacaoDelecaoPendentes = null;
            bool tratarFalhasReplicacao = true;

            try
            {
                // Verifica se existe campos da V4 na tabela e se não existir lança a exceção para que haja a atualização.
                if (!SQLUtil.VerificarExistenciaCampoTabelaPFWin("REPLICACAO_CFWIN", "CLASSE_PESSOA"))
                    throw new Exception("Sua versão do PFWin não contém as tabelas necessárias para o funcionamento da replicação de dados. Atualize a versão.");

                // ConfigurarSessao points Sistema.Sessao at this database, and caixa works through
                // the same session.
                Sistema.ConfigurarSessao(conexao);
                sessao = Sistema.Sessao;
                caixa.Sessao = sessao;

                // Cria a variavel de controle para que não existam multiplas conexões no processo de replicação
                registroConexaoAtual = new Registro();
                // A new certificate is loaded for each pass, so switching between databases picks
                // up each one's company.
                registroConexaoAtual.CarregarDadosCertificado(Registro.ObterRegistroBancoDados(sessao));
                registroConexaoMaisRecente = registroConexaoAtual;

                // Ao mudar a empresa, se o banco está liberado ou inativo ou pagamentoatrasado, o processo do serviço replicador pode parar.
                if (pararReplicadorPorSituacao(registroConexaoAtual.Situacao))
                    throw new Exception(string.Format("Erro ao obter o registro da conexão {0}; Situação do certificado: {1} ({2}).", conexao.Apelido, registroConexaoAtual.MensagemSituacao, registroConexaoAtual.Situacao));

                // Up to three attempts to read the status row. From the second attempt on, the
                // session and its connection are closed and built again, so a broken connection is
                // replaced. If all three fail, the last error is thrown.
                ReplicacaoStatus status = null; ITransaction transacao = null;
                int qtdTentativas = 0;
                Exception exFlush = null;
                do
                {
                    exFlush = null;
                    qtdTentativas++;
                    try
                    {
                        if (qtdTentativas > 1)
                        {
                            sessao.Connection.Close();
                            sessao.Close();
                            Sistema.ConfigurarSessao(conexao);
                            sessao = Sistema.Sessao;
                            caixa.Sessao = sessao;
                        }

                        DAO.LimparSessaoAcessoBancoDados(sessao);

                        transacao = sessao.BeginTransaction();

                        ICriteria criteria = sessao.CreateCriteria<ReplicacaoStatus>();
                        criteria.SetMaxResults(1);

                        status = criteria.UniqueResult<ReplicacaoStatus>();
                    }
                    catch (Exception ex)
                    {
                        exFlush = ex;
                        Util.GerarLog(TiposLog.Replicador, string.Format("ERRO AO CONSULTAR STATUS DO REPLICADOR (R->C) (TENTATIVA {0}): {1}", qtdTentativas, Util.GetExceptionDetails(ex)));
                    }
                }
                while (qtdTentativas < 3 && exFlush != null);

                if (exFlush != null) throw exFlush;

                if (qtdTentativas > 1) Util.GerarLog(TiposLog.Replicador, string.Format("Consulta funcionou na tentativa número {0} (R->C).", qtdTentativas));


                // With no status row, the pass does nothing except the failure clean-up at the
                // end.
                if (status != null)
                {
                    // Verifica se está marcado por outro computador como em Processamento
                    if (validarReplicacaoOcupada(status, sessao, forcada))
                    {
                        // Criar lista de parâmetros para recálculo de estoque de tanques
                        if (RecalculosEstoqueTanquePendentes == null) RecalculosEstoqueTanquePendentes = new List<ParametrosRecalculoEstoqueTanque>(); else RecalculosEstoqueTanquePendentes.Clear();

                        // Caso haja associação de clientes, recalcular posição de créditos
                        if (ListaIdsClientesRecalcularPosicaoCredito == null) ListaIdsClientesRecalcularPosicaoCredito = new List<int>(); else ListaIdsClientesRecalcularPosicaoCredito.Clear();

                        // Status "1" and the start time are committed at once, so other machines
                        // and validarReplicacaoOcupada see the lock while the pass runs.
                        status.DataHoraInicioUltimaReplicacao = DateTime.Now;
                        status.Status = "1"; // Em processamento
                        status.MensagemErro = string.Empty;

                        sessao.Update(status);
                        transacao.Commit();

                        List<int> idsTarefasComFalhaNaResolucao = null, idsTarefasFalhasDeadlock = null, idsTarefasFalhasDeadlockMaisAntigas = null;

                        // Failure retries run at most once every 2 minutes unless the pass is
                        // forced. Example: a last retry 1 minute ago skips them. A last retry 3
                        // minutes ago, or a negative gap after the clock was set back, lets them
                        // run.
                        tratarFalhasReplicacao = true;
                        double minutosDecorridosDesdeUltimoTratamentoFalhaReplicacao = DateTime.Now.Subtract(dataHoraUltimoTratamentoFalhasReplicacao).TotalMinutes;
                        if (!forcada && minutosDecorridosDesdeUltimoTratamentoFalhaReplicacao > 0 && minutosDecorridosDesdeUltimoTratamentoFalhaReplicacao < 2)
                        {
                            tratarFalhasReplicacao = false;
                        }

                        if (tratarFalhasReplicacao)
                        {
                            // Collects up to 500 failed task IDs of this direction into the three
                            // lists given to ObterItensReplicacao. When retries are skipped, the
                            // lists stay null.
                            Melnorel.RenlaZa.Business.ReplicacaoFalha.RecuperarIdsTarefasReplicacaoComFalhas(Caixa.Sessao, SentidosReplicacao.Retaguarda_Caixa, 500, out idsTarefasComFalhaNaResolucao, out idsTarefasFalhasDeadlock, out idsTarefasFalhasDeadlockMaisAntigas);
                        }
                        else
                        {
                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicador, "Não vai tratar as falhas de replicação agora, pois já tratou há menos de 2 minutos (sentido R->C)");
                        }

                        // Pending rows are requested 1000 at a time.
                        int qtdRegistrosQueryPFWin = 1000;
                        string sqlSelectIDs_PFWin = @"SELECT replicacao_cfwin_id, tabela, operacao, chave_primaria FROM replicacao_cfwin";
                        // Selects the current company's rows. It adds person-table rows from the
                        // company that owns the clients, and account-table rows from the company
                        // that owns the accounts, when those companies differ. Example: company
                        // 10, clients in 3, accounts in 10 gives (empresa_id=10 OR (empresa_id=3
                        // AND (operacao='D' OR classe_pessoa IN ('1', '2', '4')) AND tabela IN
                        // ('PESSOA',...))).
                        string sqlWhereIDs_PFWin = string.Format(@"(empresa_id={0}" +
                                      /* Mesmo que esteja configurado para replicar os dados de clientes e contas correntes em uma empresa diferente, ainda tem que replicar as demais tarefas com o id da empresa atual */
                                      (registroConexaoAtual.ObterIdEmpresaClientes() == registroConexaoAtual.IdEmpresa ? string.Empty : " OR (empresa_id={1} AND (operacao='D' OR classe_pessoa IN ('1', '2', '4')) AND tabela IN ({2}))")
                                      + (registroConexaoAtual.ObterIdEmpresaContasCorrentes() == registroConexaoAtual.IdEmpresa ? string.Empty : " OR (empresa_id={3} AND tabela IN ({4}))") + ")"
                                          , registroConexaoAtual.IdEmpresa, registroConexaoAtual.ObterIdEmpresaClientes(), nomesTabelasVinculadasPessoa, registroConexaoAtual.ObterIdEmpresaContasCorrentes(), nomesTabelasVinculadasContaCorrente);

                        if (Sistema.GerarLogsAdicionais)
                            Util.GerarLog(TiposLog.Replicador, "Iniciando consulta de replicações pendentes e/ou com falha (sentido R->C)");

                        // ocorreuErroWebService is true only while the back office is being
                        // called. An exception thrown in that window is logged and the lock is
                        // released, but the exception is not thrown on to Processar.
                        ocorreuErroWebService = true;
                        List<int> idsTarefasRecuperadasComFalha, idsTarefasNaoRetornadas; List<Melnorel.RenlaZa.Data.ReplicacaoFalha> tarefasDeadlockParaPreencher;

                        // Along with the pending rows, returns three lists: IDs of failed tasks
                        // found again, IDs the back office no longer has, and deadlock failures
                        // whose task data can now be filled in. Each list is handled below.
                        DataSet dadosConsultaControle = ComunicacaoRetaguarda.ObterItensReplicacao(sqlSelectIDs_PFWin, sqlWhereIDs_PFWin,
                            qtdRegistrosQueryPFWin, status.UltimoIdReplicadoOrigemPF, idsTarefasComFalhaNaResolucao,
                            idsTarefasFalhasDeadlock, idsTarefasFalhasDeadlockMaisAntigas, out idsTarefasRecuperadasComFalha, out idsTarefasNaoRetornadas, out tarefasDeadlockParaPreencher);
                        ocorreuErroWebService = false;

                        if (Sistema.GerarLogsAdicionais)
                            Util.GerarLog(TiposLog.Replicador, "Terminou consulta de replicações pendentes e/ou com falha (sentido R->C)");

                        if (!Util.IsNullOrEmpty(idsTarefasRecuperadasComFalha))
                        {
                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicador, "Registrando possíveis falhas de replicação geradas por 'deadlock' (sentido R->C) - Qtd: " + idsTarefasRecuperadasComFalha.Count.ToString() + " - IDs das tarefas: " + string.Join(",", idsTarefasRecuperadasComFalha));

                            Melnorel.RenlaZa.Business.ReplicacaoFalha.RegistrarFalhasDeadlockPFWin(sessao, status, idsTarefasRecuperadasComFalha);
                        }

                        if (!Util.IsNullOrEmpty(idsTarefasNaoRetornadas))
                        {
                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicador, "Descartando falhas de replicação 'deadlock' referentes a tarefas inexistentes (sentido R->C)");

                            Melnorel.RenlaZa.Business.ReplicacaoFalha.DescartarFalhasDeadlockPFWin(sessao, status, idsTarefasNaoRetornadas);
                        }

                        if (!Util.IsNullOrEmpty(tarefasDeadlockParaPreencher))
                        {
                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicador, "Preenchendo dados das tarefas nas falhas de replicação 'deadlock' que foram agora consultadas com sucesso (sentido R->C)");

                            Melnorel.RenlaZa.Business.ReplicacaoFalha.PreencherDadosTarefasFalhas(sessao, tarefasDeadlockParaPreencher);
                        }

                        // There is work when table 0, the new and retried tasks, has rows, or when
                        // table 1, the deadlock failures, has rows.
                        if (!Util.IsEmpty(dadosConsultaControle) && (!Util.IsEmpty(dadosConsultaControle.Tables[0]) || (dadosConsultaControle.Tables.Count > 1 && !Util.IsEmpty(dadosConsultaControle.Tables[1]))))
                        {
                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicador, string.Format("Existem {0} tarefas de replicação pendentes e/ou com falha (sentido R->C)", dadosConsultaControle.Tables[0].Rows.Count));

                            if (Sistema.GerarLogsAdicionais && dadosConsultaControle.Tables.Count > 1 && !Util.IsNullOrEmpty(dadosConsultaControle.Tables[1].Rows))
                                Util.GerarLog(TiposLog.Replicador, string.Format("Existem {0} tarefas de replicação com falha de tipo 'Deadlock' (sentido R->C)", dadosConsultaControle.Tables[1].Rows.Count));

                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicador, "Obtendo instruções para replicações pendentes e/ou com falha (sentido R->C)");

                            // Instructions for the deadlock failures are built separately. When
                            // there are any, they are sent as a second batch in the same
                            // ObterDados call.
                            string instrucoes = retaguarda.ObterInstrucoes(dadosConsultaControle.Tables[0]);
                            string instrucoesFalhasPassadas = null;
                            if (dadosConsultaControle.Tables.Count > 1)
                                instrucoesFalhasPassadas = retaguarda.ObterInstrucoes(dadosConsultaControle.Tables[1]);

                            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicador, "Obtendo dados para replicações pendentes e/ou com falha (sentido R->C)");
                            ocorreuErroWebService = true;
                            DataSet dadosTabelaAlterada;
                            if (Util.IsNullOrTrimEmpty(instrucoesFalhasPassadas)) dadosTabelaAlterada = ComunicacaoRetaguarda.ObterDados(instrucoes);
                            else                                     dadosTabelaAlterada = ComunicacaoRetaguarda.ObterDados(instrucoes, instrucoesFalhasPassadas);
                            ocorreuErroWebService = false;

                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicador, "Processando replicações pendentes e/ou com falha (sentido R->C)");

                            // The deadlock rows are merged into table 0, so caixa.Processar sees
                            // every task in one control table.
                            if (dadosConsultaControle.Tables.Count > 1)
                            {
                                dadosConsultaControle.Tables[0].Merge(dadosConsultaControle.Tables[1]);
                                dadosConsultaControle.Tables.RemoveAt(1);
                            }

                            caixa.Processar(conexao, dadosTabelaAlterada, dadosConsultaControle.Tables[0], status);

                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicador, "Concluiu processamento das replicações pendentes e/ou com falha (sentido R->C)");

                            // The session is read again from the connection, and the rest of the
                            // pass uses it.
                            sessao = conexao.Sessao;
                        }
                        else
                        {
                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicador, "Não existem replicações pendentes e/ou com falha (sentido R->C)");
                        }

                        // The retry time is stored only when retries actually ran, so a skipped
                        // retry does not delay the next one.
                        if (tratarFalhasReplicacao)
                        {
                            dataHoraUltimoTratamentoFalhasReplicacao = DateTime.Now;
                        }

                        DAO.LimparSessaoAcessoBancoDados(sessao);

                        // Releasing the lock and the credit recalculations are committed together.
                        transacao = sessao.BeginTransaction();

                        status.Status = "0"; // Sem processamento
                        status.DataHoraConclusaoUltimaReplicacao = DateTime.Now;

                        sessao.Update(status);

                        if (!Util.IsNullOrEmpty(ListaIdsClientesRecalcularPosicaoCredito))
                        {
                            foreach (int pessoaId in ListaIdsClientesRecalcularPosicaoCredito)
                            {
                                RenlaZa.Business.Cliente.AtualizarPosicaoCreditoCliente(pessoaId, true);
                            }
                        }

                        transacao.Commit();

                        // Tela Fechamento Dia: Processar os recálculos pendentes referentes ao encerramento da venda, 
                        // ao final do processo de replicação de dados e da replicação da tabela CONTR_ENCERRANTES_PAF
                        // Esse processamento novo deve ser feito aqui, justamente para garantir que caso a migração da CONTR_ENCERRANTES_PAF venha a bloquear
                        // a tela de Fechamento do Dia em execução, todas as transações da replicação de movimentos, inclusive dos cálculos de estoques de tanques,
                        // já tenham sido confirmados, para não bloquear a migração dos encerrantes da tela de Fechamento Dia em execução.
                        foreach (ParametrosRecalculoEstoqueTanque param in RecalculosEstoqueTanquePendentes)
                        {
                            try
                            {
                                // Each recalculation runs on its own. A failure is logged with the
                                // tank ID, or NULL, and the others still run.
                                RenlaZa.Business.EstoqueTanqueCombustivel.RecalcularBaseCalculoEstoqueTanque(null, param.DataMovimento, param.Turno, param.Tanque, param.Motivo, true);
                            }
                            catch (Exception e)
                            {
                                Util.GerarLog(TiposLog.Replicador, "Erro no recálculo de estoque do tanque " + (param.Tanque == null ? "NULL" : "" + param.Tanque.Id) + ": " + Util.GetExceptionDetails(e));
                            }
                        }
                    }
                    else
                    {
                        // The lock is busy. The open transaction is rolled back, and
                        // existeReplicacaoProcessando stops TratarExcecaoFinalizarConexao from
                        // resetting a lock that belongs to someone else.
                        if (transacao != null && transacao.IsActive)
                            transacao.Rollback();
                        existeReplicacaoProcessando = true;
                        throw new Exception(string.Format("Já existe uma replicação em andamento para a conexão '{0}'.", conexao.Apelido));
                    }
                }

                // Old resolved failures are purged even when there is no status row. The method
                // limits itself to once every 15 minutes.
                tratarExclusaoFalhasReplicacaoResolvidasAntigas(sessao);
            }
            catch (Exception ex)
            {
                // Gera o erro no log com mais informações, como stacktrace e tipo da exception
                if (tratarFalhasReplicacao)
                {
                    // The time is also stored on failure, so a failing pass does not retry
                    // failures again within 2 minutes.
                    dataHoraUltimoTratamentoFalhasReplicacao = DateTime.Now;
                }
                string exErroTemp = "ERRO: " + ex.GetType().ToString() + " - " + Util.GetExceptionDetails(ex) + "\r\nStackTrace:\r\n" + (ex.StackTrace != null ? ex.StackTrace : "NULL");
                Util.GerarLog(TiposLog.Replicador, exErroTemp);
                Sistema.RegistrarEvento(TipoRegistroEvento.Erro, exErroTemp);
                exErro = ex;
            }

            // Runs on success and on failure. It resets the lock only when there is an error, and
            // closes what this pass opened.
            TratarExcecaoFinalizarConexao(ref exErro, sessao, ref conexao, abriuConexaoBancoAntesDesteMetodo, abriuSessao, existeReplicacaoProcessando);


            // Remove a informação do registro de conexão
            registroConexaoAtual = null;

            // Errors from back-office calls stop here, so the loop goes on to the next connection.
            // Any other error propagates to the caller.
            if (exErro != null && !ocorreuErroWebService)
                throw exErro;
        }

        /// <summary>
        /// Pushes pending till changes of one database to the back office. Under the same status
        /// lock, it reloads changed profiles, handles the nozzle totals, reads pending and failed
        /// TarefaReplicacao rows after UltimoIdReplicadoOrigemCF, reads their data and sends it
        /// through retaguarda.Processar. The back-office IDs gathered during processing are then
        /// written into the till records, together with the lock release. Old failures and daily
        /// stock rows are purged afterwards. Every error is thrown on after clean-up.
        /// </summary>
        private static void replicarDeCaixaParaRetaguarda(ConexaoBancoDados conexao, bool forcada)
        {
            // Same rule as the other direction: only a non-forced pass closes the session or
            // connection it opened.
            bool abriuSessao = !forcada && (conexao.Sessao == null || !conexao.Sessao.IsOpen);
            bool abriuConexaoBancoAntesDesteMetodo = !forcada && (!(conexao != null && conexao.DbConnection != null) || conexao.DbConnection.State == ConnectionState.Closed);

            ISession sessao = null;
            mensagemReplicador = string.Empty;
            Exception exErro = null;
            bool existeReplicacaoProcessando = false;

            try
            {
                Sistema.ConfigurarSessao(conexao);
                sessao = Sistema.Sessao;
                caixa.Sessao = sessao;

                // Cria a variavel de controle para que não existam multiplas conexões no processo de replicação
                registroConexaoAtual = new Registro();
                registroConexaoAtual.CarregarDadosCertificado(Registro.ObterRegistroBancoDados(sessao));
                registroConexaoMaisRecente = registroConexaoAtual;

                // Ao mudar a empresa, se o banco está liberado ou inativo ou pagamentoatrasado, o processo do serviço replicador pode parar.
                if (pararReplicadorPorSituacao(registroConexaoAtual.Situacao))
                    throw new Exception(string.Format("Erro ao obter o registro da conexão {0}; Situação do certificado: {1} ({2}).", conexao.Apelido, registroConexaoAtual.MensagemSituacao, registroConexaoAtual.Situacao));

                // Three attempts to read the status row, building the session again after a
                // failure, as in the other direction.
                ReplicacaoStatus status = null; ITransaction transacao = null;
                int qtdTentativas = 0;
                Exception exFlush = null;
                do
                {
                    exFlush = null;
                    qtdTentativas++;
                    try
                    {
                        if (qtdTentativas > 1)
                        {
                            sessao.Connection.Close();
                            sessao.Close();
                            Sistema.ConfigurarSessao(conexao);
                            sessao = Sistema.Sessao;
                            caixa.Sessao = sessao;
                        }

                        DAO.LimparSessaoAcessoBancoDados(sessao);

                        transacao = sessao.BeginTransaction();

                        ICriteria criteria = sessao.CreateCriteria<ReplicacaoStatus>();
                        criteria.SetMaxResults(1);

                        status = criteria.UniqueResult<ReplicacaoStatus>();
                    }
                    catch (Exception ex)
                    {
                        exFlush = ex;
                        Util.GerarLog(TiposLog.Replicador, string.Format("ERRO AO CONSULTAR STATUS DO REPLICADOR (C->R) (TENTATIVA {0}): {1}", qtdTentativas, Util.GetExceptionDetails(ex)));
                    }
                }
                while (qtdTentativas < 3 && exFlush != null);

                if (exFlush != null) throw exFlush;

                if (qtdTentativas > 1) Util.GerarLog(TiposLog.Replicador, string.Format("Consulta funcionou na tentativa número {0} (C->R).", qtdTentativas));


                if (status != null)
                {
                    // Verifica se está marcado por outro computador como em Processamento
                    if (validarReplicacaoOcupada(status, sessao, forcada))
                    {
                        // The lock is taken and committed before any work, exactly as in the other
                        // direction.
                        status.DataHoraInicioUltimaReplicacao = DateTime.Now;
                        status.Status = "1"; // Em processamento
                        status.MensagemErro = string.Empty;

                        sessao.Update(status);
                        transacao.Commit();

                        if (Sistema.GerarLogsAdicionais)
                            Util.GerarLog(TiposLog.Replicador, string.Format("Obtendo parâmetros do sistema - conexão com o BD '{0}' - ID (" + CacheDados.IdConexaoBancoDadosExecutandoReplicacao + ")", conexao.Apelido ?? "NULL"));
                        // Reloads the profiles when the back office changed parameters after the
                        // last load for this connection, before any task of this pass is
                        // processed.
                        atualizarLeituraParametrosSistema();

                        if (Sistema.GerarLogsAdicionais)
                            Util.GerarLog(TiposLog.Replicador, "Iniciando consulta de replicações pendentes e/ou com falha (sentido C->R)");
                        // The nozzle totals are handled before the general task list, with the
                        // forced flag passed on.
                        caixa.TratarReplicacaoEncerrantesBicos(forcada);

                        if (Sistema.GerarLogsAdicionais)
                            Util.GerarLog(TiposLog.Replicador, "Consultando demais replicações pendentes e/ou com falha (sentido C->R)");
                        // Tasks whose ID is after UltimoIdReplicadoOrigemCF, plus tasks still
                        // marked as failed.
                        List<Melnorel.RenlaZa.Data.TarefaReplicacao> tarefas = Melnorel.RenlaZa.Business.TarefaReplicacao.RecuperarReplicacoesPendentesEComFalha_OrigemCaixa(sessao, status.UltimoIdReplicadoOrigemCF);

                        if (Sistema.GerarLogsAdicionais)
                            Util.GerarLog(TiposLog.Replicador, "Terminou consulta de replicações pendentes e/ou com falha (sentido C->R)");

                        // The maps are emptied before processing, so that after processing they
                        // hold only the IDs assigned in this pass.
                        if (AssociacaoIdsChequesReplicados == null) AssociacaoIdsChequesReplicados = new Dictionary<int, int>(); else AssociacaoIdsChequesReplicados.Clear();
                        if (AssociacaoIdsNotasPrazoReplicadas == null) AssociacaoIdsNotasPrazoReplicadas = new Dictionary<int, int>(); else AssociacaoIdsNotasPrazoReplicadas.Clear();
                        if (AssociacaoIdsHaverAdiantamentosReplicados == null) AssociacaoIdsHaverAdiantamentosReplicados = new Dictionary<int, int>(); else AssociacaoIdsHaverAdiantamentosReplicados.Clear();
                        if (AssociacaoIdsCartasFreteReplicados == null) AssociacaoIdsCartasFreteReplicados = new Dictionary<int, int>(); else AssociacaoIdsCartasFreteReplicados.Clear();
                        if (AssociacaoIdsMedicoesFisicasReplicados == null) AssociacaoIdsMedicoesFisicasReplicados = new Dictionary<int, int>(); else AssociacaoIdsMedicoesFisicasReplicados.Clear();
                        if (AssociacaoIdsChequesEmitidosReplicados == null) AssociacaoIdsChequesEmitidosReplicados = new Dictionary<int, int>(); else AssociacaoIdsChequesEmitidosReplicados.Clear();
                        if (AssociacaoIdsTransferenciasEstoqueReplicadas == null) AssociacaoIdsTransferenciasEstoqueReplicadas = new Dictionary<int, int>(); else AssociacaoIdsTransferenciasEstoqueReplicadas.Clear();

                        if (Util.IsNullOrEmpty(tarefas))
                        {
                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicador, "Não existem replicações pendentes e/ou com falha (sentido C->R)");
                        }
                        else
                        {
                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicador, string.Format("Existem {0} tarefas de replicação pendentes e/ou com falha (sentido C->R)", tarefas.Count));

                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicador, "Obtendo instruções para replicações pendentes e/ou com falha (sentido C->R)");
                            // caixa turns the tasks into queries and then reads the rows;
                            // retaguarda.Processar sends them to the back office.
                            List<CriteriaTabelaReplicacao> criteriosDeBuscaTarefas = caixa.ObterInstrucoes(tarefas);

                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicador, "Obtendo dados para replicações pendentes e/ou com falha (sentido C->R)");
                            List<AgrupamentoReplicacoes> dados = caixa.ObterDados(criteriosDeBuscaTarefas);

                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicador, "Processando replicações pendentes e/ou com falha (sentido C->R)");
                            retaguarda.Processar(dados, tarefas, status);

                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicador, "Concluiu processamento das replicações pendentes e/ou com falha (sentido C->R)");
                        }

                        DAO.LimparSessaoAcessoBancoDados(sessao);

                        // Releasing the lock and writing back the IDs share one transaction, so
                        // the status is not freed without the IDs being saved.
                        transacao = sessao.BeginTransaction();

                        status.Status = "0"; // Sem processamento
                        status.DataHoraConclusaoUltimaReplicacao = DateTime.Now;

                        sessao.Update(status);

                        // Each map entry is looked up by its till ID, and a record that no longer
                        // exists is skipped. Example: entry 42 → 9001 sets PFWinId to 9001 on till
                        // cheque 42.
                        if (!Util.IsNullOrEmpty(AssociacaoIdsChequesReplicados))
                        {
                            foreach (KeyValuePair<int, int> kv in AssociacaoIdsChequesReplicados)
                            {
                                Cheque ch = sessao.CreateCriteria<Cheque>()
                                    .Add(Restrictions.IdEq(kv.Key))
                                    .UniqueResult<Cheque>();

                                if (ch != null)
                                {
                                    ch.PFWinId = kv.Value;
                                    sessao.Update(ch);
                                }
                            }
                        }

                        if (!Util.IsNullOrEmpty(AssociacaoIdsCartasFreteReplicados))
                        {
                            foreach (KeyValuePair<int, int> kv in AssociacaoIdsCartasFreteReplicados)
                            {
                                CartaFrete cf = sessao.CreateCriteria<CartaFrete>()
                                    .Add(Restrictions.IdEq(kv.Key))
                                    .UniqueResult<CartaFrete>();

                                if (cf != null)
                                {
                                    cf.PFWinId = kv.Value;
                                    sessao.Update(cf);
                                }
                            }
                        }

                        if (!Util.IsNullOrEmpty(AssociacaoIdsNotasPrazoReplicadas))
                        {
                            foreach (KeyValuePair<int, int> kv in AssociacaoIdsNotasPrazoReplicadas)
                            {
                                Requisicao req = sessao.CreateCriteria<Requisicao>()
                                    .Add(Restrictions.IdEq(kv.Key))
                                    .UniqueResult<Requisicao>();

                                if (req != null)
                                {
                                    req.PFWinId = kv.Value;
                                    sessao.Update(req);

                                    // A note's installments receive the same back-office ID in
                                    // RequisicaoPFWinId.
                                    if (!Util.IsNullOrEmpty(req.Parcelas))
                                    {
                                        foreach (ParcelaCrediario pc in req.Parcelas)
                                        {
                                            pc.RequisicaoPFWinId = kv.Value;
                                            sessao.Update(pc);
                                        }
                                    }
                                }
                            }
                        }

                        if (!Util.IsNullOrEmpty(AssociacaoIdsHaverAdiantamentosReplicados))
                        {
                            foreach (KeyValuePair<int, int> kv in AssociacaoIdsHaverAdiantamentosReplicados)
                            {
                                HaverAdiantamento had = sessao.CreateCriteria<HaverAdiantamento>()
                                    .Add(Restrictions.IdEq(kv.Key))
                                    .UniqueResult<HaverAdiantamento>();

                                if (had != null)
                                {
                                    had.ColocarNaFilaReplicacao = false; // Redundante, pois o PFWIN.retaguarda.Processar já atualiza esse campo
                                    had.PFWinId = kv.Value;
                                    sessao.Update(had);
                                }
                            }
                        }

                        if (!Util.IsNullOrEmpty(AssociacaoIdsMedicoesFisicasReplicados))
                        {
                            foreach (KeyValuePair<int, int> kv in AssociacaoIdsMedicoesFisicasReplicados)
                            {
                                MedicaoFisica mf = sessao.CreateCriteria<MedicaoFisica>()
                                    .Add(Restrictions.IdEq(kv.Key))
                                    .UniqueResult<MedicaoFisica>();

                                if (mf != null)
                                {
                                    mf.PFWinId = kv.Value;
                                    sessao.Update(mf);
                                }
                            }
                        }

                        if (!Util.IsNullOrEmpty(AssociacaoIdsChequesEmitidosReplicados))
                        {
                            foreach (KeyValuePair<int, int> kv in AssociacaoIdsChequesEmitidosReplicados)
                            {
                                ChequeEmitido ch = sessao.CreateCriteria<ChequeEmitido>()
                                    .Add(Restrictions.IdEq(kv.Key))
                                    .UniqueResult<ChequeEmitido>();

                                if (ch != null)
                                {
                                    ch.PFWinId = kv.Value;
                                    sessao.Update(ch);
                                }
                            }
                        }

                        if (!Util.IsNullOrEmpty(AssociacaoIdsTransferenciasEstoqueReplicadas))
                        {
                            foreach (KeyValuePair<int, int> kv in AssociacaoIdsTransferenciasEstoqueReplicadas)
                            {
                                TransferenciaLocalEstoque item = sessao.CreateCriteria<TransferenciaLocalEstoque>()
                                    .Add(Restrictions.IdEq(kv.Key))
                                    .UniqueResult<TransferenciaLocalEstoque>();

                                if (item != null)
                                {
                                    item.PFWinId = kv.Value;
                                    sessao.Update(item);
                                }
                            }
                        }

                        transacao.Commit();
                    }
                    else
                    {
                        // The lock is busy. The rollback and existeReplicacaoProcessando leave the
                        // other holder's status untouched.
                        if (transacao != null && transacao.IsActive)
                            transacao.Rollback();
                        existeReplicacaoProcessando = true;
                        throw new Exception(string.Format("Já existe uma replicação em andamento para a conexão '{0}'.", conexao.Apelido));
                    }
                }

                // Both purges limit themselves. The daily stock purge runs only in this direction.
                tratarExclusaoFalhasReplicacaoResolvidasAntigas(sessao);
                excluirRegistrosEstoqueDiarioAntigos(sessao);
            }
            catch (Exception ex)
            {
                string exErroTemp = "ERRO: " + ex.GetType().ToString() + " - " + Util.GetExceptionDetails(ex) + "\r\nStackTrace:\r\n" + (ex.StackTrace != null ? ex.StackTrace : "NULL");

                // Configuration errors carry a list of possible reasons, which are added to the
                // log one per line.
                if (ex is FluentNHibernate.Cfg.FluentConfigurationException)
                {
                    string msgReasons = "Potential Reasons: ";
                    if (Util.IsNullOrEmpty((ex as FluentNHibernate.Cfg.FluentConfigurationException).PotentialReasons))
                        msgReasons += "NULL";
                    else
                        msgReasons += string.Join("\r\n->", (ex as FluentNHibernate.Cfg.FluentConfigurationException).PotentialReasons);

                    exErroTemp += "\r\n\r\n" + msgReasons;
                }
                Util.GerarLog(TiposLog.Replicador, exErroTemp);
                Sistema.RegistrarEvento(TipoRegistroEvento.Erro, exErroTemp);
                exErro = ex;
            }

            TratarExcecaoFinalizarConexao(ref exErro, sessao, ref conexao, abriuConexaoBancoAntesDesteMetodo, abriuSessao, existeReplicacaoProcessando);

            // Remove a informação do registro de conexão
            registroConexaoAtual = null;

            // Unlike the other direction, every error is thrown on after clean-up.
            if (exErro != null)
                throw exErro;
        }

        /// <summary>
        /// Método que atualiza a leitura dos parâmetros do sistema, caso tenha ocorrido alterações no PFWin para a base de um determinado caixa
        /// Esse é um ponto de melhoria, mas por enquanto, vamos fazer isso apenas para a PERFIL
        /// </summary>
        private static void atualizarLeituraParametrosSistema()
        {
            // Time the back office last changed parameters, stored as text. An empty or unreadable
            // value becomes MinValue.
            string ultimaAtualizacaoParametrosPFWin = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.UltimaAtualizacaoParametro);
            DateTime temp = DateTime.MinValue;
            DateTime.TryParseExact(ultimaAtualizacaoParametrosPFWin, "dd/MM/yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out temp);

            DateTime ultimaLeituraParametrosPerfili = DateTime.MinValue;
            // The last loaded time is kept per connection position. A position with no entry
            // counts as never loaded.
            if (dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados != null && dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados.ContainsKey(IdConexaoBancoDadosExecutandoReplicacao))
                ultimaLeituraParametrosPerfili = dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados[IdConexaoBancoDadosExecutandoReplicacao];

            // Reloads when the stored time is newer, or when this connection was never loaded.
            // Example: a stored time of 10:05 against a loaded 10:00 reloads. An unreadable stored
            // time reloads once and records the current time, and later calls skip until a
            // readable, later time appears.
            if (temp > ultimaLeituraParametrosPerfili || ultimaLeituraParametrosPerfili == DateTime.MinValue)
            {
                Perfil.RecarregarConteudoPerfisMemoria(0, IdConexaoBancoDadosExecutandoReplicacao);
                ultimaLeituraParametrosPerfili = temp;

                if (ultimaLeituraParametrosPerfili == DateTime.MinValue)
                    ultimaLeituraParametrosPerfili = DateTime.Now;

                if (dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados == null) dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados = new Dictionary<int, DateTime>();
                if (dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados.ContainsKey(IdConexaoBancoDadosExecutandoReplicacao)) dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados[IdConexaoBancoDadosExecutandoReplicacao] = ultimaLeituraParametrosPerfili;
                else dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados.Add(IdConexaoBancoDadosExecutandoReplicacao, ultimaLeituraParametrosPerfili);
            }
        }

        /// <summary>
        /// Releases the status lock with the error message for the given session and closes
        /// nothing. Processar uses it when the back office cannot be reached.
        /// </summary>
        public static void TratarExcecao(ref Exception excecao, ISession sessao)
        {
            ConexaoBancoDados conexao = null;
            TratarExcecaoFinalizarConexao(ref excecao, sessao, ref conexao, false, false, false);
        }

        /// <summary>
        /// Last step of both passes. When there is an error and the lock belongs to this process,
        /// it sets the status row back to "0" and stores the error, cut to 500 characters. It then
        /// closes the session when either flag is set, and the connection when fecharConexao is
        /// set. An error during this clean-up replaces excecao only when excecao is null, so the
        /// original error is never hidden.
        /// </summary>
        public static void TratarExcecaoFinalizarConexao(ref Exception excecao, ISession sessao, ref ConexaoBancoDados conexao, bool fecharConexao, bool fecharSessao, bool jaExisteReplicacaoAndamento)
        {
            try
            {
                if (excecao != null && sessao != null)
                {
                    if (!jaExisteReplicacaoAndamento)
                    {
                        // The session is cleared and the row read again, so the reset applies to
                        // the current database row and not to a copy from earlier in the pass.
                        DAO.LimparSessaoAcessoBancoDados(sessao);

                        ITransaction transacao = sessao.BeginTransaction();

                        ReplicacaoStatus replicacaoStatus = sessao.CreateCriteria<ReplicacaoStatus>().SetMaxResults(1).UniqueResult<ReplicacaoStatus>();

                        if (replicacaoStatus != null)
                        {
                            replicacaoStatus.Status = "0"; // Sem processamento
                            replicacaoStatus.MensagemErro = Util.SubstringEx(Util.GetExceptionDetails(excecao), 500);
                            sessao.Update(replicacaoStatus);
                            transacao.Commit();
                        }
                    }
                }

                if ((fecharConexao || fecharSessao) && sessao != null && sessao.IsOpen)
                    sessao.Close();

                if ((fecharConexao && (conexao != null && conexao.DbConnection != null) && conexao.DbConnection.State != ConnectionState.Closed))
                    conexao.DbConnection.Close();
            }
            catch (Exception ex)
            {
                if (excecao == null)
                    excecao = ex;
            }
        }

        /// <summary>
        /// Decides whether a pass may take the status lock. Status "0" is free, "2" (initial load)
        /// always refuses, and an unknown value refuses. Status "1", or a "0" last written by the
        /// service on another machine while this process is the service, is treated as busy. In
        /// that case a forced pass reads the row once more after 3 seconds, and a timed pass
        /// watches the row for up to qtdTentativasLiberacaoReplicador minutes before deciding.
        /// </summary>
        private static bool validarReplicacaoOcupada(ReplicacaoStatus rs, ISession sessao, bool forcada)
        {
            // True only inside the service, when the row names the service application and a
            // machine other than this one. It turns a row that looks free into one that must be
            // watched.
            bool rsStatusOcupado_masEstaSendoExecutadoPorPAF = CacheDados.ExecutandoAplicativoReplicador && rs.AplicativoExecutandoReplicacao == AplicativosPostoFacil.Replicador &&
                rs.NomeMaquinaExecutandoReplicacao != (Environment.MachineName ?? "Desconhecido");

            if (rs.Status == "0" && !rsStatusOcupado_masEstaSendoExecutadoPorPAF) // Sem processamento
            {
                // No cenário em que a replicação deu erro e não liberou o status 0, iria precisar de uma forma de controlar o seguinte:
                // Toda vez que o PAFECF é aberto, ele libera o replicador (Seta 0 = Sem Processamento), pois assim podemos garantir que não estamos segurando o replicador ocupado
                // indevidamente
                return true;
            }
            else if (rs.Status == "2") // Em carga
                return false;
            else if (rs.Status == "1" || rsStatusOcupado_masEstaSendoExecutadoPorPAF)// Em processamento
            {
                // Quando forçado (executado via comando 7502), não pode monitorar o replicador, pois pode estar sendo executado em replicação de caixa
                if (forcada)
                {
                    // Executar um Query para ver se o status atual é diferente de 1, pois o último login busca o status inicial com cache
                    Thread.Sleep(3000);
                    // A fresh read. The lock is free only if the row now shows "0".
                    ReplicacaoStatus rs2 = sessao.CreateCriteria<ReplicacaoStatus>().SetMaxResults(1).UniqueResult<ReplicacaoStatus>();

                    return rs2.Status == "0";
                }

                // Monitoramento da tabela REPLICACAO_STATUS por alguns minutos, para tratar o caso em que duas máquinas diferentes da mesma rede apontam para o mesmo banco,
                // e aí o replicador de uma delas se sobrepõe acidental ou intencionalmente sobre o outro, nesse caso, o check passa a ser quanto tempo dura o processamento da máquina que está utilizando o replicador 
                // no momento; Se estiver utilizando por muito tempo, vai dar conflito no processamento da máquina que está se sobrepondo, se não o processamento é executado de forma atrasada ao cliente possivelmente.
                if (rsStatusOcupado_masEstaSendoExecutadoPorPAF)
                    Util.GerarLog(TiposLog.Replicador, string.Format("ATENÇÃO: O último ciclo de replicação foi executado por outra máquina ({0}). Vai monitorar a situação da replicação por {1} minutos, para ver se ainda existe outro serviço Replicador rodando nessa outra máquina", rs.NomeMaquinaExecutandoReplicacao,qtdTentativasLiberacaoReplicador));
                else
                    Util.GerarLog(TiposLog.Replicador, string.Format("ATENÇÃO: A replicação está com o status de 'Processando'. Vai monitorar a situação da replicação por {2} minutos, para ver se existe outro serviço Replicador rodando nesse mesmo banco de dados (Nome da máquina executando replicação: {0} - Aplicativo: {1})", rs.NomeMaquinaExecutandoReplicacao, rs.AplicativoExecutandoReplicacao.GetDescription(), qtdTentativasLiberacaoReplicador));

                // Limpa as queries em sessão, pois pode dar erro ao executar a mesma instrução Select logo abaixo.
                DAO.LimparSessaoAcessoBancoDados(sessao);

                // Fica aqui parado um minuto por tentativa, habilitando dessa forma o serviço Replicador para cada máquina diferente apontada para a base.
                for (int i = 1; i <= qtdTentativasLiberacaoReplicador; i++)
                {
                    // Each minute the row is read again and the session cleared. Example: with 5
                    // attempts, a row that stays unchanged for 5 reads frees the lock after about
                    // 5 minutes. A change written by another application frees it at once, and a
                    // change written by the service itself means abort.
                    Thread.Sleep(60000); // Uma vez a cada minuto, atualiza os dados e vê ser a data e hora do último log é diferente do da inicialização
                    ReplicacaoStatus status = sessao.CreateCriteria<ReplicacaoStatus>().SetMaxResults(1).UniqueResult<ReplicacaoStatus>();
                    DAO.LimparSessaoAcessoBancoDados(sessao);

                    // Any difference from the first read, as judged by the entity's Equals, counts
                    // as activity by another process.
                    if (!status.Equals(rs))
                    {
                        if (status.AplicativoExecutandoReplicacao != AplicativosPostoFacil.Replicador)
                        {
                            // When watching started because another machine's service wrote the
                            // row, activity from a different application cannot show whether that
                            // service is still running, so the pass gives up.
                            if (rsStatusOcupado_masEstaSendoExecutadoPorPAF)
                            {
                                Util.GerarLog(TiposLog.Replicador, string.Format("ATENÇÃO: Não foi possível detectar se há outro serviço Replicador sendo executado neste banco de dados, pois durante o monitoramento da tabela 'REPLICACAO_STATUS' houve um processamento de replicação executado pelo aplicativo {0} da máquina {1}. Abortando replicação.", status.AplicativoExecutandoReplicacao.GetDescription(), status.NomeMaquinaExecutandoReplicacao));
                                return false;
                            }
                            else
                                Util.GerarLog(TiposLog.Replicador, string.Format("ATENÇÃO: Replicação liberada (Nome da máquina que estava executando replicação: {0} - Aplicativo: {1})", status.NomeMaquinaExecutandoReplicacao, status.AplicativoExecutandoReplicacao.GetDescription()));

                            return true;
                        }
                        else
                        {
                            Util.GerarLog(TiposLog.Replicador, string.Format("Abortando replicação, pois existe outro serviço Replicador sendo executado neste banco de dados! (Nome da máquina: {0})", status.NomeMaquinaExecutandoReplicacao));
                            return false;
                        }
                    }
                }

                Util.GerarLog(TiposLog.Replicador, string.Format("ATENÇÃO: Replicação liberada após monitorar a tabela 'REPLICACAO_STATUS' por {0} minutos e não detectar nenhuma alteração nela", qtdTentativasLiberacaoReplicador));
                return true;
            }
            else
                return false; // Indefinido - Não processa e nem carrega
        }

        /// <summary>
        /// Entry point for the hosting service. It marks the process as the service and runs
        /// Processar(false), whose loop has no normal exit. The method therefore gets past it only
        /// after an error, which it logs, and it always ends by throwing so the service stops.
        /// </summary>
        public static void IniciarProcessamentoServicoReplicador()
        {
            CacheDados.ExecutandoAplicativoReplicador = true;
            CacheDados.ProcessandoReplicacaoDados = true;

            string msgErroEncerrarAplicativo = string.Empty;
            try
            {
                Processar(false);
            }
            catch (Exception e)
            {
                msgErroEncerrarAplicativo = "ERRO geral no serviço Replicador: " + Util.GetExceptionDetails(e) + "\r\nStackTrace: " + (e.StackTrace ?? "NULL");
                Util.GerarLog(TiposLog.Replicador, msgErroEncerrarAplicativo);
            }

            CacheDados.ProcessandoReplicacaoDados = false;

            Util.GerarLog(TiposLog.Replicador, "Encerrando processamento do serviço Replicador");

            throw new Exception("Encerrando serviço devido ao erro");
        }

        /// <summary>
        /// Forço a replicação de todas as tarefas pendentes
        /// </summary>
        public static void ForcarReplicacao()
        {
            // The registration UF is saved because Processar overwrites
            // CacheDados.UFRegistroCliente for each connection. The finally block puts it back and
            // clears the processing flag.
            string ufReg = CacheDados.UFRegistroCliente;

            CacheDados.ProcessandoReplicacaoDados = true;
            try
            {
                Processar(true);
            }
            catch (Exception ex)
            {
                // Errors in a forced run are only logged. The caller gets no exception.
                Util.GerarLog(TiposLog.Geral, "Erro ao forçar a replicação: " + Util.GetExceptionDetails(ex));
            }
            finally
            {
                CacheDados.ProcessandoReplicacaoDados = false;
                CacheDados.UFRegistroCliente = ufReg;
            }
        }

        /// <summary>
        /// Runs replication cycles over every configured till database. A forced call runs one
        /// cycle and then restores the application's own connection; otherwise the method loops
        /// forever, waiting Intervalo seconds between cycles. In each connection's turn it tests
        /// the back office, checks the back-office scripts and pushes till changes. It then pulls
        /// back-office changes unless ErroConexaoWebService was set during the push.
        /// </summary>
        public static void Processar(bool forcado)
        {
            // Dá tempo do replicador finalizar a conexão antes de poder tentar abrir uma nova
            if (!forcado && Sistema.ModoDesenvolvimento)
                System.Threading.Thread.Sleep(10000);

            string nomeAplicativoEmExecucao = CacheDados.ObterNomeAplicativoEmExecucao();
            Util.GerarLog(TiposLog.Replicador, string.Format("Iniciando processo da replicação (Nome da máquina: {0} - Aplicativo: {1})", Environment.MachineName ?? "Desconhecido", nomeAplicativoEmExecucao));

            // Runs on the first call only. It loads the settings and the application information
            // file, which then stay in place for the rest of the process.
            if (!Inicializado)
            {
                if (!Inicializar(true, null))
                {
                    string erroInicializacao = MensagemReplicador;

                    if (string.IsNullOrWhiteSpace(erroInicializacao))
                        erroInicializacao = "Erro desconhecido no teste de conexão com a Retaguarda.";

                    Util.GerarLog(TiposLog.Replicador, "ERRO na inicialização do replicador: " + erroInicializacao);

                    throw new Exception(erroInicializacao);
                }

                Melnorel.RenlaZa.Data.InformacoesAplicativo info = Melnorel.RenlaZa.Business.InformacoesAplicativo.FromFile();

                if (info == null)
                    throw new Exception("Não foi possível encontrar o arquivo de informações do aplicativo.\r\nExecute o utilitário de instalação/atualização (UpdateCFWin.exe) para corrigir este problema.");
                else
                {
                    info = Fiscal.VerificarVersaoSistemaInformacoesAplicativo(info);

                    CacheDados.UFsPAFECF = info.UFs_PAFECF;
                    Sistema.InformacoesAplicativo = info;
                }
            }

            // Example: an Intervalo of 30 gives 30000 ms, slept as 3000 steps of 10 ms.
            int tempoEspera = Intervalo * 1000;
            int segundosDescanso = 10; // 10 ms

            var ufAnteriorPorIDConexaoBancoDados = new Dictionary<int, string>();

            // A forced run keeps the caller's connection so it can point Sistema back to it at the
            // end.
            ConexaoBancoDados conexaoOriginal = null;
            if (forcado)
                conexaoOriginal = Sistema.Conexao;

            try
            {
                while (true)
                {
                    // The activity file is written at the start of each cycle and after each
                    // direction, limited to one write every 2 minutes.
                    atualizarIndicadorAtividadeServicoReplicador();

                    // Extra logging follows whether Log.cfg or Log.cfg.txt exists, and is checked
                    // again every cycle, so adding the file turns it on without a restart.
                    Sistema.GerarLogsAdicionais = (File.Exists(Path.Combine(Util.PastaExecutavel, "Log.cfg")) ||
                                                   File.Exists(Path.Combine(Util.PastaExecutavel, "Log.cfg.txt")));

                    if (Sistema.GerarLogsAdicionais && !forcado)
                    {
                        // Para ajudar em análise de consumo de memória 
                        try
                        {
                            System.Diagnostics.Process proc = System.Diagnostics.Process.GetCurrentProcess();
                            // Both figures are bytes divided by 1024 twice. Example: 52428800 bytes
                            // logs as 50 MB.
                            long mem1 = (proc.PrivateMemorySize64 / 1024 / 1024);
                            long mem2 = (proc.WorkingSet64 / 1024 / 1024);
                            Util.GerarLog(TiposLog.Replicador, string.Format("Nome da máquina: {0} / Memória em uso 1 (Repl): {1} MB / Memória em uso 2 (Repl): {2} MB", Environment.MachineName ?? "Desconhecido", mem1, mem2));
                        }
                        catch (Exception ex)
                        {
                            Util.GerarLog(TiposLog.Replicador, "ERRO ao tentar obter o consumo de memória: " + Util.GetExceptionDetails(ex));
                        }
                    }

                    // Ponto de melhoria - Criar e fechar uma sessão por conexão ao invés de por ciclo de replicação
                    IdConexaoBancoDadosExecutandoReplicacao = 0;
                    // Positions restart at 1 each cycle, so a connection keeps its key in the
                    // per-connection caches only while ListaConexoes keeps its order.
                    foreach (ConexaoBancoDados conexao in ListaConexoes)
                    {
                        IdConexaoBancoDadosExecutandoReplicacao++;
                        CacheDados.IdConexaoBancoDadosExecutandoReplicacao = IdConexaoBancoDadosExecutandoReplicacao;

                        ErroConexaoWebService = false;

                        // The registration UF is read once per position during this call of Processar,
                        // then set in CacheDados at the start of each turn.
                        if (!ufAnteriorPorIDConexaoBancoDados.ContainsKey(IdConexaoBancoDadosExecutandoReplicacao))
                        {
                            string temp = Sistema.ObterUFRegistro(conexao);
                            temp = (temp ?? string.Empty).ToUpper();
                            ufAnteriorPorIDConexaoBancoDados.Add(IdConexaoBancoDadosExecutandoReplicacao, temp);
                        }

                        CacheDados.UFRegistroCliente = ufAnteriorPorIDConexaoBancoDados[IdConexaoBancoDadosExecutandoReplicacao];

                        string msg = string.Empty;
                        // When the back office cannot be reached, the connection's lock is released
                        // with the message through TratarExcecao and the turn is skipped. A missing or
                        // closed caixa session is replaced first, so the release has a session to use.
                        if (!TestarComunicacaoRetaguarda(false, out msg))
                        {
                            msg = "ERRO: Falha no teste de conexão com a Retaguarda: " + msg;
                            Util.GerarLog(TiposLog.Replicador, msg);
                            Exception ex = new Exception("Sem conexão com o PFWin");

                            if (caixa.Sessao == null || !caixa.Sessao.IsOpen)
                            {
                                if (caixa.Sessao != null)
                                    caixa.Sessao.Dispose();

                                Sistema.ConfigurarSessao(conexao);
                                caixa.Sessao = Sistema.Sessao;
                            }

                            TratarExcecao(ref ex, caixa.Sessao);

                            caixa.Sessao.Clear();
                            continue;
                        }

                        // Verificar todas as vezes que for trocar de empresa
                        verificarNecessidadeExecutarScriptsPFWin();

                        // The push always runs first. An exception from it leaves Processar, which in
                        // the service ends the loop.
                        replicarDeCaixaParaRetaguarda(conexao, forcado);

                        atualizarIndicadorAtividadeServicoReplicador();

                        if (!ErroConexaoWebService)
                            replicarDeRetaguardaParaCaixa(conexao, forcado);

                        atualizarIndicadorAtividadeServicoReplicador();

                        // Clearing the session after each connection drops the entities loaded for it
                        // before the next database is used.
                        if (caixa.Sessao != null && caixa.Sessao.IsOpen) caixa.Sessao.Clear();

                        // Remote requests are checked only when running as the service.
                        if (CacheDados.ExecutandoAplicativoReplicador)
                            executarConsultaRequisicoesRemotas();
                    }

                    CacheDados.IdConexaoBancoDadosExecutandoReplicacao = 0;

                    if (forcado)
                    {
                        break;
                    }

                    // Old log files are removed once per cycle, before the wait.
                    Sistema.ExcluirLogsAntigos();

                    // Aguarda o tempo de intervalo
                    int ms = 0;
                    while (ms < tempoEspera)
                    {
                        Thread.Sleep(segundosDescanso);
                        ms += segundosDescanso;
                    }

                    // Runs after the wait. The first check happens after the first cycle, and after
                    // that at most once an hour.
                    verificarExecucaoServicosDataLake();
                }
            }
            finally
            {
                if (forcado)
                {
                    // A forced run ends here, also when a connection's pass threw. It clears the
                    // session, if that connection opened one, and points Sistema back at the
                    // connection it had before the call.
                    if (Sistema.Sessao != null && Sistema.Sessao.IsOpen) DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
                    Sistema.ConfigurarSessao(conexaoOriginal);
                }
            }
        }

        /// <summary>
        /// Atualiza o arquivo de indicação de atividade do serviço Replicador
        /// </summary>
        private static void atualizarIndicadorAtividadeServicoReplicador()
        {
            // Only the service writes the activity file.
            if (!CacheDados.ExecutandoAplicativoReplicador)
                return;

            double decorrido = DateTime.Now.Subtract(dataHoraUltimoIndicadorAtividadeServicoReplicador).TotalMinutes;
            // Example: a last write 1 minute ago skips this one. A last write 3 minutes ago, or a
            // negative gap after the clock was set back, writes again.
            if (decorrido > 0 && decorrido < 2) return;
            dataHoraUltimoIndicadorAtividadeServicoReplicador = DateTime.Now;

            // Atualizar arquivo que indica que o processamento do serviço Replicador está ativo
            try
            {
                // The file holds only the time of the write, in dd/MM/yyyy HH:mm:ss format.
                File.WriteAllText(Path.Combine(Util.PastaExecutavel, "AtividadeReplicador.sys"), dataHoraUltimoIndicadorAtividadeServicoReplicador.ToString("dd/MM/yyyy HH:mm:ss"));
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Replicador, "ERRO na gravação do indicador de atividade do serviço Replicador: " + Util.GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Verificação/inicialização dos serviços do Data Lake
        /// </summary>
        private static void verificarExecucaoServicosDataLake()
        {
            double decorrido = DateTime.Now.Subtract(dataHoraUltimaVerificacaoExecucaoServicosDataLake).TotalMinutes;
            // Runs at most once an hour. The first call always runs because the field starts at
            // MinValue.
            if (decorrido > 0 && decorrido < 60) return;
            dataHoraUltimaVerificacaoExecucaoServicosDataLake = DateTime.Now;

            var servicosDataLakeCaixaProprio = new List<string> { "PDVQueuePublisher", "PDVQueueConsumer" };
            Util.GerarLog(TiposLog.Replicador, "Verificando situação dos serviços " + string.Join(",", servicosDataLakeCaixaProprio));

            string mensagemFalha = null;
            foreach (var nomeServico in servicosDataLakeCaixaProprio)
            {
                mensagemFalha = null;
                // Each service is checked and started through Util.IniciarServico. A returned
                // message is logged, and the next service is still checked.
                Util.IniciarServico(nomeServico, true, out mensagemFalha);
                if (!Util.IsNullOrTrimEmpty(mensagemFalha))
                    Util.GerarLog(TiposLog.Replicador, string.Format("ERRO na verificação/inicialização do serviço {0}: {1}", nomeServico, mensagemFalha));
            }
        }

        /// <summary>
        /// Método que exclui registros de estoque inicial diário antigos. 
        /// Não coloquei tempo para excluir pois pode ocorrer da pessoa colocar a data do sistema manualmente para adiantar (ir a data do próximo movimento), 
        /// excluindo indevidamente o registro criado hoje, mas que disse como a data de ontem (de um movimento)
        /// </summary>
        private static void excluirRegistrosEstoqueDiarioAntigos(ISession sessao)
        {
            // Limit per database position: at most once every 60 seconds. The first call for a
            // position records the time and goes ahead.
            dataHoraUltimaExclusaoRegistrosEstoqueDiario_PorBD = dataHoraUltimaExclusaoRegistrosEstoqueDiario_PorBD ?? new Dictionary<int, DateTime>();
            if (dataHoraUltimaExclusaoRegistrosEstoqueDiario_PorBD.ContainsKey(CacheDados.IdConexaoBancoDadosExecutandoReplicacao))
            {
                double decorrido = DateTime.Now.Subtract(dataHoraUltimaExclusaoRegistrosEstoqueDiario_PorBD[CacheDados.IdConexaoBancoDadosExecutandoReplicacao]).TotalSeconds;
                if (decorrido > 0 && decorrido < 60) return;

                dataHoraUltimaExclusaoRegistrosEstoqueDiario_PorBD[CacheDados.IdConexaoBancoDadosExecutandoReplicacao] = DateTime.Now;
            }
            else
            {
                dataHoraUltimaExclusaoRegistrosEstoqueDiario_PorBD.Add(CacheDados.IdConexaoBancoDadosExecutandoReplicacao, DateTime.Now);
            }

            // Removes rows whose DataReferencia is before today minus 15 days, oldest first, at
            // most 50 per call. Example: a row 16 days old is removed and a row exactly 15 days
            // old stays. With 120 old rows, the purge takes three calls.
            DateTime dataMinimaRegistro = DateTime.Today.AddDays(-15);
            IList<EstoqueInicialDiario> registros = sessao.QueryOver<EstoqueInicialDiario>().Where(e => e.DataReferencia < dataMinimaRegistro).OrderBy(e => e.DataReferencia).Asc.Take(50).List(); // Não apaga registros com menos de 15 dias (50 por vez no máx)
            if (Util.IsNullOrEmpty(registros))
                return;

            Util.GerarLog(TiposLog.Replicador, string.Format("Excluindo registros de estoque diário. Qtd: {0}", registros.Count));
            // The deletes are flushed and committed in one transaction.
            ITransaction transacao = sessao.BeginTransaction();
            foreach (EstoqueInicialDiario item in registros)
                sessao.Delete(item);
            sessao.Flush();
            transacao.Commit();
        }

        private static void executarConsultaRequisicoesRemotas()
        {
            // A file named DesativaConsultaRequisicoesRemotas.cfg next to the executable turns
            // this check off.
            if (File.Exists(Path.Combine(Util.PastaExecutavel, "DesativaConsultaRequisicoesRemotas.cfg")))
                return;

            if (registroConexaoMaisRecente == null) return; // Não conseguiu obter o registro até o momento, quando ele conseguir, vai acessar os outros posts para receber um pedido de abastecimento remoto que lidou nesse meio tempo 

            // CodigoCRM is converted to a number. A value of 0 or less, such as a missing code,
            // falls back to the company ID.
            long codigoCRM_CENTRALIZADA = Util.ToInt64(registroConexaoMaisRecente.CodigoCRM);
            if (codigoCRM_CENTRALIZADA <= 0) codigoCRM_CENTRALIZADA = registroConexaoMaisRecente.IdEmpresa; // Não tinha código CRM anteriormente, tem o ID da Empresa que também responde

            AcessoAzureStorage.ConsultarRequisicoesRemotas(codigoCRM_CENTRALIZADA);
        }

        public static bool TestarComunicacaoRetaguarda(bool abrirNovaConexaoBD, out string mensagem)
        {
            // The channel returns an error message, so a blank message means the test passed.
            mensagem = ComunicacaoRetaguarda.Testar(abrirNovaConexaoBD);

            return Util.IsNullOrTrimEmpty(mensagem);
        }

        public static void RegistrarAviso(TipoRegistroEvento tipoRegistro, string mensagem)
        {
            // Frame 2 is two levels above this method, so the event names the method that called
            // this method's caller.
            StackTrace st = new StackTrace();
            StackFrame sf = st.GetFrame(2);
            MethodBase mb = sf.GetMethod();

            string nomeClasse = mb.DeclaringType.Name;
            string nomeMetodo = string.Format("{0}.{1}", nomeClasse, mb.Name);

            string msg;
            // The label is Erro, Aviso, or Informação for any other type.
            switch (tipoRegistro)
            {
                case TipoRegistroEvento.Erro: msg = "Erro"; break;
                case TipoRegistroEvento.Aviso: msg = "Aviso"; break;
                default: msg = "Informação"; break;
            }

            Sistema.RegistrarEvento(tipoRegistro, string.Format("{0} no método {1}: {2}", msg, nomeMetodo, mensagem));
        }

        /// <summary>
        /// Compares a replicated operation with whether its record exists, and logs a warning for
        /// three mismatches: deleting a missing record, updating a missing one, or inserting one
        /// that already exists. Every other combination returns Nenhuma before the stack is read.
        /// </summary>
        public static TipoInconsistenciaReplicacao RegistrarAviso(string campo, bool existe, TiposOperacaoReplicacao tipo, string id)
        {
            TipoInconsistenciaReplicacao tipoInconsistencia = TipoInconsistenciaReplicacao.Nenhuma;

            if (tipo == TiposOperacaoReplicacao.Excluir && !existe)
                tipoInconsistencia = TipoInconsistenciaReplicacao.ExclusaoRegistroInexistente;
            else if (!existe && tipo == TiposOperacaoReplicacao.Atualizar)
                tipoInconsistencia = TipoInconsistenciaReplicacao.AtualizacaoRegistroNaoExistente;
            else if (existe && tipo == TiposOperacaoReplicacao.Incluir)
                tipoInconsistencia = TipoInconsistenciaReplicacao.InclusaoRegistroJaExistente;

            if (tipoInconsistencia == TipoInconsistenciaReplicacao.Nenhuma) return tipoInconsistencia;

            // Same frame depth as the other overload, so the message names the caller's caller.
            StackTrace st = new StackTrace();
            StackFrame sf = st.GetFrame(2);
            MethodBase mb = sf.GetMethod();

            string nomeClasse = mb.DeclaringType.Name;
            string nomeMetodo = string.Format("{0}.{1}", nomeClasse, mb.Name);

            switch (tipoInconsistencia)
            {
                case TipoInconsistenciaReplicacao.ExclusaoRegistroInexistente:
                    Sistema.RegistrarEvento(TipoRegistroEvento.Aviso, string.Format("{0} -> {1} marcado(a) para exclusão não existe ({2}).", nomeMetodo, campo, id));
                    break;

                case TipoInconsistenciaReplicacao.AtualizacaoRegistroNaoExistente:
                    Sistema.RegistrarEvento(TipoRegistroEvento.Aviso, string.Format("{0} -> {1} marcado(a) para atualização não existe, incluindo ({2}).", nomeMetodo, campo, id));
                    break;

                case TipoInconsistenciaReplicacao.InclusaoRegistroJaExistente:
                    Sistema.RegistrarEvento(TipoRegistroEvento.Aviso, string.Format("{0} -> {1} marcado(a) para inclusão já existe, atualizando ({2}).", nomeMetodo, campo, id));
                    break;
            }

            return tipoInconsistencia;
        }

        /// <summary>
        /// Reads a column from a row that came from the back office. When the back office does not
        /// have the column, it returns default(T), which is 0, null or MinValue, instead of
        /// failing, and logs this only when extra logging is on.
        /// </summary>
        public static T Field<T>(this DataRow row, string columnName)
        {
            // Agora é possível atualizar o caixa, que é um banco NOVO, e a retaguarda NÃO estar atualizada. Se não existir o campo, retorna o default.
            if (!row.Table.Columns.Contains(columnName))
            {
                if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicador, "Ignorando campo " + columnName + " da tabela " + (row.Table.TableName ?? "**SEM NOME**") + ", inexistente no PFWin (versão desatualizada)");
                return default(T);
            }
            else return System.Data.DataRowExtensions.Field<T>(row, columnName);
        }

        /// <summary>
        /// Returns false, so replication goes on, for OK, Liberado, the Liberado value of
        /// SituacaoRegistroAnterior read as a SituacaoRegistro, PagamentoAtrasado and
        /// ClienteNaoEncontradoNoRetaguarda. Any other situation returns true, and the caller stops
        /// the pass with an exception.
        /// </summary>
        private static bool pararReplicadorPorSituacao(SituacaoRegistro situacaoAtual)
        {
            switch (situacaoAtual)
            {
                case SituacaoRegistro.OK:
                case SituacaoRegistro.Liberado:
                case (SituacaoRegistro)SituacaoRegistroAnterior.Liberado:
                case SituacaoRegistro.PagamentoAtrasado:
                case SituacaoRegistro.ClienteNaoEncontradoNoRetaguarda:
                    return false;

                default:
                    return true;
            }
        }

        #region Service Methods
        /// <summary>
        /// verifica se existe o servico registrado para rodar no sistema operacional.
        /// </summary>
        /// <returns>true se existe o serviço vice-versa.</returns>
        public static bool VerificarSeEstaInstalado()
        {
            // Records that the check was made, so ExecutarVerificacoesTemporarias does not repeat
            // it. The installed flag is only ever set to true here.
            Sistema.VerificouSeExisteServicoReplicadorInstaladoNaMaquina = true;

            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController sc in services)
                if (sc.ServiceName.ToLower().Trim() == nomeServico.ToLower().Trim())
                {
                    Sistema.ExisteServicoReplicadorInstaladoNaMaquina = true;
                    return true;
                }

            return false;
        }

        /// <summary>
        /// Consulta pelo status atual do serviço de replicação
        /// </summary>
        /// <returns>Status do serviço</returns>
        public static ServiceProcess.ServiceControllerStatus ConsultarStatusServico()
        {
            // ServiceController.Status throws InvalidOperationException when no service with this
            // name exists, so callers must handle that.
            ServiceController sc = new ServiceController(nomeServico);
            return sc.Status;
        }

        /// <summary>
        /// Verifica estado do serviço do replicador.
        /// </summary>
        /// <returns>retorna true caso estrava rodando, false caso estava parado ou houve falha.</returns>
        public static bool VerificarSeEstaRodando(out string mensagemFalha)
        {
            ServiceProcess.ServiceControllerStatus status;
            return VerificarSeEstaRodando(out mensagemFalha, out status);
        }

        /// <summary>
        /// Verifica estado do serviço do replicador.
        /// </summary>
        /// <returns>retorna true caso estrava rodando, false caso estava parado ou houve falha.</returns>
        public static bool VerificarSeEstaRodando(out string mensagemFalha, out ServiceProcess.ServiceControllerStatus status)
        {
            mensagemFalha = string.Empty;
            bool rodando = false;
            status = ServiceProcess.ServiceControllerStatus.Stopped;

            try
            {
                bool continuarConsulta = false;
                int numeroDeConsultasPendentes = 0;
                ServiceController sc = new ServiceController(nomeServico);

                // Pending states are polled every 4 seconds, at most three times. Example:
                // StartPending, StartPending, Running returns true after about 8 seconds. Three
                // pending reads in a row return false with a message after about 12 seconds.
                do
                {
                    continuarConsulta = false;
                    status = sc.Status;

                    switch (status)
                    {
                        case ServiceProcess.ServiceControllerStatus.Running:
                            rodando = true;
                            break;

                        case ServiceProcess.ServiceControllerStatus.Stopped:
                            rodando = false;
                            break;

                        // A paused service counts as not running.
                        case ServiceProcess.ServiceControllerStatus.Paused:
                            rodando = false;
                            break;

                        //Status indefinido, continua consultando
                        case ServiceProcess.ServiceControllerStatus.StopPending:
                            continuarConsulta = true;
                            break;

                        case ServiceProcess.ServiceControllerStatus.StartPending:
                            continuarConsulta = true;
                            break;

                        default:
                            continuarConsulta = true;
                            break;
                    }

                    if (continuarConsulta)
                    {
                        numeroDeConsultasPendentes += 1;
                        System.Threading.Thread.Sleep(4000);
                        // Refresh is needed because ServiceController keeps the status it last
                        // read.
                        sc.Refresh();
                    }
                }
                while (continuarConsulta && numeroDeConsultasPendentes < 3);

                if (numeroDeConsultasPendentes >= 3)
                {
                    mensagemFalha = "Não foi possível obter o status atual do Serviço de Replicação";
                    return false;
                }
            }
            catch (Exception ex)
            {
                // After an exception, rodando keeps the last value it was given, and the details
                // go in mensagemFalha.
                mensagemFalha = Util.GetExceptionDetails(ex, true);
            }

            return rodando;
        }

        /// <summary>
        /// Envia comando para parar o serviço do replicador.
        /// </summary>
        /// <returns>true caso o serviço esteja parado.</returns>
        public static bool PararServico(bool verificarSeServicoEstaInstalado, out string mensagemFalha)
        {
            mensagemFalha = string.Empty;
            bool rodando = false;

            // When the caller asks for the installation check, a missing service counts as
            // stopped.
            if (verificarSeServicoEstaInstalado && !VerificarSeEstaInstalado())
                return true;

            ServiceProcess.ServiceControllerStatus status;

            rodando = VerificarSeEstaRodando(out mensagemFalha, out status);
            // Already stopped with no error, so there is nothing to do.
            if (!rodando && status == ServiceProcess.ServiceControllerStatus.Stopped && Util.IsNullOrTrimEmpty(mensagemFalha))
                return true;

            try
            {
                ServiceController sc = new ServiceController(nomeServico);
                sc.Stop();
            }
            catch (Exception ex)
            {
                mensagemFalha = Util.GetExceptionDetails(ex, true);
                return false;
            }

            //Consulta novamente se o serviço está rodando
            rodando = VerificarSeEstaRodando(out mensagemFalha, out status);

            // The check before this line waits while the service reports StopPending, so a stop
            // that takes up to about 12 seconds still counts as done.
            if (!rodando && status == ServiceProcess.ServiceControllerStatus.Stopped && Util.IsNullOrTrimEmpty(mensagemFalha))
                return true;

            return false;
        }

        /// <summary>
        /// Verifica se o serviço está rodando e, caso não esteja, tenta iniciá-lo.
        /// </summary>
        /// <returns>True se o serviço está em execução (ou não está instalado), False caso contrário.</returns>
        public static bool IniciarServico(bool verificarSeServicoEstaInstalado, out string mensagemFalha)
        {
            // Recorded first, so ExecutarVerificacoesTemporarias waits 30 minutes before the next
            // check even when this one fails.
            Sistema.DataHoraUltimaVerificacaoServicoReplicador = DateTime.Now;

            mensagemFalha = string.Empty;
            bool rodando = false;

            // A missing service is logged and reported as success.
            if (verificarSeServicoEstaInstalado && !VerificarSeEstaInstalado())
            {
                Util.GerarLog(TiposLog.Geral, "O serviço Replicador não está instalado nesta máquina");
                return true;
            }

            rodando = VerificarSeEstaRodando(out mensagemFalha);
            if (rodando)
            {
                Util.GerarLog(TiposLog.Geral, "O serviço Replicador foi verificado e está rodando normalmente");
                return true;
            }
            else if (!rodando && !Util.IsNullOrTrimEmpty(mensagemFalha)) //Houve erro ao consultar o serviço
                return false;
            else if (!rodando) //Tenta iniciar o serviço
            {
                // Start only sends the request. The final VerificarSeEstaRodando waits through
                // StartPending to report the real result.
                try
                {
                    ServiceController sc = new ServiceController(nomeServico);
                    sc.Start();

                    Util.GerarLog(TiposLog.Geral, "O serviço Replicador não estava rodando e foi iniciado agora");
                }
                catch (Exception ex)
                {
                    mensagemFalha = Util.GetExceptionDetails(ex, true);
                    return false;
                }

                return VerificarSeEstaRodando(out mensagemFalha);
            }

            return false;
        }
        #endregion

        #region Falhas de Replicação

        /// <summary>
        /// Método público para que seja executado em momentos de entrada do caixa ou pela thread de SessionCache.
        /// Verifica a existência do serviço ReplicadorCF, tenta iniciar caso exista, e consulta por falhas na replicação dos dados
        /// </summary>
        public static void ExecutarVerificacoesTemporarias(bool entradaCaixa)
        {
            // When the till is entered, both times are set to MinValue, which forces both checks
            // now.
            if (entradaCaixa)
            {
                Sistema.DataHoraUltimaVerificacaoServicoReplicador = DateTime.MinValue;
                Sistema.DataHoraUltimaVerificacaoFalhasReplicacao = DateTime.MinValue;
            }
            // BUG#286595 - Refatorei aqui pois as verificações estavam erradas, subentendido que o check era 'caso esteja instalado, verifica se está rodando', sendo que na
            // prática, já avisava pro caixa mesmo quando não estava instalado, e só entravam no bloco quando estava instalado. Corrigi também para registrar essas informações
            // como Sistema.VerificouSeExisteServicoReplicadorInstaladoNaMaquina = true, desse modo não consulta toda vez se existe no Registry
            if (!Sistema.VerificouSeExisteServicoReplicadorInstaladoNaMaquina)
                Sistema.ExisteServicoReplicadorInstaladoNaMaquina = VerificarSeEstaInstalado();

            // The service is checked at most every 30 minutes, and only when it is installed.
            if (Sistema.ExisteServicoReplicadorInstaladoNaMaquina)
            {
                if (DateTime.Now.Subtract(Sistema.DataHoraUltimaVerificacaoServicoReplicador).TotalMinutes >= 30)
                {
                    Util.GerarLog(TiposLog.Geral, "Verificando serviço Replicador");
                    string mensagemFalha = string.Empty;
                    if (!IniciarServico(false, out mensagemFalha))
                        Util.GerarLog(TiposLog.Geral, "ERRO: Verificação do serviço Replicador retornou a mensagem: " + mensagemFalha);
                }
            }

            // Bug #192995 - 'Falha na Replicação' ao entrar no caixa, mesmo com o bordão verde
            if (DateTime.Now.Subtract(Sistema.DataHoraUltimaVerificacaoFalhasReplicacao).TotalMinutes >= 30 || apresentandoProblemaReplicacaoNaTela)
            {
                // Updated even when there is no subscriber, so the next check waits 30 minutes
                // either way unless a problem is being shown.
                Sistema.DataHoraUltimaVerificacaoFalhasReplicacao = DateTime.Now;

                if (OnStatusFalhasChanged != null)
                {
                    Util.GerarLog(TiposLog.Geral, "Verificando atividade da replicação de dados");
                    string mensagemFalhaAtividadeReplicacao;
                    Replicacao.VerificarAtividadeReplicacao(out mensagemFalhaAtividadeReplicacao);
                    Util.GerarLog(TiposLog.Geral, "Resultado da consulta da atividade da replicação de dados: " + (mensagemFalhaAtividadeReplicacao ?? "NULL"));

                    // Se não houver nenhuma falha de replicação, faz o count
                    if (Util.IsNullOrTrimEmpty(mensagemFalhaAtividadeReplicacao))
                    {
                        // Only when the activity check found nothing: 500 or more unresolved
                        // failures still produce a warning.
                        int qtdTotalFalhasNaoResolvidas = Melnorel.RenlaZa.Business.ReplicacaoFalha.ObterQuantidadeTotalFalhasNaoResolvidas(Sistema.Sessao, true);
                        if (qtdTotalFalhasNaoResolvidas >= 500)
                            mensagemFalhaAtividadeReplicacao = string.Format("ATENÇÃO: Existem falhas de replicação de dados. Entre em contato com o suporte técnico.");
                    }

                    if (Util.IsNullOrTrimEmpty(mensagemFalhaAtividadeReplicacao))
                        Util.GerarLog(TiposLog.Geral, "Não há mensagem a apresentar na tela");
                    else
                        Util.GerarLog(TiposLog.Geral, "Vai apresentar mensagem na tela: " + (mensagemFalhaAtividadeReplicacao ?? "NULL"));

                    // Remembering that a problem is shown makes the next call check again at once
                    // instead of after 30 minutes.
                    apresentandoProblemaReplicacaoNaTela = !Util.IsNullOrTrimEmpty(mensagemFalhaAtividadeReplicacao);

                    OnStatusFalhasChanged(mensagemFalhaAtividadeReplicacao);
                }
            }
        }

        internal static void VerificarDescarteFalhaNaoResolvida(Melnorel.RenlaZa.Data.ReplicacaoFalha falha)
        {
            try
            {
                // O campo sessao.IsOpen pode retornar True mesmo com o erro de connection closed.
                if (caixa.Sessao == null || caixa.Sessao.IsOpen == false)
                    return;

                // A failure is discarded only when it is more than 90 days old by date, the back
                // office is reachable, and the back office's date equals the local date. Example:
                // a failure included 91 days ago, with matching dates, is marked resolved now; one
                // included 90 days ago stays.
                int maximoNumeroDeDiasParaDescartarFalhasReplicacaoNaoResolvidas = 90;
                DateTime hoje = DateTime.Today.Date;
                DateTime dataInclusaoFalha = falha.DataHoraInclusao.Date;
                if (hoje.Subtract(dataInclusaoFalha).Days <= maximoNumeroDeDiasParaDescartarFalhasReplicacaoNaoResolvidas) return;

                if (ErroConexaoWebService)
                    return; // Verificacao para evitar mensagem indevida quando não consegue acessar a retaguarda

                // Comparing with the server date keeps a wrong local clock from making a recent
                // failure look old.
                DateTime dataHoraServidor = obterDataHoraServidorPFWin();
                if (dataHoraServidor > DateTime.MinValue && dataHoraServidor.Date == hoje) // A data do servidor PFWin está no mesmo dia de hoje, pode descartar
                {
                    falha.Resolvida = true; falha.DataHoraResolucao = DateTime.Now;
                    DAO.Salvar(caixa.Sessao, falha);
                    Util.GerarLog(TiposLog.Replicador, string.Format("A falha de replicação com ID={0} foi descartada pelo sistema, por estar pendente há muito tempo", falha.Id));
                }
                else
                {
                    Util.GerarLog(TiposLog.Replicador, string.Format("Divergência entre a data do CPU local ({0:dd/MM/yyyy}) e a data do servidor PFWin ({1:dd/MM/yyyy}). Não pôde descartar a falha de replicação com ID={2}.", hoje, dataHoraServidor, falha.Id));
                }
            }
            catch (Exception e)
            {
                // Any error is only logged, so processing of the failure goes on.
                Util.GerarLog(TiposLog.Replicador, "ERRO na verificação de descarte de falha de replicação antiga: " + Util.GetExceptionDetails(e));
            }
        }

        private static void tratarExclusaoFalhasReplicacaoResolvidasAntigas(ISession sessao)
        {
            // Runs at most every 15 minutes. The time is stored before the work, so a failed run
            // also waits.
            double tempoMinimoEntreTratamentos_min = 15;
            double minutosDecorridosDesdeUltimoTratamento = DateTime.Now.Subtract(dataHoraUltimoTratamentoExclusaoFalhasReplicacaoResolvidasAntigas).TotalMinutes;
            if (minutosDecorridosDesdeUltimoTratamento > 0 && minutosDecorridosDesdeUltimoTratamento < tempoMinimoEntreTratamentos_min) return;

            try
            {
                dataHoraUltimoTratamentoExclusaoFalhasReplicacaoResolvidasAntigas = DateTime.Now;
                DateTime hoje = DateTime.Today.Date;
                // Resolved failures whose resolution time is before the start of the day three
                // days ago are deleted, provided the server date matches the local date.
                DateTime dataMinimaFalhasReplicacaoResolvidas = hoje.AddDays(-3);

                DateTime dataHoraServidor = obterDataHoraServidorPFWin();
                if (dataHoraServidor > DateTime.MinValue && dataHoraServidor.Date == hoje) // A data do servidor PFWin está no mesmo dia de hoje, pode excluir
                {
                    Util.GerarLog(TiposLog.Replicador, string.Format("Vai excluir algumas falhas de replicação que foram resolvidas antes de {0:dd/MM/yyyy}", dataMinimaFalhasReplicacaoResolvidas));
                }
                else
                {
                    Util.GerarLog(TiposLog.Replicador, string.Format("Divergência entre a data do CPU local ({0:dd/MM/yyyy}) e a data do servidor PFWin ({1:dd/MM/yyyy}). Não pôde executar a exclusão de falhas de replicação resolvidas antigas.", hoje, dataHoraServidor));
                    return;
                }

                // At most 500 per run, lowest ID first.
                IList<Melnorel.RenlaZa.Data.ReplicacaoFalha> falhasResolvidasMaisAntigas = sessao.QueryOver<Melnorel.RenlaZa.Data.ReplicacaoFalha>()
                    .Where(f => f.DataHoraResolucao < dataMinimaFalhasReplicacaoResolvidas && f.Resolvida).OrderBy(f => f.Id).Asc.Take(500).List();
                if (Util.IsNullOrEmpty(falhasResolvidasMaisAntigas))
                {
                    Util.GerarLog(TiposLog.Replicador, string.Format("Não encontrou falhas de replicação que foram resolvidas antes de {0:dd/MM/yyyy}", dataMinimaFalhasReplicacaoResolvidas));
                    return;
                }

                int qtdExcluida = 0;
                List<ComandoBD> comandosBD = new List<ComandoBD>();
                foreach (Melnorel.RenlaZa.Data.ReplicacaoFalha falha in falhasResolvidasMaisAntigas)
                {
                    qtdExcluida++;
                    comandosBD.Add(new ComandoBD(falha, TipoComandoBD.Excluir));
                    // Deleted in transactions of 50. Example: 120 failures go in batches of 50, 50
                    // and the last 20.
                    if (comandosBD.Count >= 50) { DAO.ExecutarComandosTransacionados(comandosBD); comandosBD.Clear(); }
                }
                DAO.ExecutarComandosTransacionados(comandosBD);

                Util.GerarLog(TiposLog.Replicador, string.Format("Excluiu {0} falha(s) de replicação antiga(s)", qtdExcluida));
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.Replicador, "ERRO no tratamento de exclusão das falhas de replicação resolvidas antigas: " + Util.GetExceptionDetails(e));
            }
        }

        private static DateTime obterDataHoraServidorPFWin()
        {
            // Builds dd/MM/yyyy on the server. Adding 100 to the day and taking characters 2 and 3
            // pads it with a zero, so day 7 becomes 107 and then "07".
            DataSet dsTemp = ComunicacaoRetaguarda.ObterDados(@"SELECT FIRST 1
                substring(100 + extract(day from current_date) from 2 for 2) || '/' ||
                substring(100 + extract(month from current_date) from 2 for 2) || '/' ||
                extract(year from current_date)
                FROM EMPRESA");

            DateTime dataHoraServidorPFWin = DateTime.MinValue;
            // Only the date is returned, at midnight. An empty result or unreadable text gives
            // MinValue, which callers treat as a date mismatch.
            if (Util.VerificarExistenciaConteudoDataSet(dsTemp) && !Util.IsNullOrEmpty(dsTemp.Tables[0].Rows[0].ItemArray))
            {
                string s = dsTemp.Tables[0].Rows[0].Field<string>(0) ?? string.Empty;
                if (!DateTime.TryParseExact(s, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out dataHoraServidorPFWin))
                {
                    Util.GerarLog(TiposLog.Replicador, "A data do servidor PFWin foi recebida em formato incorreto: " + s);
                    return DateTime.MinValue;
                }
            }

            return dataHoraServidorPFWin;
        }
        #endregion

        #region Scripts PFWin por banco de dados não replicado

        /// <summary>
        /// Verificar todas as vezes que for trocar de empresa se os Scripts de replicação foram executados no banco de dados do PFWin. 
        /// Caso não tenham sido executados, executar.
        /// </summary>
        private static void verificarNecessidadeExecutarScriptsPFWin()
        {
            double tempoMinimoEntreTratamentos_hora = 24.00;
            double horasDecorridasDesdeUltimoTratamento = DateTime.Now.Subtract(dataHoraUltimaVerificacaoScriptsPFWin).TotalHours;
            // At most once every 24 hours. The first call always runs.
            if (horasDecorridasDesdeUltimoTratamento > 0 && horasDecorridasDesdeUltimoTratamento < tempoMinimoEntreTratamentos_hora) return;
            dataHoraUltimaVerificacaoScriptsPFWin = DateTime.Now;

            try
            {
                Util.GerarLog(TiposLog.Replicador, "Iniciando consulta de Scripts já executados no PFWin");

                // Obter todos os Scripts
                List<ScriptPFWin> scripts = obterScriptsPFWin();

                List<ScriptPFWin> scriptsANaoExecutar = null;

                // Não tenta consulta os dados de controle se a base do PFWin não tiver o controle implantado
                if (SQLUtil.VerificarExistenciaTabelaPFWin("SCRIPT_CFWIN"))
                {
                    // Scripts recorded with STATUS=1 count as run. Every other script, matched by
                    // Id, is still due.
                    DataSet ds = consultarScriptsJaExecutadosPFWin();

                    List<int> idsScriptsExecutados = new List<int>();
                    if (ds != null && !Util.IsEmpty(ds) && !Util.IsNullOrEmpty(ds.Tables) && ds.Tables[0] != null && !Util.IsNullOrEmpty(ds.Tables[0].Rows))
                    {
                        foreach (DataRow dr in ds.Tables[0].Rows) idsScriptsExecutados.Add(dr.Field<int?>(0).GetValueOrDefault());
                    }

                    // Obter todos os Scripts que ainda não foram encontrados na controle de executados
                    scriptsANaoExecutar = scripts.Where(s => !idsScriptsExecutados.Contains(s.Id)).ToList();
                }
                else // Se a tabela não existe, executa todos os Scripts (desde a criação do Script SCRIPT_CFWIN que cria a tabela controle)
                {
                    scriptsANaoExecutar = scripts;
                }

                Util.GerarLog(TiposLog.Replicador, "Terminou consulta de Scripts já executados no PFWin: " + (scriptsANaoExecutar.Count > 0 ? "Faltam " + scriptsANaoExecutar.Count.ToString() + " scripts" : "Não faltam Scripts para serem executados"));
                if (Util.IsNullOrEmpty(scriptsANaoExecutar)) return;

                List<ScriptPFWin> scriptsAExecutar = new List<ScriptPFWin>();
                // A script with no condition query always runs. A script with one runs only when
                // the first column of the first row, trimmed and upper-cased, equals
                // ResultadoEsperadoQueryCondicional, with null taken as empty. Example: a query
                // returning " s " matches an expected "S".
                foreach (ScriptPFWin script in scriptsANaoExecutar)
                {
                    if (Util.IsNullOrTrimEmpty(script.QueryCondicional))
                    {
                        scriptsAExecutar.Add(script);
                    }
                    else
                    {
                        DataSet dsScriptQueryCondicional = ComunicacaoRetaguarda.ObterDados(script.QueryCondicional);
                        if (dsScriptQueryCondicional != null && !Util.IsEmpty(dsScriptQueryCondicional) && !Util.IsNullOrEmpty(dsScriptQueryCondicional.Tables) && dsScriptQueryCondicional.Tables[0] != null && !Util.IsNullOrEmpty(dsScriptQueryCondicional.Tables[0].Rows) &&
                            dsScriptQueryCondicional.Tables[0].Rows[0].Field<object>(0).ToString().Trim().ToUpper() == (script.ResultadoEsperadoQueryCondicional ?? string.Empty).Trim().ToUpper())
                            scriptsAExecutar.Add(script);
                    }
                }

                if (Util.IsNullOrEmpty(scriptsAExecutar)) return;

                // All due scripts go to the back office in one JSON call. A failure is only
                // logged.
                string json = Util.ToJson(scriptsAExecutar);
                string msgErroExecucao;
                if (!ComunicacaoRetaguarda.ExecutarComandosComplexos(json, out msgErroExecucao))
                    Util.GerarLog(TiposLog.Replicador, "ERRO na execução dos Scripts que precisam ser executados no banco de dados do PFWin: " + msgErroExecucao);

                // The cached back-office structure lists are reset, so later column and table
                // checks see the objects the scripts created.
                SQLUtil.ResetarListasEstruturaBancoPFWin();
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.Replicador, "ERRO no tratamento dos Scripts que precisam ser executados no banco de dados do PFWin: " + Util.GetExceptionDetails(e));
            }
        }

        private static DataSet consultarScriptsJaExecutadosPFWin()
        {
            DataSet dsResultado = null;
            bool tentarNovamente = false; int qtdTentativas = 0;
            Exception exErro = null;

            // A second try happens only when the first query failed and script 1, which creates
            // the control table and grants access to it, then ran successfully. The second try
            // runs with connection pooling turned off. If it fails too, the loop ends and that
            // error is thrown.
            do
            {
                qtdTentativas++; exErro = null; tentarNovamente = false;

                try
                {
                    try
                    {
                        if (qtdTentativas > 1) DesativarConnectionPool_ConexaoPFWin = true;
                        dsResultado = ComunicacaoRetaguarda.ObterDados("SELECT SCRIPT_CFWIN_ID FROM SCRIPT_CFWIN WHERE STATUS=1");
                    }
                    catch (Exception e)
                    {
                        exErro = e;
                        Util.GerarLog(TiposLog.Replicador, string.Format("ERRO na consulta dos Scripts já executados no banco de dados do PFWin (tentativa {0}): {1}", qtdTentativas, Util.GetExceptionDetails(e)));
                    }
                }
                finally
                {
                    DesativarConnectionPool_ConexaoPFWin = false;
                }

                if (exErro != null)
                {
                    if (qtdTentativas == 1)
                    {
                        Util.GerarLog(TiposLog.Replicador, "Vai tentar conceder permissão de acesso à tabela SCRIPT_CFWIN para o usuário REPLICADORCFWIN");

                        // Deu erro, mas se for a primeira tentativa, deve ser que a tabela SCRIPT_CFWIN pode não ter as permissões de acesso pro usuário, vamo reexecutar o script 1
                        ScriptPFWin script1 = obterScriptPFWinCriacaoTabelaControle();
                        List<ScriptPFWin> listaTemp = new List<ScriptPFWin>() { script1 };
                        string jsonScript1 = Util.ToJson(listaTemp);
                        string msgErroExecucao;
                        if (ComunicacaoRetaguarda.ExecutarComandosComplexos(jsonScript1, out msgErroExecucao))
                        {
                            Util.GerarLog(TiposLog.Replicador, "Conseguiu conceder permissão de acesso à tabela SCRIPT_CFWIN, vai tentar fazer consulta novamente");
                            tentarNovamente = true;
                        }
                        else
                        {
                            Util.GerarLog(TiposLog.Replicador, "ERRO na tentativa de conceder permissão de acesso à tabela SCRIPT_CFWIN: " + msgErroExecucao);
                        }
                    }
                }
            }
            while (tentarNovamente);

            if (exErro != null) throw exErro;
            return dsResultado;
        }

        private static List<ScriptPFWin> obterScriptsPFWin()
        {
            // Built once and then reused. Ids must stay unique and unchanged, because scripts
            // already run are recognised by Id in SCRIPT_CFWIN.
            if (scriptsPFWin == null)
            {
                scriptsPFWin = new List<ScriptPFWin>();

                // Script 1 comes from its own method because consultarScriptsJaExecutadosPFWin
                // also runs it on its own.
                scriptsPFWin.Add(obterScriptPFWinCriacaoTabelaControle());

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 2,
                    Finalidade = "Criação de triggers e campos necessários para a replicação de dados para o CFWin",
                    Script = obterScriptArquivo("Script 002 - Replicação.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 3,
                    Finalidade = "Criação de novas triggers e campos necessários para a replicação de dados para o CFWin",
                    Script = obterScriptArquivo("Script 003 - Replicação Novas Tabelas.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 4,
                    Finalidade = "Inclusão/Atualização dos Gerenciadores TEF",
                    Script = obterScriptArquivo("Script 004 - Gerenciadores TEF.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 5,
                    Finalidade = "Inclusão/Atualização dos códigos atribuídos aos combustíveis pelo SiTef",
                    Script = obterScriptArquivo("Script 005 - Ticket Car SiTef.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 6,
                    Finalidade = "Criação de trigger para a replicação dos encerrantes dos bicos para o CFWin",
                    Script = obterScriptArquivo("Script 006 - Replicação Encerrantes.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 7,
                    Finalidade = "Criação de trigger para a replicação do cadastro de máquina de cartão para o CFWin",
                    Script = obterScriptArquivo("Script 007 - Replicação Maquina Cartao.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 8,
                    Finalidade = "Criação de triggers para replicação dos estoques iniciais diários (PAF-ECF)",
                    Script = obterScriptArquivo("Script 008 - Estoques Iniciais Diários.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 10,
                    Finalidade = "Criação de triggers para replicação dos dados básicos das compras de mercadorias",
                    Script = obterScriptArquivo("Script 010 - Replicação das Compras.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 12,
                    Finalidade = "Criação de triggers para replicação dos pedidos de medição física dos tanques",
                    Script = obterScriptArquivo("Script 012 - Replicação de Pedidos de Medições Físicas dos Tanques.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 13,
                    Finalidade = "Versão 6.5.1 - Criação de triggers para replicação da tabela de cadastro da ANP",
                    Script = obterScriptArquivo("Script 013 - Versão 6.5.1 - Replicação Código ANP.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 14,
                    Finalidade = "Versão 6.8.0 - Novo controle de encerrantes PAF-ECF",
                    Script = obterScriptArquivo("Script 014 - Versão 6.8.0 - Novo controle de encerrantes PAF-ECF.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 15,
                    Finalidade = "Versão 6.12.0 - Alteração Gerenciador TEF Auttar",
                    Script = obterScriptArquivo("Script 015 - Versão 6.12.0 - Alteração Gerenciador TEF Auttar.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 16,
                    Finalidade = "Versão 6.14.0 - Replicação de Arquivos Baixados via LiveUpdate",
                    Script = obterScriptArquivo("Script 016 - Versão 6.14.0 - Replicação de Arquivos Baixados via LiveUpdate.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 17,
                    Finalidade = "Versão 6.22.0 - Alteração de trigger na tabela PRM_ATR_LOGICO_PRODUTO",
                    Script = obterScriptArquivo("Script 017 - Versão 6.22.0 - Alteração de trigger na tabela PRM_ATR_LOGICO_PRODUTO.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 18,
                    Finalidade = "Versão 6.27.0 - Alteração de trigger na tabela MODELO_DOC_FISCAL_ACOBERTAMENTO",
                    Script = obterScriptArquivo("Script 018 - Versão 6.27.0 - Alteração de trigger na tabela MODELO_DOC_FISCAL_ACOBERTAMENTO.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 19,
                    Finalidade = "Script 019 - Versão 6.37.1 - Combo Mix",
                    Script = obterScriptArquivo("Script 019 - Versão 6.37.1 - Combo Mix.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 20,
                    Finalidade = "Script 020 - Versão 6.37.1 - Combo Mix Empresa",
                    Script = obterScriptArquivo("Script 020 - Versão 6.37.1 - Combo Mix Empresa.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 21,
                    Finalidade = "Script 021 - Versão 6.37.1 - Combo Grupo",
                    Script = obterScriptArquivo("Script 021 - Versão 6.37.1 - Combo Grupo.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 22,
                    Finalidade = "Script 022 - Versão 6.37.1 - Combo Grupo Empresa",
                    Script = obterScriptArquivo("Script 022 - Versão 6.37.1 - Combo Grupo Empresa.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 23,
                    Finalidade = "Script 023 - Versão 6.37.1 - Combo Grupo Item",
                    Script = obterScriptArquivo("Script 023 - Versão 6.37.1 - Combo Grupo Item.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 30,
                    Finalidade = "Versão 6.41.0 - Replicação Configuração Delivery",
                    Script = obterScriptArquivo("Script 030 - Versão 6.41.0 - Replicação Configuração Delivery.sql")
                });

                scriptsPFWin.Add(new ScriptPFWin
                {
                    Id = 31,
                    Finalidade = "Versão 6.41.0 - Gerenciador TEF Integração iFood",
                    Script = obterScriptArquivo("Script 031 - Versão 6.41.0 - Gerenciador TEF IFood.sql")
                });

            }

            return scriptsPFWin;
        }

        private static ScriptPFWin obterScriptPFWinCriacaoTabelaControle()
        {
            return new ScriptPFWin
            {
                Id = 1,
                Finalidade = "Criação da tabela SCRIPT_CFWIN e concessão de permissão de acesso",
                Script = obterScriptArquivo("Script 001 - Criação da tabela SCRIPT_CFWIN.sql")
            };
        }

        private static string obterScriptArquivo(string nomeArquivo)
        {
            string result = null;

            // Scripts are embedded resources named with the namespace prefix plus the file name. A
            // missing resource gives a null script.
            System.IO.Stream str = typeof(Replicador)
              .Assembly.GetManifestResourceStream("Melnorel.RenlaZa.Replicador.Business.ScriptsPFWin." + nomeArquivo);

            if (str != null)
            {
                using (StreamReader streamReader = new StreamReader(str))
                {
                    result = streamReader.ReadToEnd();
                }
            }

            return result;
        }
        #endregion

        #endregion

        /// <summary>
        /// Row of the selection grid in ProcessarImportacaoParametrosDoPfwin. Arquivo holds the
        /// stored UTF-8 bytes of the configuration text, and TipoArquivo holds the description of
        /// its export option, or null when the stored value matches none.
        /// </summary>
        public class ItemImportacaoParametroPfwin
        {
            public int Id { get; set; }
            public int EmpresaId { get; set; }
            public int CoberturaId { get; set; }
            public string CoberturaDescricao { get; set; }
            public string TipoArquivo { get; set; }
            public byte[] Arquivo { get; set; }
            public DateTime DataHora { get; set; }
        }

    }
}
