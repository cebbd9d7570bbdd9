/*
 * Keeps a back-office database and this terminal's local database in step in both directions, and
 * also controls the replication Windows service. Inicializar must run first: it reads the
 * connection settings into static fields and builds the communication channel and the two
 * processors, RetaguardaCaixa and CaixaRetaguarda. Processar then loops over every configured
 * connection. For each one it tests the link, runs pending back-office scripts, sends local
 * changes out and then pulls back-office changes in. A single ReplicacaoStatus row works as a lock
 * between processes, and all runs share the same static fields, so calls must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Data;
using FirebirdSql.Data.FirebirdClient;
using NHibernate;
using NHibernate.Criterion;
using FluentNHibernate.Cfg;
using System.Net;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;
using System.ServiceProcess;
using Sistema = Melnorel.RenlaZa.Business.Sistema;
using DAO = Melnorel.RenlaZa.Business.DAO;
using Registro = Melnorel.RenlaZa.Business.Registro;
using Configuracao = Melnorel.RenlaZa.Business.Configuracao;
using ConexaoBancoDados = Melnorel.RenlaZa.Business.ConexaoBancoDados;
using ModoComunicacaoPostoFacil = Melnorel.RenlaZa.Business.ModoComunicacaoPostoFacil;
using SituacaoRegistro = Melnorel.RenlaZa.Business.SituacaoRegistro;
using TipoRegistroEvento = Melnorel.RenlaZa.Business.TipoRegistroEvento;
using Perfil = Melnorel.RenlaZa.Business.Perfil;
using Seguranca = Melnorel.RenlaZa.Business.Seguranca;
using SQLUtil = Melnorel.RenlaZa.Business.SQLUtil;
using Cliente = Melnorel.RenlaZa.Business.Cliente;
using EstoqueTanqueCombustivel = Melnorel.RenlaZa.Business.EstoqueTanqueCombustivel;
using ComandoBD = Melnorel.RenlaZa.Business.ComandoBD;
using TipoComandoBD = Melnorel.RenlaZa.Business.TipoComandoBD;

namespace Melnorel.RenlaZa.Replicador.Business
{
    /// <summary>
    /// The class is static for two reasons: it declares Field&lt;T&gt;, an extension method, and
    /// all replication state lives in its static fields. Two overlapping runs in one process would
    /// overwrite each other's registroConexaoAtual, session and ID lists.
    /// </summary>
    public static class Replicador
    {
        /// <summary>
        /// Back-office connection settings. Inicializar fills them from stored configuration, or
        /// from a ConexaoBancoDados when one is passed. In direct mode only servidor (possibly
        /// "host:port") and banco are refreshed. In the other modes only the URL and proxy fields
        /// are refreshed, and the rest keep their earlier values.
        /// </summary>
        private static string servidor;
        private static string banco;
        private static string url;
        private static string usuarioURL;
        private static string senhaURL;
        private static bool utilizarProxy;
        private static string servidorProxy;
        private static string portaProxy;
        private static string dominioProxy;
        private static string usuarioProxy;
        private static string senhaProxy;
        /// <summary>
        /// Decides which IComunicacaoRetaguarda Inicializar builds. ConexaoDireta gives
        /// ComunicacaoConexaoDireta; every other value gives ComunicacaoInternet.
        /// </summary>
        private static ModoComunicacaoPostoFacil modoComunicacao;

        /// <summary>
        /// Connections that Processar replicates in list order on every round. A connection's
        /// 1-based position becomes IdConexaoBancoDadosExecutandoReplicacao, which keys the
        /// per-connection caches.
        /// </summary>
        private static List<ConexaoBancoDados> listaConexoes;
        /// <summary>
        /// Seconds between rounds. Inicializar raises any value below 5 to 5, and Processar
        /// converts the value to milliseconds.
        /// </summary>
        private static int intervalo;
        private static bool limparTabelaReplicacao;
        /// <summary>
        /// Read from configuration; in this class it is only exposed through QuantidadeRegistros.
        /// </summary>
        private static int quantidadeRegistros;

        // *************
        // Replicação de Retaguarda para Caixa
        // *************
        private static RetaguardaCaixa retaguarda;

        // *************
        // Replicação de Caixa para Retaguarda
        // *************
        private static CaixaRetaguarda caixa;
        /// <summary>
        /// One map per record type, from a local record ID to the ID that record received in the
        /// back office. The maps are emptied at the start of every local-to-back-office pass. At
        /// the end of that pass each pair is written into the PFWinId of the matching local record,
        /// and pairs whose local record no longer exists are ignored.
        /// </summary>
        public static Dictionary<int, int> AssociacaoIdsCartasFreteReplicados;
        public static Dictionary<int, int> AssociacaoIdsChequesReplicados;
        public static Dictionary<int, int> AssociacaoIdsNotasPrazoReplicadas;
        public static Dictionary<int, int> AssociacaoIdsHaverAdiantamentosReplicados;
        public static Dictionary<int, int> AssociacaoIdsMedicoesFisicasReplicados;
        public static Dictionary<int, int> AssociacaoIdsChequesEmitidosReplicados;
        public static Dictionary<int, int> AssociacaoIdsTransferenciasEstoqueReplicadas;
        /// <summary>
        /// Tank stock recalculations gathered during a back-office-to-local pass. The list is
        /// emptied when the pass claims the status row. It is worked through only after the pass's
        /// closing commit, so each tank is recalculated against data that is already saved.
        /// </summary>
        public static List<ParametrosRecalculoEstoqueTanque> RecalculosEstoqueTanquePendentes;
        /// <summary>
        /// IDs of customers whose credit position must be recomputed. It is cleared at the start of
        /// each back-office-to-local pass and used inside that pass's closing transaction.
        /// VerificarTarefasReplicacaoAvulsas also uses it but does not clear it.
        /// </summary>
        public static List<int> ListaIdsClientesRecalcularPosicaoCredito;
        /// <summary>
        /// Quoted, comma-separated table lists built by Inicializar, ready to drop into the SQL IN
        /// clauses of the back-office task filter. The second one is literally 'CONTA_CORRENTE',
        /// quotes included.
        /// </summary>
        private static string nomesTabelasVinculadasPessoa;
        private static string nomesTabelasVinculadasContaCorrente;
        public static Dictionary<int, ControleReplicacaoEncerranteBicoTurno> ListaControleReplicacaoEncerranteBico = new Dictionary<int, ControleReplicacaoEncerranteBicoTurno>();
        /// <summary>
        /// Set to false for every connection before its round. When it is true after the
        /// local-to-back-office pass, the opposite pass is skipped for that connection.
        /// VerificarDescarteFalhaNaoResolvida also refuses to discard failures while it is true.
        /// </summary>
        public static bool ErroConexaoWebService = false;
        /// <summary>
        /// 1-based position of the connection being replicated in ListaConexoes, and 0 at the start
        /// of each round. It keys the UF cache in Processar and the parameter stamps in
        /// atualizarLeituraParametrosSistema, so reordering the connection list moves those cached
        /// entries onto other connections.
        /// </summary>
        public static int IdConexaoBancoDadosExecutandoReplicacao = 0;
        /// <summary>
        /// When failed tasks were last handled in the back-office-to-local pass. MinValue makes the
        /// first pass handle them. Non-forced passes skip that handling while less than 2 minutes
        /// have passed.
        /// </summary>
        private static DateTime dataHoraUltimoTratamentoFalhasReplicacao = DateTime.MinValue;
        /// <summary>
        /// Reset to null at the start of every back-office-to-local pass, so whatever it holds
        /// belongs to the current pass only.
        /// </summary>
        public static DataTable TarefasReplicacaoDelecaoPendentes = null;
        /// <summary>
        /// For each connection, keyed by IdConexaoBancoDadosExecutandoReplicacao, the parameter
        /// change stamp that was last loaded into memory. The dictionary is created on first use.
        /// </summary>
        private static Dictionary<int, DateTime> dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados = null;

        public static bool ProcessandoReplicacaoInicial;

        /// <summary>
        /// Set only by Inicializar. Processar calls Inicializar(true, null) only while this is
        /// false, so stored settings are read once per process unless Inicializar is called again
        /// from outside.
        /// </summary>
        private static bool inicializado = false;
        /// <summary>
        /// Holds the error details of the last failed Inicializar, or the busy message from
        /// ReplicarCargaInicialCaixa. Both replication passes clear it when they start.
        /// </summary>
        private static string mensagemReplicador = string.Empty;
        /// <summary>
        /// Set at the start of every pass or full load and set back to null at its end.
        /// alterarGeneratorVendaCFWIN and the task filter read it, so they only work while a pass
        /// or load is running.
        /// </summary>
        private static Registro registroConexaoAtual = null; // contém os dados da empresa, registro e certificado, lidos do BD em uso no momento
        /// <summary>
        /// The passes never clear this one, so executarConsultaRequisicoesRemotas can still use it
        /// after registroConexaoAtual has gone back to null.
        /// </summary>
        private static Registro registroConexaoMaisRecente = null; // possui os dados de qualquer BD cujo registro tenha sido lido na rodada atual
        /// <summary>
        /// While this is true, ExecutarVerificacoesTemporarias rechecks replication activity on
        /// every call instead of every 30 minutes. That way a warning on screen disappears as soon
        /// as the problem is gone.
        /// </summary>
        private static bool apresentandoProblemaReplicacaoNaTela = false;
        /// <summary>
        /// Throttle stamp for tratarExclusaoFalhasReplicacaoResolvidasAntigas, which runs at most
        /// once every 30 minutes.
        /// </summary>
        private static DateTime dataHoraUltimoTratamentoExclusaoFalhasReplicacaoResolvidasAntigas = DateTime.MinValue;

        /// <summary>
        /// Windows service name used by every ServiceController call here. VerificarSeEstaInstalado
        /// compares it ignoring case and surrounding spaces; the other calls pass it as it is.
        /// </summary>
        private static string nomeServico = "ReplicadorCF";

        /// <summary>
        /// Formato do palavra chave para separar o nome das tabelas no campo Tabela da replicação
        /// </summary>
        public static string SeparadorNomeTabela = "|<#>|";

        /// <summary>
        /// Evento para informar o progresso das operações durante a replicação inicial
        /// </summary>
        public static event EventHandler<ProgressChangedEventArgs> ProgressoReplicacaoInicial;

        /// <summary>
        /// Evento gerado quando há alteração na verificação periódica da não-ocorrência de falhas de replicação
        /// </summary>
        public delegate void delegateInformarFalhasReplicacao(string mensagemFalhaAtividadeReplicacao);
        /// <summary>
        /// Raised only from ExecutarVerificacoesTemporarias. The text is empty or null when no
        /// problem was found, and a warning otherwise.
        /// </summary>
        public static event delegateInformarFalhasReplicacao OnStatusFalhasChanged;
        
        /// <summary>
        /// Quantidade máxima de IDs por comando (query/delete) a ser enviada pela conexão com o ERP em cada replicação caixa -> retaguarda
        /// </summary>
        public static int QtdMaximaIDsPorQueryRetaguarda = 400;

        /// <summary>
        /// Returns true when the certificate situation forbids replication. The five listed
        /// situations, warnings included, let both passes run. Any other value stops them,
        /// including values added to the enum later. IniciarRegistroConexaoAtual is stricter and
        /// accepts only OK.
        /// </summary>
        private static bool pararReplicadorPorSituacao(SituacaoRegistro situacaoAtual)
        {
            switch (situacaoAtual)
            {
                case SituacaoRegistro.OK: // se a situação for OK, o sistema irá rodar o replicador normalmente
                case SituacaoRegistro.CertificadoProcurarAlteracao: // situação que permite executar a verificação do certificado apenas uma vez
                case SituacaoRegistro.CertificadoAvisoTempoRestante: // apenas um aviso. Permite fazer a replicação
                case SituacaoRegistro.CertificadoAvisoEmpresaInativa: // situação que permite fazer replicação e ainda solicita o upload do backup
                case SituacaoRegistro.CertificadoRestringir: // apenas um aviso ("Certificado inválido para empresa")
                    return false;
                default:
                    return true;
            }
        }
        
        public static bool Inicializado
        {
            get
            {
                return inicializado;
            }
        }

        public static string MensagemReplicador
        {
            get
            {
                return mensagemReplicador;
            }
        }

        public static string Servidor
        {
            get
            {
                return servidor;
            }
        }

        public static string Banco
        {
            get
            {
                return banco;
            }
        }

        public static string Usuario
        {
            // Usa a constante com o usuário globalmente, 
            // para facilitar mudanças posteriores de definição da senha
            get { return CacheDados.UsuarioPadraoAcessoPFWin; }
        }

        public static string Senha
        {
            // Usa a constante com a senha globalmente,
            // para facilitar mudanças posteriores de definição da senha
            get { return CacheDados.SenhaPadraoAcessoPFWin; }
        }

        public static string URL
        {
            get
            {
                return url;
            }
        }
        
        public static string UsuarioURL
        {
            get
            {
                return usuarioURL;
            }
        }

        public static string SenhaURL
        {
            get
            {
                return senhaURL;
            }
        }

        public static bool UtilizarProxy
        {
            get
            {
                return utilizarProxy;
            }
        }

        public static string ServidorProxy
        {
            get
            {
                return servidorProxy;
            }
        }

        public static string PortaProxy
        {
            get
            {
                return portaProxy;
            }
        }

        public static string DominioProxy
        {
            get
            {
                return dominioProxy;
            }
        }

        public static string UsuarioProxy
        {
            get
            {
                return usuarioProxy;
            }
        }

        public static string SenhaProxy
        {
            get
            {
                return senhaProxy;
            }
        }

        public static ModoComunicacaoPostoFacil ModoComunicacao
        {
            get
            {
                return modoComunicacao;
            }
        }


        public static List<ConexaoBancoDados> ListaConexoes
        {
            get
            {
                return listaConexoes;
            }
        }

        public static int Intervalo
        {
            get
            {
                return intervalo;
            }
        }

        public static bool LimparTabelaReplicacao
        {
            get
            {
                return limparTabelaReplicacao;
            }
        }

        public static int QuantidadeRegistros
        {
            get
            {
                return quantidadeRegistros;
            }
        }

        /// <summary>
        /// Replaced on every Inicializar call, which first calls Finalizar on the previous
        /// instance. The same object is handed to PDV.ComunicacaoRetaguarda, so both use one
        /// channel.
        /// </summary>
        public static IComunicacaoRetaguarda ComunicacaoRetaguarda
        {
            get;
            set;
        }

        // *************
        // Replicação de Retaguarda para Caixa
        // *************
        public static RetaguardaCaixa Retaguarda
        {
            get
            {
                return retaguarda;
            }
        }

        // *************
        // Replicação de Caixa para Retaguarda
        // *************
        public static CaixaRetaguarda Caixa
        {
            get
            {
                return caixa;
            }
        }

        /// <summary>
        /// Set only while a load or pass is running; it is null between runs.
        /// </summary>
        public static Registro RegistroConexaoAtual
        {
            get
            {
                return registroConexaoAtual;
            }
        }

        /// <summary>
        /// Keeps HTTP keep-alive on; the three-argument overload does the work.
        /// </summary>
        public static bool Inicializar(bool obterConfiguracoesBasicas, Melnorel.RenlaZa.Business.ConexaoBancoDados conexaoPostoFacil)
        {
            return Inicializar(obterConfiguracoesBasicas, conexaoPostoFacil, true);
        }

        /// <summary>
        /// Obtém parâmetros de conexão com o PFWin a partir da conexão com o BD LocalDados do CFWin (PostoFacil.FDB)
        /// </summary>
        /// <returns>True se a inicialização deu certo ou falso caso ocorra alguma exceção</returns>
        public static bool Inicializar(bool obterConfiguracoesBasicas, Melnorel.RenlaZa.Business.ConexaoBancoDados conexaoPostoFacil, bool utilizarHttpConnectionKeepAlive)
        {
            // The try covers only reading the settings and building the channel. A failure there
            // leaves retaguarda and caixa as they were and returns false, with the details in
            // MensagemReplicador.
            try
            {
                // When obterConfiguracoesBasicas is false and no conexaoPostoFacil is given, no
                // setting changes and the previous values are used for the rest of the method.
                if (obterConfiguracoesBasicas)
                {
                    //PFWin
                    Configuracao.ObterConfiguracoesBasicasPostoFacil(out servidor, out banco, out url, out usuarioURL, out senhaURL,
                        out utilizarProxy, out servidorProxy, out portaProxy, out dominioProxy, out usuarioProxy, out senhaProxy, out modoComunicacao);

                    //Replicador
                    Configuracao.ObterConfiguracoesBasicasReplicador(out listaConexoes, out intervalo, out limparTabelaReplicacao, out quantidadeRegistros);
                }
                else if (conexaoPostoFacil != null)
                {
                    modoComunicacao = conexaoPostoFacil.ModoComunicacao;
                    if (conexaoPostoFacil.ModoComunicacao.Equals(ModoComunicacaoPostoFacil.ConexaoDireta))
                    {
                        if (!conexaoPostoFacil.Porta.IsNullOrEmpty())
                        {
                            // Direct mode joins server and port: Servidor "srv01" with Porta
                            // "3050" gives "srv01:3050". With an empty port the server name is
                            // used alone.
                            servidor = conexaoPostoFacil.Servidor + ":" + conexaoPostoFacil.Porta;
                        }
                        else
                        {
                            servidor = conexaoPostoFacil.Servidor;
                        }

                        banco = conexaoPostoFacil.Banco;
                    }
                    else
                    {
                        // Web modes refresh only the URL, credentials and proxy settings; servidor
                        // and banco keep whatever they held before.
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

                // tratar intervalo
                if (intervalo < 5)
                {
                    // Floor of 5 seconds: a configured 2 becomes 5, so Processar waits 5000 ms
                    // between rounds.
                    intervalo = 5;
                }

                // inicializar comunicação com retaguarda
                if (ComunicacaoRetaguarda != null)
                {
                    // The old channel is closed before it is replaced, so repeated calls do not
                    // leave earlier channels open.
                    ComunicacaoRetaguarda.Finalizar();
                }

                // Only ConexaoDireta talks to the database directly. Every other mode goes through
                // ComunicacaoInternet, which receives the keep-alive choice.
                if (modoComunicacao != ModoComunicacaoPostoFacil.ConexaoDireta)
                {
                    ComunicacaoRetaguarda = new ComunicacaoInternet(utilizarHttpConnectionKeepAlive);
                }
                else
                {
                    ComunicacaoRetaguarda = new ComunicacaoConexaoDireta();
                }

                //NOTA O código abaixo parece repetido, mas sem a sua presença os registros existentes
                //     no banco de dados do PFWin não são replicados corretamente para o CF
                Melnorel.RenlaZa.Business.PDV.ComunicacaoRetaguarda = ComunicacaoRetaguarda;
            }
            catch (Exception ex)
            {
                // Initialization is marked as failed, so the next Processar call will try again.
                inicializado = false;
                mensagemReplicador = ex.GetExceptionDetails();
                return inicializado;
            }

            // *************
            // Replicação de Retaguarda para Caixa
            // *************
            retaguarda = new RetaguardaCaixa();

            // *************
            // Replicação de Caixa para Retaguarda
            // *************
            caixa = new CaixaRetaguarda();
            // Tables whose rows may belong to the company that holds customer records rather than
            // to this company. The back-office task filter also accepts their tasks from that
            // other company.
            List<string> lista = new List<string>()
            {
                "PESSOA", // PostoFacil => DB_PESTOQUE
                "TELEFONE",
                "ENDERECO",
                "PESSOA_PJ",
                "PESSOA_PF",
                "CARTAO_MAGNETICO",
                "FUNCIONARIO",
                "CONVENIADO",
                "PRM_ATR_LOGICO_PESSOA",
                "PRM_ATR_LOGICO_VEICULO",
                "VEICULO",
                "VEICULO_TIPO_COM",
                "COD_BARRA",
                "PRECO_ESPECIAL",
                "REQUISICAO",
                "HAVER_ADIANTAMENTO",
                "BOLETO",
                "EXTRATO",
                "NF_MODELO1",
                "PARCELA_CREDIARIO",
                "CARTA_FRETE",
                "GRUPO_PRECO_PESSOA",                
                "EMAIL"
            };
            // Produces "'PESSOA','TELEFONE',...,'EMAIL'", ready for an SQL IN list.
            nomesTabelasVinculadasPessoa = "'" + String.Join("','", lista) + "'";

            // PostoFacil => DB_CONTACORRENTE
            List<string> lista1 = new List<string>()
            {
                "CONTA_CORRENTE"
            };
            nomesTabelasVinculadasContaCorrente = "'" + String.Join("','", lista1) + "'";

            // Reached only when settings were read without error; both table lists are rebuilt on
            // every call.
            inicializado = true;
            return inicializado;
        }

        /// <summary>
        /// Performs the first full load from the back office into the local database. It claims the
        /// status row, checks that the certificate's company exists in the back office and marks it
        /// there, and seeds the last replicated task from REPLICACAO_CFWIN. It then loads each
        /// table in a fixed order and stops at the first table with errors. Returns true only when
        /// every table loaded; any exception is logged as an event and gives false.
        /// </summary>
        public static bool ReplicarCargaInicialCaixa(ISession sessao)
        {
            ITransaction trans = null;
            ReplicacaoStatus replicacao = null;

            // caixa uses this session while it processes every table below, so it must be set
            // before the first load.
            caixa.Sessao = sessao;
            registroConexaoAtual = new Registro();
            registroConexaoAtual.CarregarDadosCertificado(Registro.ObterRegistroBancoDados(sessao));
            registroConexaoMaisRecente = registroConexaoAtual;

            try
            {
                // An invalid certificate is raised as an exception. It ends in the outer catch,
                // which logs it and returns false.
                if (registroConexaoAtual.ContemErro)
                {
                    throw new Exception(string.Format("Certificado de licença de uso inválido.\r\nSituação do certificado: {0} ({1})", Sistema.Registro.MensagemSituacao, Convert.ToInt32(Sistema.Registro.Situacao)));
                }

                try
                {
                    // Clearing the session makes the status row come fresh from the database
                    // rather than from an earlier cached copy.
                    DAO.LimparSessaoAcessoBancoDados(sessao);
                    trans = sessao.BeginTransaction();

                    ICriteria query = sessao.CreateCriteria<ReplicacaoStatus>();
                    query.SetMaxResults(1);
                    // Only the first row is used. When none exists, a new object with Id 0 is
                    // created and saved below with Id 1.
                    replicacao = query.UniqueResult<ReplicacaoStatus>() ?? new ReplicacaoStatus();

                    // "1" is the value the periodic passes write while they run, so the load backs
                    // out and leaves the row untouched.
                    if (replicacao.Status == "1")
                    {
                        trans.Rollback();
                        mensagemReplicador = "Já existe uma replicação em andamento. Aguarde a conclusão para continuar.";
                        return false;
                    }
                    else
                    {
                        // "2" is committed before loading starts. validarReplicacaoOcupada refuses
                        // that value, so the periodic passes of any process will not run on this
                        // database until the load ends.
                        replicacao.Status = "2";

                        if (replicacao.Id == 0)
                        {
                            replicacao.Id = 1;
                            sessao.Save(replicacao);
                        }
                        else
                        {
                            sessao.Update(replicacao);
                        }
                    }

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    if (trans != null)
                    {
                        try { trans.Rollback(); }
                        catch { }
                    }
                    // The rollback error, if any, is dropped; the original exception goes to the
                    // outer catch.
                    throw ex;
                }

                // verifica empresa e cria flag CFWIN para Caixa independente do retorno do webservice
                DataSet dados = null;
                string instrucao = string.Empty;

                // Reads the certificate's company from the back office. The load refuses to start
                // when the company is absent or its ID is not positive.
                instrucao = "\r\n                    SELECT FIRST 1\r\n                         EMPRESA_ID\r\n                        ,CF_WINDOWS\r\n                    FROM EMPRESA\r\n                    WHERE EMPRESA_ID = {0}";
                instrucao = string.Format(instrucao, registroConexaoAtual.IdEmpresa);
                dados = ComunicacaoRetaguarda.ObterDados(instrucao);

                if (Util.IsEmpty(dados.Tables[0]) || Util.IsNullOrEmpty(dados.Tables[0].Rows) || dados.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() <= 0)
                {
                    throw new ApplicationException("A empresa registrada no certificado não existe no banco de dados do " + Util.RetaguardaNome + ".");
                }

                // Any CF_WINDOWS value other than 1, null included, is set to 1 in the back
                // office.
                if (dados.Tables[0].Rows[0].Field<short?>(1).GetValueOrDefault() != 1)
                {
                    ComunicacaoRetaguarda.ExecutarComando("UPDATE EMPRESA SET CF_WINDOWS = 1 WHERE EMPRESA_ID = " + registroConexaoAtual.IdEmpresa.ToString());
                }

                // inicializa o replicador de acordo com o status da última replicação
                // verificando IDs da tabela de Replicações CFWIN da retaguarda
                instrucao = "\r\n                    SELECT FIRST 1 REPLICACAO_CFWIN_ID";
                instrucao += "\r\n" + "                          ,EMPRESA_ID";
                instrucao += "\r\n" + "                          ,COBERTURA_ID";
                instrucao += "\r\n" + "                          ,TABELA";
                instrucao += "\r\n" + "                          ,OPERACAO";
                instrucao += "\r\n" + "                          ,CHAVE_PRIMARIA";
                instrucao += "\r\n" + "                          ,DAT_INCLUSAO";
                instrucao += "\r\n" + "                    FROM REPLICACAO_CFWIN";
                // Descending order together with FIRST 1 returns only the newest task.
                instrucao += "\r\n" + "                    ORDER BY REPLICACAO_CFWIN_ID DESC";
                dados = ComunicacaoRetaguarda.ObterDados(instrucao);

                // An empty REPLICACAO_CFWIN leaves the starting point unchanged. Otherwise the
                // newest task ID and its date become the starting point of later incremental
                // passes, so tasks older than this load are not replayed. These values are written
                // only when the closing transaction updates the row.
                if (!Util.IsEmpty(dados.Tables[0]))
                {
                    // preenche replicação status com a última replicação que está na retaguarda
                    replicacao.UltimoIdReplicadoOrigemPF = Field<int>(dados.Tables[0].Rows[0], "REPLICACAO_CFWIN_ID");
                    replicacao.DataHoraConclusaoUltimaReplicacao = Field<DateTime>(dados.Tables[0].Rows[0], "DAT_INCLUSAO");
                }

                // trata quando tiver algum erro na replicação inicial para não marcar a data como última execução
                if (File.Exists(Path.Combine(Util.PastaExecutavel, "ControleReplicacaoInicial.sys")))
                {
                    Int32 qtdTiposCombustivel = Sistema.Sessao.CreateCriteria<TipoCombustivel>().SetProjection(Projections.Count("Id")).UniqueResult<int?>().GetValueOrDefault();
                    if (qtdTiposCombustivel <= 0)
                    {
                        File.Delete(Path.Combine(Util.PastaExecutavel, "ControleReplicacaoInicial.sys"));
                    }
                }

                // Errors from every table add up here. Each step runs only while the count is
                // zero, so the first table with errors stops every table after it. A table is
                // therefore always processed after every table listed above it.
                int quantidadeErros = 0;

                // *************
                // 1. Destino: DB_PESTOQUE
                // *************
                if (quantidadeErros == 0)
                {
                    // Coverages, PDVs and PDAs are loaded first because the check below needs
                    // them.
                    ReplicarTabelaPFWin("Coberturas", "COBERTURA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("PDVs", "PDV", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("PDAs", "PDA", ref quantidadeErros);
                }

                // Coverages are counted first and PDVs only if any coverage exists, so the count
                // is zero when either table is empty. In that case the load stops with a message
                // before any other table is loaded.
                int qtdCoberturasPDVs = Sistema.Sessao.CreateCriteria<Cobertura>().SetProjection(Projections.Count("Id")).UniqueResult<int?>().GetValueOrDefault();
                if (qtdCoberturasPDVs > 0)
                {
                    qtdCoberturasPDVs = Sistema.Sessao.CreateCriteria<PDV>().SetProjection(Projections.Count("Id")).UniqueResult<int?>().GetValueOrDefault();
                }

                // verifica então, se existem coberturas ou PDVs
                if (qtdCoberturasPDVs == 0)
                {
                    Util.GerarLog(TiposLog.Erro, "ERRO na replicação inicial: Não existem coberturas e/ou PDVs cadastrados no PFWin");
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Antes de fazer a replicação inicial de dados, é necessário cadastrar "
                        + "as coberturas e PDVs no PFWin.", TiposMensagem.Exclamacao);
                    return false;
                }

                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Tipos de Combustível", "TIPO_COMBUSTIVEL", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Combustíveis", "COMBUSTIVEL", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Filas de produção", "FILA_PRODUCAO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Produtos Nível 1", "PRODUTO_NIVEL1", ref quantidadeErros);
                }

                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Produtos Nível 2", "PRODUTO_NIVEL2", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Produtos", "PRODUTO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Serviços Nível 1", "SERVICO_NIVEL1", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Lista Serviços", "LISTA_SERVICOS", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Serviços", "SERVICO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Subtipos de Prazo", "SUB_TIPO_PRAZO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Prazos", "PRAZO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Grupos de Preços Especiais", "GRUPO_PRECO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Pessoas", "PESSOA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Grupos de Preços Especiais de Clientes", "GRUPO_PRECO_PESSOA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Pessoas Físicas", "PESSOA_PF", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Pessoas Jurídicas", "PESSOA_PJ", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Funcionários", "FUNCIONARIO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Conveniados", "CONVENIADO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Parâmetros Atributo Lógicos", "PRM_ATR_LOGICO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Parâmetros de Pessoas", "PRM_ATR_LOGICO_PESSOA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Tipos de Tanque", "TIPO_TANQUE", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Tanques", "TANQUE", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Bombas", "BOMBA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Bicos", "BICO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Veículos", "VEICULO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Tipos de Combustível de Veículo", "VEICULO_TIPO_COM", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Parâmetros de Veículos", "PRM_ATR_LOGICO_VEICULO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Códigos de Barras", "COD_BARRA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Preços de Combustíveis", "PRECO_COMB", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Preços Especiais", "PRECO_ESPECIAL", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Bancos", "BANCO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Contas Correntes", "CONTA_CORRENTE", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Gerenciadores de TEF", "GERENCIADOR_TEF", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Cartões", "CARTAO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Cartões Magnéticos", "CARTAO_MAGNETICO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Países", "PAIS", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Cidades", "CIDADE", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Endereços", "ENDERECO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Telefones", "TELEFONE", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("E-mails", "EMAIL", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Empresa", "EMPRESA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Códigos de Barras de Produtos", "COD_BARRA_PRODUTO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Componentes de Produtos", "COMPONENTE", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Alíneas", "ALINEAS", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Cheques", "CHEQUE_PRE_AVISTA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Cheques Devolvidos", "CHEQUE_SEMFUNDO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Boletos", "BOLETO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Extratos", "EXTRATO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Notas Fiscais", "NF_MODELO1", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Haveres/Adiantamentos", "HAVER_ADIANTAMENTO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Requisições", "REQUISICAO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Crediários", "PARCELA_CREDIARIO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Cartas-Fretes", "CARTA_FRETE", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Tipos de Retirada", "RETIRADA_TIPO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Tipos de Modalidade de Caixa", "TIPO_MODALIDADE_CAIXA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Últimos Encerrantes", "MOVIMENTO_ENC", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Tipos de Despesa Nível 1", "DESPESA_NIVEL1", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Tipos de Despesa Nível 2", "DESPESA_NIVEL2", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Tipos de Despesa Nível 3", "DESPESA_NIVEL3", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Tipos de Receita", "RECEITA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Perfis de Empresa", "PERFIL_EMPRESA_EMPRESA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Perfis da Rede", "PERFIL_REDE", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Restrições de Clientes", "RESTR_CLIENTE_ABAST", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Redes Administradoras de Cartões de Crédito e Débito", "REDE_ADMINISTRADORA_CARTAO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Bandeiras de Cartões de Crédito e Débito", "BANDEIRA_CARTAO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Estoques de Produtos", "ESTOQUE_PRODUTO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Restrições de Produtos por Cobertura", "PRODUTO_NIVEL1_COBERTURA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Regimes Tributários", "REGIME_TRIBUTARIO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Aliquotas Regime Tributário", "REGIME_TRIBUTARIO_ALIQUOTA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Lacres das Bombas", "LACRE_BOMBA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Medições Físicas", "MEDICAO_FISICA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Compras de Combustíveis", "DISTRIBUICAO_TANQUE", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Locais de Estoque", "LOCAL_ESTOQUE", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Estoque de produtos por local", "LOCAL_ESTOQUE_PRODUTO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Naturezas de Operação", "NATUREZA_OPERACAO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Códigos fiscais de operações e prestações (CFOP)", "CFOP", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Planilhas referentes à lei De Olho no Imposto", "PERFIL_IBPT", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Alíquotas referentes à lei De Olho no Imposto", "ALIQUOTAS_IBPT", ref quantidadeErros);
                }
                // Runs right after the IBPT tables have been loaded.
                if (quantidadeErros == 0)
                {
                    atualizarControleMigracaoAliquotasIBPT();
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Modelos de documento fiscal que podem ser acobertados", "MODELO_DOC_FISCAL_ACOBERTAMENTO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Parâmetros de integração com outros sistemas", "PRM_INTEGRACAO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Valores de parâmetros de integração com outros sistemas", "PRM_INTEGRACAO_VALOR", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Layouts de impressão de cheques", "CHEQUE_MODELO_IMPRESSAO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Estoques iniciais diários", "ESTOQUE_INICIO_DIA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Primeiro documento emitido por ECF", "PRIMEIRO_DOC_ECF_DIA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Compras de mercadorias", "COMPRA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Itens de compras de mercadorias", "ITEM_COMPRA", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    ReplicarTabelaPFWin("Máquinas cartão", "MAQUINA_CARTAO", ref quantidadeErros);
                }
                if (quantidadeErros == 0)
                {
                    // Runs last. An exception from it ends in the outer catch, and the method
                    // returns false.
                    alterarGeneratorVendaCFWIN();
                }

                // A new transaction closes the load. On success it sets up profiles, permissions
                // and a default user (only when there is none), and the status goes back to "0".
                // After errors the status row is deleted, so the next call starts the load from
                // scratch.
                DAO.LimparSessaoAcessoBancoDados(sessao);
                trans = sessao.BeginTransaction();
                try
                {
                    if (quantidadeErros == 0)
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Atualizando parâmetros");
                        Perfil.AtualizarPerfis(); // atualiza os perfis principal, de rede e de empresa, que compõe o perfil de sistema
                        Seguranca.AtualizarPermissoes(); // atualiza as permissões
                        if (!Melnorel.RenlaZa.Business.Usuario.ExistemUsuarios())
                        {
                            Melnorel.RenlaZa.Business.Usuario.IncluirUsuarioPadrao();
                        }
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                        replicacao.Status = "0";
                        sessao.Update(replicacao);
                    }
                    else
                    {
                        // caso tenha dado algum erro significa que vai ser necessário fazer uma nova replicação inicial. 
                        sessao.Delete(replicacao);
                    }
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    throw ex;
                }

                registroConexaoAtual = null;
                // After a successful load the control file is removed, so a later manual load
                // reloads every table instead of skipping the ones listed.
                if (quantidadeErros == 0 && File.Exists(Path.Combine(Util.PastaExecutavel, "ControleReplicacaoInicial.sys")))
                {
                    File.Delete(Path.Combine(Util.PastaExecutavel, "ControleReplicacaoInicial.sys"));
                }

                return (quantidadeErros == 0);
            }
            catch (Exception ex)
            {
                // The error is logged as a system event; the method then returns false.
                Sistema.RegistrarEvento(TipoRegistroEvento.Erro, string.Format("Erro durante a replicação inicial: {0}", Util.GetExceptionDetails(ex)));
            }

            registroConexaoAtual = null;
            return false;
        }

        /// <summary>
        /// 2018-12-03: Atualiza o status do Controle de Migração de Alíquotas IBPT do CFWin no PFWin
        /// </summary>
        private static void atualizarControleMigracaoAliquotasIBPT()
        {
            // Records the migration marker only when the back office's PERFIL_IBPT table has the
            // PERFIL_IBPT_ID column.
            if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("PERFIL_IBPT", "PERFIL_IBPT_ID"))
            {
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ControleMigracaoAliquotasIBPT_CFWIN, "2|OK");
            }
        }

        /// <summary>
        /// 2018-12-04: Tratamento de saneamento de erro de incrementação do Generator da tabela VENDA_CFWIN
        /// (último ID de venda do CF considerado no controle de replicação estava acima do valor do Generator).
        /// </summary>
        private static void alterarGeneratorVendaCFWIN()
        {
            try
            {
                // Highest sale ID this company and terminal have already sent. It reads
                // RegistroConexaoAtual, so it only works during a load.
                string strQuery = string.Format(@"SELECT MAX(CFWIN_ID) FROM VENDA_CFWIN WHERE EMPRESA_ID = {0} AND PDV_ID = {1}", RegistroConexaoAtual.IdEmpresa, Sistema.NumeroTerminal);
                DataSet data = ComunicacaoRetaguarda.ObterDados(strQuery);
                // No rows or a null maximum give 0, which never triggers the adjustment below.
                int maxCFWinIdVendaCFWINPFWin = data.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault();

                // GEN_ID with an increment of 0 reads the local Firebird generator's current value
                // without advancing it.
                int generatorGEN_VENDA_ID = (Sistema.Sessao.CreateSQLQuery("SELECT GEN_ID(gen_venda_id, 0) FROM RDB$DATABASE").UniqueResult<object>()).ToString().ToInt32();

                // Only ever raises the generator. A remote maximum of 1500 against a local 1200
                // sets the generator to 1500, so the next sale gets an ID above every ID the back
                // office already holds. A local value at or above the remote one is left alone.
                if (maxCFWinIdVendaCFWINPFWin > generatorGEN_VENDA_ID)
                {
                    // Runs as a plain command on the system connection, outside the NHibernate
                    // session.
                    IDbCommand comandoSql = Sistema.Conexao.DbConnection.CreateCommand();
                    comandoSql.CommandText = string.Format("SET GENERATOR gen_venda_id TO {0};", maxCFWinIdVendaCFWINPFWin);
                    comandoSql.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                string msg = "ERRO na atualização do generator gen_venda_id: " + Util.GetExceptionDetails(e);
                Util.GerarLog(TiposLog.Replicacao, msg);
                // Rethrown after logging, so the load that called this fails.
                throw e;
            }
        }

        /// <summary>
        /// Runs one-off reloads of single tables, each identified by a table name plus a version
        /// string. A pair already stored in ReplicacaoAvulsaEfetuada is skipped; a new pair is
        /// loaded and then stored. When fezReplicacaoInicial is true, every new pair is stored
        /// without loading, because the full load has just brought all tables. At the end it
        /// recomputes the credit position of any customers left in the shared list.
        /// </summary>
        public static void VerificarTarefasReplicacaoAvulsas(ISession sessao, ConexaoBancoDados conexao, bool fezReplicacaoInicial)
        {
            // Define a lista de replicações avulsas
            List<ReplicacaoAvulsaEfetuada> tarefas = new List<ReplicacaoAvulsaEfetuada>();
            // To request another one-off reload, append an item whose table name and Versao pair
            // has not been used before. The same table may appear several times with different
            // versions, as CARTAO does, and each pair runs once.
            ReplicacaoAvulsaEfetuada item = new ReplicacaoAvulsaEfetuada();

            item.NomeTarefaReplicacao = "BOMBA";
            item.Versao = "1.2.2.0";
            item.Motivo = "Replicar as bombas, tabela recém criada no CFWin";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "BICO";
            item.Versao = "1.2.2.0";
            item.Motivo = "Replicar os vínculos dos bicos com as bombas, recém criados no CFWin";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "GRUPO_PRECO_PESSOA";
            item.Versao = "1.2.10.1";
            item.Motivo = "Replicar a tabela GRUPO_PRECO_PESSOA, criada no PFWin na versão 3.6.0";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "CARTAO";
            item.Versao = "1.2.11.2";
            item.Motivo = "Replicar o vínculo com a tabela GERENCIADOR_TEF que até então não era usada no CFWin";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "EMPRESA";
            item.Versao = "3.0.4.0";
            item.Motivo = "Replicar o vínculo com a tabela CIDADE";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "CARTAO";
            item.Versao = "3.0.4.0";
            item.Motivo = "Replicar o ID do FORNECEDOR (rede administradora)";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "DESPESA_NIVEL3";
            item.Versao = "3.0.5.0";
            item.Motivo = @"Replicar o novo campo PERMITIR_LANCAMENTO_CAIXA";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "EMAIL";
            item.Versao = "3.0.6.0";
            item.Motivo = @"Replicar os novos campos da tabela EMAIL";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "GERENCIADOR_TEF";
            item.Versao = "3.0.7.0";
            item.Motivo = @"Replicar os novos campos da tabela GERENCIADOR_TEF";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "PRODUTO_NIVEL1";
            item.Versao = "3.0.9.0";
            item.Motivo = @"Replicar o campo COD_TICKETCAR, que não era replicado antes";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "TANQUE";
            item.Versao = "3.0.11.0";
            item.Motivo = @"Replicar os campos de data/turno de vigência da tabela TANQUE";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "BOLETO";
            item.Versao = "3.0.17.0";
            item.Motivo = @"Replicar o campo 'SN_AVULSO'";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "PDA";
            item.Versao = "3.0.19.0";
            item.Motivo = @"Replicar a nova tabela 'PDA'";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "SUB_TIPO_PRAZO";
            item.Versao = "3.0.20.1";
            item.Motivo = @"Replicar a nova tabela 'SUB_TIPO_PRAZO'";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "PRAZO";
            item.Versao = "3.0.20.1";
            item.Motivo = @"Replicar o novo campo 'SUB_TIPO_PRAZO_ID'";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "LOCAL_ESTOQUE";
            item.Versao = "3.0.23.0";
            item.Motivo = @"Replicar a nova tabela LOCAL_ESTOQUE";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "LOCAL_ESTOQUE_PRODUTO";
            item.Versao = "3.0.23.0";
            item.Motivo = @"Replicar a nova tabela LOCAL_ESTOQUE_PRODUTO";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "CARTAO";
            item.Versao = "3.0.26.0";
            item.Motivo = @"Replicar o novo campo da tabela CARTAO_EMPRESA";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "REGIME_TRIBUTARIO";
            item.Versao = "4.0.0.0";
            item.Motivo = @"Replicar a tabela REGIME_TRIBUTARIO";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "BOMBA";
            item.Versao = "4.1.0.0";
            item.Motivo = @"Replicar a tabela BOMBA";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "LACRE_BOMBA";
            item.Versao = "4.1.0.0";
            item.Motivo = @"Replicar a tabela LACRE_BOMBA";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "NATUREZA_OPERACAO";
            item.Versao = "4.1.0.0";
            item.Motivo = @"Replicar a tabela NATUREZA_OPERACAO";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "CFOP";
            item.Versao = "4.1.0.0";
            item.Motivo = @"Replicar a tabela CFOP";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "COMBUSTIVEL";
            item.Versao = "4.5.2.9";
            item.Motivo = @"Replicar código CEST da tabela COMBUSTIVEL";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "LISTA_SERVICOS";
            item.Versao = "4.5.4.0";
            item.Motivo = @"Replicar a tabela LISTA_SERVICOS";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "SERVICO";
            item.Versao = "4.5.4.0";
            item.Motivo = @"Replicar campo CODIGO_CNAE da tabela SERVICO";
            tarefas.Add(item);

            // Items run in list order, not in version order.
            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "REGIME_TRIBUTARIO_ALIQUOTA";
            item.Versao = "4.1.0.0";
            item.Motivo = @"Replicar a tabela REGIME_TRIBUTARIO_ALIQUOTA";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "PRODUTO_NIVEL1";
            item.Versao = "4.1.2.1";
            item.Motivo = @"Replicar o campo COD_VALECARD";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "MODELO_DOC_FISCAL_ACOBERTAMENTO";
            item.Versao = "4.2.2.0";
            item.Motivo = @"Replicar a tabela MODELO_DOC_FISCAL_ACOBERTAMENTO";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "PRM_INTEGRACAO";
            item.Versao = "4.3.1.0";
            item.Motivo = @"Replicar a tabela PRM_INTEGRACAO";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "PRM_INTEGRACAO_VALOR";
            item.Versao = "4.3.1.0";
            item.Motivo = @"Replicar a tabela PRM_INTEGRACAO_VALOR";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "PRODUTO";
            item.Versao = "4.5.2.9";
            item.Motivo = @"Replicar código CEST da tabela PRODUTO";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "RECEITA";
            item.Versao = "4.4.4.0";
            item.Motivo = @"Replicar o novo campo SUB_TIPO_RECEITA";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "GERENCIADOR_TEF";
            item.Versao = "4.4.4.2";
            item.Motivo = @"Garantir a replicação do gerenciador Seicon com os dados atualizados";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "CHEQUE_MODELO_IMPRESSAO";
            item.Versao = "4.4.6.0";
            item.Motivo = @"Replicar os layouts de impressão de cheques";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "CONTA_CORRENTE";
            item.Versao = "4.4.6.0";
            item.Motivo = @"Replicar o campo que identifica o layout de impressão de cheques";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "PRODUTO_NIVEL2";
            item.Versao = "4.5.0.0";
            item.Motivo = @"Replicar o novo campo FILA_PRODUCAO_ID";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "FILA_PRODUCAO";
            item.Versao = "4.5.2.3";
            item.Motivo = @"Replicar o novo campo SN_ATIVO da tabela FILA_PRODUCAO";
            tarefas.Add(item);
            
            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "COD_BARRA_PRODUTO";
            item.Versao = "4.5.6.0";
            item.Motivo = @"Replicar o campo SN_GTIN da tabela COD_BARRA_PRODUTO";
            tarefas.Add(item);
            
            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "PERFIL_EMPRESA_EMPRESA";
            item.Versao = "4.5.6.1";
            item.Motivo = @"Replicar a tabela PERFIL_EMPRESA_EMPRESA";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "PESSOA";
            item.Versao = "4.5.8.0";
            item.Motivo = @"Replicação do novo campo CONTRIBUINTE_ICMS";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "PDV";
            item.Versao = "5.0.3.8";
            item.Motivo = @"Atualização do campo 'SN_ATIVO' dos PDVs";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "PDA";
            item.Versao = "5.0.3.8";
            item.Motivo = @"Atualização do campo 'SN_ATIVO' dos PDAs";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "COMPRA";
            item.Versao = "6.2.3.50";
            item.Motivo = @"Replicar a tabela COMPRA";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "ITEM_COMPRA";
            item.Versao = "6.2.3.50";
            item.Motivo = @"Replicar a tabela ITEM_COMPRA";
            tarefas.Add(item);

            item = new ReplicacaoAvulsaEfetuada();
            item.NomeTarefaReplicacao = "MAQUINA_CARTAO";
            item.Versao = "6.2.6.1";
            item.Motivo = @"Replicar a tabela MAQUINA_CARTAO";
            tarefas.Add(item);

            // Pairs already done on this database; a null result means none.
            List<ReplicacaoAvulsaEfetuada> lista = DAO.RecuperarLista<ReplicacaoAvulsaEfetuada>();

            foreach (ReplicacaoAvulsaEfetuada item1 in tarefas)
            {
                int qtdErros = 0;
                bool ok = false;

                // verifica se a replicação já foi feita nesta versão
                bool jaReplicado = false;
                if (lista != null)
                {
                    foreach (ReplicacaoAvulsaEfetuada item2 in lista)
                    {
                        if (item1.NomeTarefaReplicacao == item2.NomeTarefaReplicacao && item1.Versao == item2.Versao)
                        {
                            jaReplicado = true;
                            break;
                        }
                    }
                }

                // faz a replicação, caso ainda não tenha sido executada
                if (!jaReplicado)
                {
                    if (!fezReplicacaoInicial)
                    {
                        try
                        {
                            // Loads the certificate if no run has done so and requires it to be
                            // OK. An exception here or from the table load is logged, and the pair
                            // stays unrecorded so it is tried again next time.
                            IniciarRegistroConexaoAtual(sessao, conexao);
                            // Passing false skips the control file. It also turns a missing query
                            // or three web failures into a false result instead of an exception.
                            ok = ReplicarTabelaPFWin(item1.NomeTarefaReplicacao, item1.NomeTarefaReplicacao, ref qtdErros, false);
                        }
                        catch (Exception ex)
                        {
                            Util.GerarLog(TiposLog.Erro, Util.GetExceptionDetails(ex));
                            ok = false;
                        }
                    }

                    // insere na tabela de controle de replicações avulsas, para não ser replicado novamente
                    if (fezReplicacaoInicial || (ok && qtdErros == 0))
                    {
                        DAO.Salvar(sessao, item1);
                    }
                }
            }

            // 2018-04-05 (Defeito #1621) O cálculo da posição de crédito dos clientes é feita aqui, ao final, semelhante ao que acontece com a base de cálculo de estoque dos tanques.
            if (!Util.IsNullOrEmpty(ListaIdsClientesRecalcularPosicaoCredito))
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recalculando saldo de Notas a Prazo dos clientes");

                ITransaction trans = sessao.BeginTransaction();
                foreach (int idCliente in ListaIdsClientesRecalcularPosicaoCredito)
                {
                    Cliente.AtualizarPosicaoCreditoCliente(idCliente, true);
                }
                trans.Commit();

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        /// <summary>
        /// Loads the certificate of the database behind sessao only when no run has loaded one, and
        /// throws unless its situation is exactly OK. It also gives caixa this session when caixa
        /// has none; an existing caixa session is kept.
        /// </summary>
        public static void IniciarRegistroConexaoAtual(ISession sessao, ConexaoBancoDados conexao)
        {
            if (registroConexaoAtual == null)
            {
                registroConexaoAtual = new Registro();
                registroConexaoAtual.CarregarDadosCertificado(Registro.ObterRegistroBancoDados(sessao));
                registroConexaoMaisRecente = registroConexaoAtual;

                if (registroConexaoAtual.Situacao != SituacaoRegistro.OK)
                {
                    throw new Exception(string.Format("Erro ao obter o registro da conexão {0}; Situação do certificado: {1} ({2}).", conexao.Apelido, registroConexaoAtual.MensagemSituacao, registroConexaoAtual.Situacao));
                }
            }

            if (caixa.Sessao == null)
            {
                caixa.Sessao = sessao;
            }
        }

        /// <summary>
        /// Initial-load variant: it uses the control file and throws after three web failures. The
        /// bool result is dropped.
        /// </summary>
        public static void ReplicarTabelaPFWin(string descricao, string tabela, ref int quantidadeErros)
        {
            ReplicarTabelaPFWin(descricao, tabela, ref quantidadeErros, true);
        }

        /// <summary>
        /// Loads one whole table from the back office through caixa.Processar and adds its errors
        /// to quantidadeErros. With replicacaoInicialSistema true, a control file lists the tables
        /// already loaded so a restarted load can skip them, and communication failures become
        /// exceptions. Otherwise failures return false. Returns true when the table was processed
        /// or skipped.
        /// </summary>
        public static bool ReplicarTabelaPFWin(string descricao, string tabela, ref int quantidadeErros, bool replicacaoInicialSistema)
        {
            string caminhoArquivoControleLogsReplicacaoInicial = Path.Combine(Util.PastaExecutavel, "ControleReplicacaoInicial.sys");

            // verifica se nessa instalação, esta tabela já foi inserida, somente quando executa a replicação inicial
            // Intervalo de 24h
            if (replicacaoInicialSistema && File.Exists(caminhoArquivoControleLogsReplicacaoInicial))
            {
                // The file is trusted for 24 hours after its last write. If it was written 10
                // hours ago and contains the table, the table is skipped. If it was written 30
                // hours ago, the file is deleted and every table loads again. Lines must equal the
                // table name exactly, so PESSOA does not match PESSOA_PF.
                FileInfo fi = new FileInfo(caminhoArquivoControleLogsReplicacaoInicial);
                // verifica o intervalo dentro de 24 horas para não repetir a importação dos dados.
                if (DateTime.Now.Subtract(fi.LastWriteTime).TotalHours <= 24)
                {
                    // se a data da ultima modificacao do arquivo for menor que 24h, vai ler o arquivo procurando a tabela.
                    if (File.ReadAllLines(caminhoArquivoControleLogsReplicacaoInicial).Contains(tabela))
                    {
                        return true; // se o nome da tabela estiver gravado, sai do método.
                    }
                }
                else
                {
                    // caso a data da ultima modificacao do arquivo seja maior que 24h, deleta o arquivo
                    File.Delete(caminhoArquivoControleLogsReplicacaoInicial);
                }
            }

            // Sent before each table is read; -1 marks a progress with no percentage.
            InformarProgressoReplicacao(-1, descricao); // indeterminado

            string instrucao = string.Empty;
            DataSet dados = null;

            // tenta várias vezes, caso dê erro ao fazer consulta e estiver na replicação inicial do sistema... Devido a problemas de falhas de conexão HTTP
            for (int i = 1; i <= 3; i++)
            {
                dados = null;

                try
                {
                    if (i > 1)
                    {
                        // Registra a tentativa de novo
                        Util.GerarLog(TiposLog.Replicacao, "Tentativa " + i.ToString() + " de replicação inicial/avulsa da tabela " + tabela);

                        // Vai aguardar 1 segundo...
                        Thread.Sleep(1000);
                    }

                    // Builds the back-office query for the whole table; an empty result means
                    // there is nothing to read for it.
                    instrucao = retaguarda.ObterInstrucao(tabela, null);

                    // Não achou nada na retaguarda da tabela atual...
                    if (instrucao.IsNullOrTrimEmpty())
                    {
                        // During an initial load the loop ends with dados null. Nothing is
                        // processed, but the table is still written to the control file below.
                        if (replicacaoInicialSistema)
                        {
                            // Sai do laço, pois no caso da replicação inicial (tanto a automática da primeira vez, quanto a manual que o usuário executa), tem que continuar
                            break;
                        }
                        else
                        {
                            return false;
                        }
                    }

                    dados = ComunicacaoRetaguarda.ObterDados(instrucao);
                }
                catch (WebException ex)
                {
                    // Registra o erro no Log do replicador
                    Util.GerarLog(TiposLog.Replicacao, "ERRO na replicação inicial/avulsa da tabela " + tabela + ": " + Util.GetExceptionDetails(ex));

                    // Se for a última vez que tentamos, lança a exceção (se for a replicação inicial do sistema)...
                    if (i >= 3)
                    {
                        if (replicacaoInicialSistema)
                        {
                            throw ex;
                        }
                        else
                        {
                            return false;
                        }
                    }

                    // Se não for a última tentativa, prossegue à próxima iteração do laço...
                    continue;
                }

                // Se chegou aqui, significa que não houve exceção, então vamos prosseguir...
                break;
            }

            // dados is null only when no query was built.
            if (dados != null)
            {
                // The table is named after the source table before caixa.Processar receives it.
                dados.Tables[0].TableName = tabela;
                // The previous flag value is saved and put back afterwards, so a caller that
                // already had the flag set keeps it set.
                bool processandoReplicacaoDados_Old = CacheDados.ProcessandoReplicacaoDados;
                CacheDados.ProcessandoReplicacaoDados = true; // impede que datasets sejam recachados desnecessariamente durante a replicação
                caixa.Processar(dados, null, null);
                CacheDados.ProcessandoReplicacaoDados = processandoReplicacaoDados_Old;
                // caixa.QuantidadeErros is read after each call and added to the caller's running
                // total.
                quantidadeErros += caixa.QuantidadeErros;
                dados = null;
            }

            // The table is recorded only while the running total is zero. Appending also refreshes
            // the file's write time, so the 24-hour window counts from the last table recorded.
            if (quantidadeErros == 0 & replicacaoInicialSistema)
            {
                StreamWriter sw = new StreamWriter(caminhoArquivoControleLogsReplicacaoInicial, true);
                sw.WriteLine(tabela);
                sw.Flush();
                sw.Close();
            }

            return true;
        }

        /// <summary>
        /// Raises the progress event with caixa as sender; with no subscriber, nothing happens.
        /// </summary>
        public static void InformarProgressoReplicacao(int progresso, string descricao)
        {
            //NOTA Atenção!!! Não usar qualquer método (MessageBox.Show por exemplo) que libere
            //o uso do processador (Application.DoEvents por exemplo) neste processo, pois o
            //processo de replicação ocorre em uma thread, e com isso a thread fica descontrolada,
            //e deixa de replicar outros registros.

            // informa a percentagem de progresso da replicação inicial
            if (ProgressoReplicacaoInicial != null)
            {
                ProgressoReplicacaoInicial(caixa, new ProgressChangedEventArgs(progresso, descricao));
            }
        }

        /// <summary>
        /// Metodo responsavel por executar a replicação de Retaguarda para Caixa.
        /// </summary>
        private static void replicarDeRetaguardaParaCaixa(ConexaoBancoDados conexao, bool forcada)
        {
            // These are computed before the session is configured. The pass closes the session and
            // connection only if they were not already open, and a forced pass never closes them.
            bool deveFecharSessao = !forcada && (conexao.Sessao == null || !conexao.Sessao.IsOpen);
            bool deveFecharConexao = !forcada && (conexao == null || conexao.DbConnection == null || conexao.DbConnection.State == System.Data.ConnectionState.Closed);
            ISession sessao = null;

            mensagemReplicador = string.Empty; // limpa o retorno da conexão
            Exception exc = null;
            // Set only around the back-office fetches. An exception thrown while it is true is
            // logged and stored on the status row but is not rethrown to the caller.
            bool jaExisteReplicacaoAndamento = false;
            // Set when another run holds the status row; the cleanup then leaves that row alone
            // instead of resetting it.
            bool ignorarTratamentoExcecao = false;
            TarefasReplicacaoDelecaoPendentes = null;
            // Starts true so that an exception raised before the 2-minute check still stamps the
            // failure-handling time.
            bool ultimaConsultaFoiNoPeriodoLiberado = true;

            try
            {
                // Verifica se a tabela REPLICACAO_CFWIN no PFWin possui os campos necessários
                if (!SQLUtil.VerificarExistenciaCampoTabelaPFWin("REPLICACAO_CFWIN", "CLASSE_PESSOA"))
                {
                    throw new Exception("Sua versão do PFWin não contém as tabelas necessárias para o funcionamento da replicação de dados. Atualize a versão.");
                }

                // Points Sistema.Sessao at this connection; caixa works on the same session.
                Sistema.ConfigurarSessao(conexao);
                sessao = Sistema.Sessao;
                caixa.Sessao = sessao;
                registroConexaoAtual = new Registro();
                registroConexaoAtual.CarregarDadosCertificado(Registro.ObterRegistroBancoDados(sessao));
                registroConexaoMaisRecente = registroConexaoAtual;

                // A forbidding certificate situation aborts the pass; the catch stores the message
                // on the status row.
                if (pararReplicadorPorSituacao(registroConexaoAtual.Situacao))
                {
                    throw new Exception(string.Format("Erro ao obter o registro da conexão {0}; Situação do certificado: {1} ({2}).", conexao.Apelido, registroConexaoAtual.MensagemSituacao, registroConexaoAtual.Situacao));
                }

                ReplicacaoStatus replicacao = null;
                ITransaction trans = null;

                // Tenta 3 vezes a consulta de registros na tabela REPLICACAO_STATUS. Isso é necessário nessa estrutura em que uma mesma máquina pode usar mais de um serviço Replicador simultaneamente no mesmo banco de dados.
                int numTentativasConsulta = 0;
                Exception excConsulta = null;

                // Up to three attempts. From the second attempt on, the connection and session are
                // closed, a new session is configured and caixa is pointed at it. After three
                // failures the last exception is thrown.
                do
                {
                    excConsulta = null;
                    numTentativasConsulta++;

                    try
                    {
                        if (numTentativasConsulta > 1)
                        {
                            sessao.Connection.Close();
                            sessao.Close();

                            // Reconfigura a sessão 
                            Sistema.ConfigurarSessao(conexao);

                            sessao = Sistema.Sessao;
                            caixa.Sessao = sessao;
                        }

                        DAO.LimparSessaoAcessoBancoDados(sessao);
                        trans = sessao.BeginTransaction();
                        replicacao = sessao.CreateCriteria<ReplicacaoStatus>().SetMaxResults(1).UniqueResult<ReplicacaoStatus>();
                    }
                    catch (Exception ex)
                    {
                        excConsulta = ex;
                        Util.GerarLog(TiposLog.Replicacao, string.Format("ERRO AO CONSULTAR STATUS DO REPLICADOR (R->C) (TENTATIVA {0}): {1}", numTentativasConsulta, Util.GetExceptionDetails(ex)));
                    }
                } while (numTentativasConsulta < 3 && excConsulta != null);

                if (excConsulta != null)
                    throw excConsulta;

                // Logs which attempt finally succeeded.
                if (numTentativasConsulta > 1)
                {
                    Util.GerarLog(TiposLog.Replicacao, string.Format("Consulta funcionou na tentativa número {0} (R->C).", numTentativasConsulta));
                }

                // Without a status row nothing is replicated; only the cleanup of old resolved
                // failures runs.
                if (replicacao != null)
                {
                    // True means the row is free to claim. The call may block for up to 10 minutes
                    // when the row reads "1".
                    if (validarReplicacaoOcupada(replicacao, sessao, forcada))
                    {
                        if (RecalculosEstoqueTanquePendentes == null)
                        {
                            RecalculosEstoqueTanquePendentes = new List<ParametrosRecalculoEstoqueTanque>();
                        }
                        else
                        {
                            RecalculosEstoqueTanquePendentes.Clear();
                        }

                        // 2018-04-05 (Defeito #1621) O cálculo da posição de crédito dos clientes é feita ao final, semelhante ao que acontece com a base de cálculo de estoque dos tanques.
                        if (ListaIdsClientesRecalcularPosicaoCredito == null)
                        {
                            ListaIdsClientesRecalcularPosicaoCredito = new List<int>();
                        }
                        else
                        {
                            ListaIdsClientesRecalcularPosicaoCredito.Clear();
                        }

                        // The claim is committed before any slow work, so other processes see the
                        // pass as running.
                        replicacao.DataHoraInicioUltimaReplicacao = DateTime.Now;
                        replicacao.Status = "1";
                        replicacao.MensagemErro = string.Empty;
                        sessao.Update(replicacao);
                        trans.Commit();

                        // retorna sempre todos os registros com erro e registros do replicacao_cfwin com ID maior (ou igual) a tabela replicacao_status

                        List<int> idsReplicacoesTratadas = null;
                        List<int> idsReplicacoesComDeleteOperation = null;
                        List<int> idsReplicacoesComFalhaDependenciaDesatendida = null;

                        ultimaConsultaFoiNoPeriodoLiberado = true;
                        // Example: failures handled 1.5 minutes ago give 1.5, so a non-forced pass
                        // skips failure handling and the three ID lists stay null. A forced pass,
                        // a value of 2 or more, or a value of 0 or less (clock set back) lets it
                        // run. MinValue gives a huge value.
                        double totMinutosUltimoTratamentoFalhas = DateTime.Now.Subtract(dataHoraUltimoTratamentoFalhasReplicacao).TotalMinutes;
                        if (!forcada && totMinutosUltimoTratamentoFalhas > 0 && totMinutosUltimoTratamentoFalhas < 2)
                        {
                            ultimaConsultaFoiNoPeriodoLiberado = false;
                        }

                        if (ultimaConsultaFoiNoPeriodoLiberado)
                        {
                            // Fills the lists of failed task IDs to retry, of those with delete
                            // operations and of those with unmet dependencies. All three are
                            // passed to the fetch below.
                            Melnorel.RenlaZa.Business.ReplicacaoFalha.RecuperarIdsTarefasReplicacaoComFalhas(Caixa.Sessao, SentidosReplicacao.Caixa_Retaguarda,
                                500, ref idsReplicacoesTratadas, ref idsReplicacoesComDeleteOperation, 
                                ref idsReplicacoesComFalhaDependenciaDesatendida);
                        }
                        else if (Sistema.GerarLogsAdicionais)
                        {
                            Util.GerarLog(TiposLog.Replicacao, "Não vai tratar as falhas de replicação agora, pois já tratou há menos de 2 minutos (sentido R->C)");
                        }

                        // Batch size passed to the back-office fetch.
                        int qtdRegs = 1000; // por algum motivo, o HTTP trava com uma quantidade grande de dados
                        string sqlReceberRegistrosParaReplicar;
                        string filtroSelecaoTabelasReplicacaoRetaguarda;

                        sqlReceberRegistrosParaReplicar = @"SELECT replicacao_cfwin_id, tabela, operacao, chave_primaria FROM replicacao_cfwin";
                        // Builds the company filter. With own company 5, customer company 1 and
                        // account company 5 it gives "(empresa_id=5 OR (empresa_id=1 AND
                        // (operacao='D' OR classe_pessoa IN ('1', '2', '4')) AND tabela IN
                        // ('PESSOA',...,'EMAIL')))". When both other companies equal the own one
                        // it is just "(empresa_id=5)".
                        filtroSelecaoTabelasReplicacaoRetaguarda = string.Format(
                            @"(empresa_id={0}" + (registroConexaoAtual.ObterIdEmpresaClientes() == registroConexaoAtual.IdEmpresa ? string.Empty : " OR (empresa_id={1} AND (operacao='D' OR classe_pessoa IN ('1', '2', '4')) AND tabela IN ({2}))") + 
                            (registroConexaoAtual.ObterIdEmpresaContasCorrentes() == registroConexaoAtual.IdEmpresa ? string.Empty : " OR (empresa_id={3} AND tabela IN ({4}))") + ")",
                            registroConexaoAtual.IdEmpresa, registroConexaoAtual.ObterIdEmpresaClientes(), nomesTabelasVinculadasPessoa, 
                            registroConexaoAtual.ObterIdEmpresaContasCorrentes(), nomesTabelasVinculadasContaCorrente);

                        if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Iniciando consulta de replicações pendentes e/ou com falha (sentido R->C)");

                        jaExisteReplicacaoAndamento = true; // Essa flag é para não relançar a exceção ocorrida durante a consulta na retaguarda
                        List<int> listIdsTarefasDeadlock;
                        List<int> listIdsTarefasInexistentesRecuperacaoDadosFalhas;
                        List<ReplicacaoFalha> listFalhasDeadlockVazias;

                        // Reads the pending tasks from UltimoIdReplicadoOrigemPF on, plus the
                        // listed failure IDs. It also reports deadlock task IDs, failure IDs whose
                        // task no longer exists, and deadlock failures whose data has now been
                        // read.
                        DataSet dadosSqlReceberRegistrosParaReplicarRetaguardaCaixa = ComunicacaoRetaguarda.ObterItensReplicacao(sqlReceberRegistrosParaReplicar, 
                            filtroSelecaoTabelasReplicacaoRetaguarda, qtdRegs, replicacao.UltimoIdReplicadoOrigemPF, idsReplicacoesTratadas, 
                            idsReplicacoesComDeleteOperation, idsReplicacoesComFalhaDependenciaDesatendida, 
                            out listIdsTarefasDeadlock, out listIdsTarefasInexistentesRecuperacaoDadosFalhas, out listFalhasDeadlockVazias);

                        // Cleared once the fetch returns, so later exceptions are rethrown again.
                        jaExisteReplicacaoAndamento = false;

                        if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Terminou consulta de replicações pendentes e/ou com falha (sentido R->C)");

                        // These three lists are applied to the local failure records before any
                        // task is processed.
                        if (!Util.IsNullOrEmpty(listIdsTarefasDeadlock))
                        {
                            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, string.Concat("Registrando possíveis falhas de replicação geradas por 'deadlock' (sentido R->C) - Qtd: ", listIdsTarefasDeadlock.Count.ToString(), " - IDs das tarefas: ", string.Join(",", listIdsTarefasDeadlock)));
                            Melnorel.RenlaZa.Business.ReplicacaoFalha.RegistrarFalhasDeadlockPFWin(sessao, replicacao, listIdsTarefasDeadlock);
                        }

                        if (!Util.IsNullOrEmpty(listIdsTarefasInexistentesRecuperacaoDadosFalhas))
                        {
                            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Descartando falhas de replicação 'deadlock' referentes a tarefas inexistentes (sentido R->C)");
                            Melnorel.RenlaZa.Business.ReplicacaoFalha.DescartarFalhasDeadlockPFWin(sessao, replicacao, listIdsTarefasInexistentesRecuperacaoDadosFalhas);
                        }

                        if (!Util.IsNullOrEmpty(listFalhasDeadlockVazias))
                        {
                            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Preenchendo dados das tarefas nas falhas de replicação 'deadlock' que foram agora consultadas com sucesso (sentido R->C)");
                            Melnorel.RenlaZa.Business.ReplicacaoFalha.PreencherDadosTarefasFalhas(sessao, listFalhasDeadlockVazias);
                        }

                        // Tables[0] holds pending and failed tasks and the optional Tables[1] the
                        // deadlock ones. Either one being non-empty starts processing.
                        if (!Util.IsEmpty(dadosSqlReceberRegistrosParaReplicarRetaguardaCaixa))
                        {
                            //NOTA: a princípio deveria testar apenas se a primeira tabela é vazia, mas não há
                            //      problema em testar a segunda, dessa maneira evitamos travamentos.
                            if (!Util.IsEmpty(dadosSqlReceberRegistrosParaReplicarRetaguardaCaixa.Tables[0]) || 
                                (dadosSqlReceberRegistrosParaReplicarRetaguardaCaixa.Tables.Count > 1 && !Util.IsEmpty(dadosSqlReceberRegistrosParaReplicarRetaguardaCaixa.Tables[1])))
                            {
                                if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, string.Format("Existem {0} tarefas de replicação pendentes e/ou com falha (sentido R->C)", dadosSqlReceberRegistrosParaReplicarRetaguardaCaixa.Tables[0].Rows.Count));

                                if (Sistema.GerarLogsAdicionais && dadosSqlReceberRegistrosParaReplicarRetaguardaCaixa.Tables.Count > 1 && !Util.IsNullOrEmpty(dadosSqlReceberRegistrosParaReplicarRetaguardaCaixa.Tables[1].Rows))
                                {
                                    Util.GerarLog(TiposLog.Replicacao, string.Format("Existem {0} tarefas de replicação com falha de tipo 'Deadlock' (sentido R->C)", dadosSqlReceberRegistrosParaReplicarRetaguardaCaixa.Tables[1].Rows.Count));
                                }

                                if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Obtendo instruções para replicações pendentes e/ou com falha (sentido R->C)");
                                // Turns each task table into data queries; the second set is built
                                // only when the deadlock table exists.
                                string instrucoes01 = retaguarda.ObterInstrucoes(dadosSqlReceberRegistrosParaReplicarRetaguardaCaixa.Tables[0]);

                                string instrucoes02 = null;
                                if (dadosSqlReceberRegistrosParaReplicarRetaguardaCaixa.Tables.Count > 1) 
                                {
                                    instrucoes02 = retaguarda.ObterInstrucoes(dadosSqlReceberRegistrosParaReplicarRetaguardaCaixa.Tables[1]);
                                }

                                if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Obtendo dados para replicações pendentes e/ou com falha (sentido R->C)");
                                jaExisteReplicacaoAndamento = true; // Essa flag é para não relançar a exceção ocorrida durante a consulta na retaguarda

                                DataSet dados;
                                // Sends one query set, or both when the deadlock tasks produced
                                // their own.
                                if (instrucoes02.IsNullOrTrimEmpty())
                                {
                                    dados = ComunicacaoRetaguarda.ObterDados(instrucoes01);
                                }
                                else
                                {
                                    dados = ComunicacaoRetaguarda.ObterDados(instrucoes01, instrucoes02);
                                }

                                jaExisteReplicacaoAndamento = false;

                                if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Processando replicações pendentes e/ou com falha (sentido R->C)");

                                // Mescla os dados da segunda tabela vinda da conexão (se a segunda tabela existir)
                                if (dadosSqlReceberRegistrosParaReplicarRetaguardaCaixa.Tables.Count > 1)
                                {
                                    // Deadlock rows are merged into the first table and the second
                                    // is removed, so caixa.Processar receives a single task list
                                    // matching the fetched data.
                                    dadosSqlReceberRegistrosParaReplicarRetaguardaCaixa.Tables[0].Merge(dadosSqlReceberRegistrosParaReplicarRetaguardaCaixa.Tables[1]);
                                    dadosSqlReceberRegistrosParaReplicarRetaguardaCaixa.Tables.RemoveAt(1);
                                }

                                // Receives the connection, the fetched data, the merged task list
                                // and the status row.
                                caixa.Processar(conexao, dados, dadosSqlReceberRegistrosParaReplicarRetaguardaCaixa.Tables[0], replicacao);

                                if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Concluiu processamento das replicações pendentes e/ou com falha (sentido R->C)");

                                // 2019-09-05 (Defeito #1866): Vai atualizar a sessão aqui, pois alguns recursos de sistema gravam dados na tabela INFO_GERAL_SISTEMA com outras sessões (sessões estas que estariam invalidando os objetos se atualizadas antes).
                                sessao = conexao.Sessao;
                            }
                            else
                            {
                                if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Não existem replicações pendentes e/ou com falha (sentido R->C)");
                            }
                        }
                        else
                        {
                            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Não existem replicações pendentes e/ou com falha (sentido R->C)");
                        }

                        // The stamp moves only when failures were actually handled this time, so a
                        // skipped pass does not extend the 2-minute wait.
                        if (ultimaConsultaFoiNoPeriodoLiberado)
                        {
                            dataHoraUltimoTratamentoFalhasReplicacao = DateTime.Now;
                        }

                        // Closing transaction: the status goes back to "0", the completion time is
                        // set, and every listed customer's credit position is recomputed in the
                        // same commit.
                        DAO.LimparSessaoAcessoBancoDados(sessao);
                        trans = sessao.BeginTransaction();
                        replicacao.Status = "0";
                        replicacao.DataHoraConclusaoUltimaReplicacao = DateTime.Now;
                        sessao.Update(replicacao);

                        // agora que toda a replicação R->C terminou, recalcula a posição de crédito dos clientes
                        if (!Util.IsNullOrEmpty(ListaIdsClientesRecalcularPosicaoCredito))
                        {
                            foreach (int idCliente in ListaIdsClientesRecalcularPosicaoCredito)
                            {
                                Cliente.AtualizarPosicaoCreditoCliente(idCliente, true);
                            }
                        }

                        trans.Commit();

                        // 2018-04-06 (Ticket 177154) Melhorado o tratamento de recálculo de base de cálculo de estoque dos tanques
                        foreach (ParametrosRecalculoEstoqueTanque pars in RecalculosEstoqueTanquePendentes)
                        {
                            // Each tank is recalculated after the commit. An error is logged and
                            // the remaining tanks still run.
                            try
                            {
                                EstoqueTanqueCombustivel.RecalcularBaseCalculoEstoqueTanque(null, pars.DataMovimento, pars.Turno, pars.Tanque, pars.Motivo, true);
                            }
                            catch (Exception ex)
                            {
                                Util.GerarLog(TiposLog.Replicacao, string.Concat("Erro no recálculo de estoque do tanque ", pars.Tanque == null ? "NULL" : pars.Tanque.Id.ToString(), ": ", Util.GetExceptionDetails(ex)));
                            }
                        }
                    }
                    else
                    {
                        // Se a replicação está ocupada
                        if (trans != null && trans.IsActive)
                        {
                            trans.Rollback();
                        }

                        ignorarTratamentoExcecao = true;

                        throw new Exception(string.Format("Já existe uma replicação em andamento para a conexão '{0}'.", conexao.Apelido));
                    }
                }

                // Reached both on success and when no status row exists; it runs at most once
                // every 30 minutes.
                tratarExclusaoFalhasReplicacaoResolvidasAntigas(sessao);
            }
            catch (Exception ex)
            {
                // Even a failed pass stamps the time, so failure handling waits 2 minutes before
                // it is tried again.
                if (ultimaConsultaFoiNoPeriodoLiberado)
                {
                    dataHoraUltimoTratamentoFalhasReplicacao = DateTime.Now;
                }

                // Registra o erro no Log do replicador
                string s = @"ERRO: " + ex.GetType().ToString() + " - " + ex.GetExceptionDetails() + "\r\nStackTrace:\r\n" + (ex.StackTrace != null ? ex.StackTrace : "NULL");
                // Written both to the replication log and to the system event register.
                Util.GerarLog(TiposLog.Replicacao, s);
                Sistema.RegistrarEvento(TipoRegistroEvento.Erro, s);

                // Indica a exceção que ocorreu
                exc = ex;
            }

            // Stores the error on the status row (unless the row is busy) and closes what this
            // pass opened.
            TratarExcecaoFinalizarConexao(ref exc, sessao, ref conexao, deveFecharConexao, deveFecharSessao, ignorarTratamentoExcecao);

            registroConexaoAtual = null;

            // Não relança a exceção quando ela ocorreu durante a consulta de dados na retaguarda
            if (exc != null && !jaExisteReplicacaoAndamento)
                throw exc;
        }

        /// <summary>
        /// Sends local changes to the back office. Like the opposite pass, it claims the status
        /// row. It then reloads parameters if they changed, handles the nozzle totalizers, reads
        /// local pending and failed tasks after UltimoIdReplicadoOrigemCF and hands them to
        /// retaguarda.Processar. The closing transaction copies the back-office IDs gathered in the
        /// association maps into the local records. Every exception is rethrown after cleanup.
        /// </summary>
        private static void replicarDeCaixaParaRetaguarda(ConexaoBancoDados conexao, bool forcada)
        {
            bool deveFecharSessao = !forcada && (conexao.Sessao == null || !conexao.Sessao.IsOpen);
            bool deveFecharConexao = !forcada && (conexao == null || conexao.DbConnection == null || conexao.DbConnection.State == System.Data.ConnectionState.Closed);

            ISession sessao = null;
            mensagemReplicador = string.Empty; // limpa o retorno da conexão
            Exception exc = null;

            bool ignorarTratamentoExcecao = false;
            try
            {
                Sistema.ConfigurarSessao(conexao);
                sessao = Sistema.Sessao;
                caixa.Sessao = sessao;
                registroConexaoAtual = new Registro();
                registroConexaoAtual.CarregarDadosCertificado(Registro.ObterRegistroBancoDados(sessao));
                registroConexaoMaisRecente = registroConexaoAtual;

                if (pararReplicadorPorSituacao(registroConexaoAtual.Situacao))
                {
                    throw new Exception(string.Format("Erro ao obter o registro da conexão {0}; Situação do certificado: {1} ({2}).", conexao.Apelido, registroConexaoAtual.MensagemSituacao, registroConexaoAtual.Situacao));
                }

                ReplicacaoStatus replicacao = null;
                ITransaction trans = null;

                // Tenta 3 vezes a consulta de registros na tabela REPLICACAO_STATUS. Isso é necessário nessa estrutura em que uma mesma máquina pode usar mais de um serviço Replicador simultaneamente no mesmo banco de dados.
                int numTentativasConsulta = 0;
                Exception excConsulta = null;

                do
                {
                    excConsulta = null;
                    numTentativasConsulta++;

                    try
                    {
                        if (numTentativasConsulta > 1)
                        {
                            sessao.Connection.Close();
                            sessao.Close();

                            // Reconfigura a sessão 
                            Sistema.ConfigurarSessao(conexao);

                            sessao = Sistema.Sessao;

                            caixa.Sessao = sessao;
                        }

                        DAO.LimparSessaoAcessoBancoDados(sessao);
                        trans = sessao.BeginTransaction();
                        replicacao = sessao.CreateCriteria<ReplicacaoStatus>().SetMaxResults(1).UniqueResult<ReplicacaoStatus>();
                    }
                    catch (Exception ex)
                    {
                        excConsulta = ex;
                        Util.GerarLog(TiposLog.Replicacao, string.Format("ERRO AO CONSULTAR STATUS DO REPLICADOR (C->R) (TENTATIVA {0}): {1}", numTentativasConsulta, Util.GetExceptionDetails(ex)));
                    }
                } while (numTentativasConsulta < 3 && excConsulta != null);

                if (excConsulta != null)
                    throw excConsulta;

                if (numTentativasConsulta > 1)
                {
                    Util.GerarLog(TiposLog.Replicacao, string.Format("Consulta funcionou na tentativa número {0} (C->R).", numTentativasConsulta));
                }

                if (replicacao != null)
                {
                    if (validarReplicacaoOcupada(replicacao, sessao, forcada))
                    {
                        // atualiza status da replicação        
                        replicacao.DataHoraInicioUltimaReplicacao = DateTime.Now;
                        replicacao.Status = "1";
                        replicacao.MensagemErro = string.Empty;
                        sessao.Update(replicacao);
                        trans.Commit();

                        if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Obtendo parâmetros do sistema");
                        // Reloads profiles only when the stored parameter stamp has changed since
                        // this connection last read it.
                        atualizarLeituraParametrosSistema();

                        if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Iniciando consulta de replicações pendentes e/ou com falha (sentido C->R)");

                        // Adicionado em 2016-06-09
                        // Trata a replicação dos encerrantes dos bicos
                        if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Verificando necessidade de replicação dos encerrantes dos bicos (sentido C->R)");
                        // The forced flag is passed on; this runs before the other tasks are read.
                        caixa.TratarReplicacaoEncerrantesBicos(forcada);

                        // Agora consulta as demais replicações de dados de Caixa para Retaguarda...
                        if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Consultando demais replicações pendentes e/ou com falha (sentido C->R)");
                        // Local tasks newer than UltimoIdReplicadoOrigemCF, plus those with
                        // failures.
                        List<TarefaReplicacao> lista = Melnorel.RenlaZa.Business.TarefaReplicacao.RecuperarReplicacoesPendentesEComFalha_OrigemCaixa(sessao, replicacao.UltimoIdReplicadoOrigemCF);
                        if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Terminou consulta de replicações pendentes e/ou com falha (sentido C->R)");

                        // Define a tabela para relacionar os IDs dos cheques replicados e os IDs no banco da retaguarda
                        if (AssociacaoIdsChequesReplicados == null)
                        {
                            AssociacaoIdsChequesReplicados = new Dictionary<int, int>();
                        }
                        else
                        {
                            AssociacaoIdsChequesReplicados.Clear();
                        }

                        // Define a tabela para relacionar os IDs das notas a prazo e os IDs no banco da retaguarda
                        if (AssociacaoIdsNotasPrazoReplicadas == null)
                        {
                            AssociacaoIdsNotasPrazoReplicadas = new Dictionary<int, int>();
                        }
                        else
                        {
                            AssociacaoIdsNotasPrazoReplicadas.Clear();
                        }

                        // Define a tabela para relacionar os IDs dos haveres/adiantamentos e os IDs no banco da retaguarda
                        if (AssociacaoIdsHaverAdiantamentosReplicados == null)
                        {
                            AssociacaoIdsHaverAdiantamentosReplicados = new Dictionary<int, int>();
                        }
                        else
                        {
                            AssociacaoIdsHaverAdiantamentosReplicados.Clear();
                        }

                        // Define a tabela para relacionar os IDs das cartas-frete e os IDs no banco da retaguarda
                        if (AssociacaoIdsCartasFreteReplicados == null)
                        {
                            AssociacaoIdsCartasFreteReplicados = new Dictionary<int, int>();
                        }
                        else
                        {
                            AssociacaoIdsCartasFreteReplicados.Clear();
                        }

                        // Define a tabela para relacionar os IDs das medições físicas dos tanques e os IDs no banco da retaguarda
                        if (AssociacaoIdsMedicoesFisicasReplicados == null)
                        {
                            AssociacaoIdsMedicoesFisicasReplicados = new Dictionary<int, int>();
                        }
                        else
                        {
                            AssociacaoIdsMedicoesFisicasReplicados.Clear();
                        }

                        // Define a tabela para relacionar os IDs dos cheques emitidos e os IDs no banco da retaguarda
                        if (AssociacaoIdsChequesEmitidosReplicados == null)
                        {
                            AssociacaoIdsChequesEmitidosReplicados = new Dictionary<int, int>();
                        }
                        else
                        {
                            AssociacaoIdsChequesEmitidosReplicados.Clear();
                        }

                        // Define a tabela para relacionar os IDs das transferências de estoques pelo PDV Desktop e os IDs no banco da retaguarda
                        if (AssociacaoIdsTransferenciasEstoqueReplicadas == null)
                        {
                            AssociacaoIdsTransferenciasEstoqueReplicadas = new Dictionary<int, int>();
                        }
                        else
                        {
                            AssociacaoIdsTransferenciasEstoqueReplicadas.Clear();
                        }

                        // Even with no tasks, the closing transaction below still runs and
                        // releases the row.
                        if (lista.IsNullOrEmpty())
                        {
                            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Não existem replicações pendentes e/ou com falha (sentido C->R)");
                        }
                        else
                        {
                            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, string.Format("Existem {0} tarefas de replicação pendentes e/ou com falha (sentido C->R)", lista.Count));
                            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Obtendo instruções para replicações pendentes e/ou com falha (sentido C->R)");

                            // Tasks become criteria, criteria become groups of local data, and
                            // retaguarda.Processar sends the groups, also receiving the task list
                            // and the status row. Entries added to the association maps during
                            // this call chain are applied below.
                            List<CriteriaTabelaReplicacao> lstCriterios = caixa.ObterInstrucoes(lista);

                            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Obtendo dados para replicações pendentes e/ou com falha (sentido C->R)");

                            List<AgrupamentoReplicacoes> grupos = caixa.ObterDados(lstCriterios);

                            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Processando replicações pendentes e/ou com falha (sentido C->R)");

                            retaguarda.Processar(grupos, lista, replicacao);

                            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Concluiu processamento das replicações pendentes e/ou com falha (sentido C->R)");
                        }

                        // One commit releases the row and writes the back-office IDs onto local
                        // records.
                        DAO.LimparSessaoAcessoBancoDados(sessao);
                        trans = sessao.BeginTransaction();
                        replicacao.Status = "0";
                        replicacao.DataHoraConclusaoUltimaReplicacao = DateTime.Now;
                        sessao.Update(replicacao);

                        // 2012-08-28: Trata a atualização dos IDs de clientes, cheques, notas a prazo e haveres/adiantamentos da
                        //             Retaguarda nos registros respectivos do aplicativo de Caixa.
                        if (!Util.IsNullOrEmpty(AssociacaoIdsChequesReplicados))
                        {
                            // The key is the local ID and the value the back-office ID. The pair
                            // (42, 9876) loads cheque 42 and sets its PFWinId to 9876; a cheque
                            // that is not found is skipped.
                            foreach (KeyValuePair<int, int> kv in AssociacaoIdsChequesReplicados)
                            {
                                Cheque cheque = sessao.CreateCriteria<Cheque>().Add(Restrictions.IdEq(kv.Key)).UniqueResult<Cheque>();
                                if (cheque != null)
                                {
                                    cheque.PFWinId = kv.Value;
                                    sessao.Update(cheque);
                                }
                            }
                        }

                        if (!Util.IsNullOrEmpty(AssociacaoIdsCartasFreteReplicados))
                        {
                            foreach (KeyValuePair<int, int> kv in AssociacaoIdsCartasFreteReplicados)
                            {
                                CartaFrete cartaFrete = sessao.CreateCriteria<CartaFrete>().Add(Restrictions.IdEq(kv.Key)).UniqueResult<CartaFrete>();
                                if (cartaFrete != null)
                                {
                                    cartaFrete.PFWinId = kv.Value;
                                    sessao.Update(cartaFrete);
                                }
                            }
                        }

                        if (!Util.IsNullOrEmpty(AssociacaoIdsNotasPrazoReplicadas))
                        {
                            foreach (KeyValuePair<int, int> kv in AssociacaoIdsNotasPrazoReplicadas)
                            {
                                Requisicao requisicao = sessao.CreateCriteria<Requisicao>().Add(Restrictions.IdEq(kv.Key)).UniqueResult<Requisicao>();
                                if (requisicao != null)
                                {
                                    requisicao.PFWinId = kv.Value;
                                    sessao.Update(requisicao);

                                    // The note's installments get the same back-office ID in
                                    // RequisicaoPFWinId.
                                    if (!requisicao.Parcelas.IsNullOrEmpty())
                                    {
                                        foreach (ParcelaCrediario parcela in requisicao.Parcelas)
                                        {
                                            parcela.RequisicaoPFWinId = kv.Value;
                                            sessao.Update(parcela);
                                        }
                                    }
                                }
                            }
                        }

                        if (!Util.IsNullOrEmpty(AssociacaoIdsHaverAdiantamentosReplicados))
                        {
                            foreach (KeyValuePair<int, int> kv in AssociacaoIdsHaverAdiantamentosReplicados)
                            {
                                HaverAdiantamento haverAdiantamento = sessao.CreateCriteria<HaverAdiantamento>().Add(Restrictions.IdEq(kv.Key)).UniqueResult<HaverAdiantamento>();
                                if (haverAdiantamento != null)
                                {
                                    haverAdiantamento.ColocarNaFilaReplicacao = false; // 2016-08-04 (Av. 843): Evita que o Replicador envie às cegas o estorno dos Haveres/Adiantamentos que estavam aguardando pagamento e sofreram estorno enquanto o Replicador estava OFF.
                                    haverAdiantamento.PFWinId = kv.Value;
                                    sessao.Update(haverAdiantamento);
                                }
                            }
                        }

                        if (!Util.IsNullOrEmpty(AssociacaoIdsMedicoesFisicasReplicados))
                        {
                            foreach (KeyValuePair<int, int> kv in AssociacaoIdsMedicoesFisicasReplicados)
                            {
                                MedicaoFisica medicaoFisica = sessao.CreateCriteria<MedicaoFisica>().Add(Restrictions.IdEq(kv.Key)).UniqueResult<MedicaoFisica>();
                                if (medicaoFisica != null)
                                {
                                    medicaoFisica.PFWinId = kv.Value;
                                    sessao.Update(medicaoFisica);
                                }
                            }
                        }

                        if (!Util.IsNullOrEmpty(AssociacaoIdsChequesEmitidosReplicados))
                        {
                            foreach (KeyValuePair<int, int> kv in AssociacaoIdsChequesEmitidosReplicados)
                            {
                                ChequeEmitido cheque = sessao.CreateCriteria<ChequeEmitido>().Add(Restrictions.IdEq(kv.Key)).UniqueResult<ChequeEmitido>();
                                if (cheque != null)
                                {
                                    cheque.PFWinId = kv.Value;
                                    sessao.Update(cheque);
                                }
                            }
                        }

                        if (!Util.IsNullOrEmpty(AssociacaoIdsTransferenciasEstoqueReplicadas))
                        {
                            foreach (KeyValuePair<int, int> kv in AssociacaoIdsTransferenciasEstoqueReplicadas)
                            {
                                TransferenciaLocalEstoque transferencia = sessao.CreateCriteria<TransferenciaLocalEstoque>().Add(Restrictions.IdEq(kv.Key)).UniqueResult<TransferenciaLocalEstoque>();
                                if (transferencia != null)
                                {
                                    transferencia.PFWinId = kv.Value;
                                    sessao.Update(transferencia);
                                }
                            }
                        }

                        // If any of these updates throws, the catch stores the error on the status
                        // row through the cleanup.
                        trans.Commit();
                    }
                    else
                    {
                        // Se a replicação está ocupada
                        if (trans != null && trans.IsActive)
                        {
                            trans.Rollback();
                        }

                        // Keeps the cleanup from resetting a row that another run holds.
                        ignorarTratamentoExcecao = true;

                        throw new Exception(string.Format("Já existe uma replicação em andamento para a conexão '{0}'.", conexao.Apelido));
                    }
                }

                tratarExclusaoFalhasReplicacaoResolvidasAntigas(sessao);
            }
            catch (Exception ex)
            {
                string s = "ERRO: " + ex.GetType().ToString() + " - " + Util.GetExceptionDetails(ex) + "\r\nStackTrace:\r\n" + (ex.StackTrace != null ? ex.StackTrace : "NULL");

                // Configuration errors carry PotentialReasons. They are appended one per line
                // after "->", or as NULL when there are none.
                if (ex is FluentNHibernate.Cfg.FluentConfigurationException)
                {
                    string m = "Potential Reasons: ";

                    if (Util.IsNullOrEmpty(((FluentNHibernate.Cfg.FluentConfigurationException)ex).PotentialReasons))
                    {
                        m += "NULL";
                    }
                    else
                    {
                        m += string.Join("\r\n->", ((FluentNHibernate.Cfg.FluentConfigurationException)ex).PotentialReasons);
                    }

                    s += "\r\n\r\n" + m;
                }

                Util.GerarLog(TiposLog.Replicacao, s);
                Sistema.RegistrarEvento(TipoRegistroEvento.Erro, s);
                exc = ex;
            }

            // Same cleanup as the opposite pass; here the exception is always rethrown afterwards.
            TratarExcecaoFinalizarConexao(ref exc, sessao, ref conexao, deveFecharConexao, deveFecharSessao, ignorarTratamentoExcecao);

            registroConexaoAtual = null;

            if (exc != null)
                throw exc;
        }

        /// <summary>
        /// Reloads profiles into memory when the stored parameter stamp, read as dd/MM/yyyy
        /// HH:mm:ss, is newer than the stamp recorded for this connection, or when no stamp has
        /// been recorded yet. Example: stored 14:00 against recorded 13:00 reloads and records
        /// 14:00; stored 13:00 against recorded 14:00 does nothing.
        /// </summary>
        private static void atualizarLeituraParametrosSistema()
        {
            // Atualiza os parâmetros de sistema do Replicador, caso esteja fora da data e ainda não tenha sido feito a leitura
            string ultimaAtualizacaoParametros = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.DataHoraUltimaAlteracaoParametrosSistema);
            DateTime dataHoraUltimaAtualizacaoParametros = DateTime.MinValue;
            // An unparsable or empty stored value leaves MinValue.
            DateTime.TryParseExact(ultimaAtualizacaoParametros, "dd/MM/yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out dataHoraUltimaAtualizacaoParametros);

            DateTime dataHoraUltimaAtualizacaoParametrosLidaPeloReplicador = DateTime.MinValue;
            if (dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados != null && dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados.ContainsKey(IdConexaoBancoDadosExecutandoReplicacao))
            {
                dataHoraUltimaAtualizacaoParametrosLidaPeloReplicador = dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados[IdConexaoBancoDadosExecutandoReplicacao];
            }

            //2017-08-14 Vou carregar novamente os parametros sempre que a leitura acontecer, pois se estes não existirem, vai gerar um erro de replicação
            if (dataHoraUltimaAtualizacaoParametros > dataHoraUltimaAtualizacaoParametrosLidaPeloReplicador || dataHoraUltimaAtualizacaoParametrosLidaPeloReplicador == DateTime.MinValue)
            {
                Perfil.RecarregarConteudoPerfisMemoria(0, IdConexaoBancoDadosExecutandoReplicacao);

                dataHoraUltimaAtualizacaoParametrosLidaPeloReplicador = dataHoraUltimaAtualizacaoParametros;

                // When the stored stamp cannot be read, the current time is recorded, so only a
                // later, valid and newer stamp causes another reload.
                if (dataHoraUltimaAtualizacaoParametrosLidaPeloReplicador == DateTime.MinValue)
                {
                    dataHoraUltimaAtualizacaoParametrosLidaPeloReplicador = DateTime.Now;
                }

                if (dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados == null)
                {
                    dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados = new Dictionary<int, DateTime>();
                }

                if (dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados.ContainsKey(IdConexaoBancoDadosExecutandoReplicacao))
                {
                    dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados[IdConexaoBancoDadosExecutandoReplicacao] = dataHoraUltimaAtualizacaoParametrosLidaPeloReplicador;
                }
                else
                {
                    dataHoraAtualizacaoParametrosLidosPorIDConexaoBancoDados.Add(IdConexaoBancoDadosExecutandoReplicacao, dataHoraUltimaAtualizacaoParametrosLidaPeloReplicador);
                }
            }
        }

        /// <summary>
        /// Records the error on the status row without closing anything.
        /// </summary>
        public static void TratarExcecao(ref Exception excecao, ISession sessao)
        {
            ConexaoBancoDados conexao = null;
            TratarExcecaoFinalizarConexao(ref excecao, sessao, ref conexao, false, false, false);
        }

        /// <summary>
        /// When there is an error and a session, and the row does not belong to another run, it
        /// sets the status row back to "0". It stores the error details cut by Util.SubstringEx to
        /// 500, then closes the session and connection as requested.
        /// </summary>
        public static void TratarExcecaoFinalizarConexao(ref Exception excecao, ISession sessao, ref ConexaoBancoDados conexao, bool fecharConexao, bool fecharSessao, bool jaExisteReplicacaoAndamento)
        {
            try
            {
                if (excecao != null && sessao != null && !jaExisteReplicacaoAndamento)
                {
                    DAO.LimparSessaoAcessoBancoDados(sessao);
                    ITransaction trans = sessao.BeginTransaction();
                    ReplicacaoStatus rs = sessao.CreateCriteria<ReplicacaoStatus>().SetMaxResults(1).UniqueResult<ReplicacaoStatus>();
                    if (rs != null)
                    {
                        rs.Status = "0";
                        rs.MensagemErro = Util.SubstringEx(Util.GetExceptionDetails(excecao), 500);
                        sessao.Update(rs);
                        trans.Commit();
                    }
                }
                // A request to close the connection also closes the session.
                if (sessao != null && (fecharConexao || (fecharSessao && sessao.IsOpen)))
                {
                    sessao.Close();
                }
                if (fecharConexao && conexao != null && conexao.DbConnection != null && conexao.DbConnection.State != System.Data.ConnectionState.Closed)
                {
                    conexao.DbConnection.Close();
                }
            }
            catch (Exception ex)
            {
                // A cleanup error is reported only when there was no earlier exception; otherwise
                // the first error is kept.
                if (excecao == null) excecao = ex;
            }
        }

        /// <summary>
        /// Returns true when this run may claim the row. "0" is free; "2" and any unknown value are
        /// refused. "1" is refused at once for forced runs. Otherwise the row is re-read every 60
        /// seconds for 10 minutes, blocking the caller. Any change, judged by
        /// ReplicacaoStatus.Equals on a freshly read object, means another replicator is active and
        /// gives false. No change after 10 minutes takes the row over.
        /// </summary>
        private static bool validarReplicacaoOcupada(ReplicacaoStatus rs, ISession sessao, bool forcada)
        {
            if (rs.Status == "0") return true; // OK, liberada
            if (rs.Status == "2") return false; // a tabela está sendo resetada
            
            if (rs.Status == "1") // status indica "executando a replicação"
            {
                if (forcada) // em um processamento forçado (da Venda de Mercadorias, por exemplo) não aguarda a liberação
                {
                    return false;
                }

                // apesar de ter essa situação no banco, pode ocorrer de ter realmente uma outra replicação em andamento
                Util.GerarLog(TiposLog.Replicacao, "ATENÇÃO: A replicação está com o status de 'Processando'. Vai monitorar a situação da replicação por 10 minutos, para ver se existe outro serviço replicador rodando nesse mesmo banco de dados.");

                // Clearing the session before and after each read makes every poll reach the
                // database.
                DAO.LimparSessaoAcessoBancoDados(sessao);

                // Vai monitorar por 10 minutos, consultando o status a cada 60 segundos
                for (int i = 1; i <= 10; i++)
                {
                    System.Threading.Thread.Sleep(60000);

                    ReplicacaoStatus rsNovo = sessao.CreateCriteria<ReplicacaoStatus>().SetMaxResults(1).UniqueResult<ReplicacaoStatus>();
                    DAO.LimparSessaoAcessoBancoDados(sessao);
                    
                    // a replicação mudou de status, indicando que existe outro replicador em execução
                    if (!rsNovo.Equals(rs))
                    {
                        Util.GerarLog(TiposLog.Replicacao, "Abortando replicação, pois existe outro serviço Replicador sendo executado neste banco de dados!");
                        return false;
                    }
                }

                Util.GerarLog(TiposLog.Replicacao, "ATENÇÃO: Replicação liberada após aguardar 10 minutos pela liberação do status de 'Processando'");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Service entry point: marks the process as the replicator and starts the round loop.
        /// </summary>
        public static void IniciarProcessamentoServicoReplicador()
        {
            CacheDados.ExecutandoAplicativoReplicador = true;
            CacheDados.ProcessandoReplicacaoDados = true; // significa: replicação de dados sendo feita neste ciclo

            Processar(false);

            CacheDados.ProcessandoReplicacaoDados = false; // Já processou os dados desta rodada, pode liberar o cache de datasets
        }

        /// <summary>
        /// Main loop. It initializes once per process, then each round walks all connections: test
        /// the back-office link, run pending back-office scripts, send local changes, fetch
        /// back-office changes unless a web error was flagged, and query remote requests. A forced
        /// call does one round and restores the session that was current before. Otherwise it
        /// sleeps Intervalo seconds and repeats.
        /// </summary>
        public static void Processar(bool forcado)
        {
            // Pequena espera (tempo necessário para a inicialização que acontece logo abaixo do Main())
            if (!forcado && Sistema.ModoDesenvolvimento)
            {
                // Development mode only: non-forced runs pause 10 seconds before the first round.
                System.Threading.Thread.Sleep(10000);
            }

            if (!Inicializado)
            {
                // Reads stored settings; on failure the details are logged and thrown.
                if (!Inicializar(true, null))
                {
                    string mensagem = MensagemReplicador;
                    if (mensagem.IsNullOrTrimEmpty())
                    {
                        mensagem = "Erro desconhecido no teste de conexão com a Retaguarda.";
                    }
                    Util.GerarLog(TiposLog.Replicacao, "ERRO na inicialização do replicador: " + mensagem);
                    throw new Exception(mensagem);
                }

                // Lê as informações do aplicativo e verifica a versão do sistema
                InformacoesAplicativo informacoesAplicativo = Melnorel.RenlaZa.Business.InformacoesAplicativo.FromFile();
                if (informacoesAplicativo == null)
                {
                    throw new Exception("Não foi possível encontrar o arquivo de informações do aplicativo.\r\nExecute o utilitário de instalação/atualização (UpdateCFWin.exe) para corrigir este problema.");
                }

                InformacoesAplicativo informacoesAplicativoVerificadas = Melnorel.RenlaZa.Business.Fiscal.VerificarVersaoSistemaInformacoesAplicativo(informacoesAplicativo);
                CacheDados.UFsPAFECF = informacoesAplicativoVerificadas.UFs_PAFECF;
                Melnorel.RenlaZa.Business.Sistema.InformacoesAplicativo = informacoesAplicativoVerificadas;
            }

            // Example: Intervalo 5 gives 5000 ms, waited below as 500 sleeps of 10 ms.
            int intervalo = Intervalo * 1000;
            int intervaloRepeticao = 10;
            // UF of each connection, read once per Processar call and keyed by position.
            Dictionary<int, string> lstUFsRegistros = new Dictionary<int, string>();
            ConexaoBancoDados conexaoSessaoAntesSincronizacaoForcada = null;

            if (forcado)
            {
                // Forced runs switch Sistema.Sessao to each connection, so the current connection
                // is saved and restored after the round.
                conexaoSessaoAntesSincronizacaoForcada = Sistema.Conexao;
            }

            try
            {
                while (true)
                {
                    // Re-evaluated every round, so creating or deleting Log.cfg (or Log.cfg.txt) turns
                    // the extra logs on or off without a restart.
                    Sistema.GerarLogsAdicionais = (File.Exists(Path.Combine(Util.PastaExecutavel, "Log.cfg")) || File.Exists(Path.Combine(Util.PastaExecutavel, "Log.cfg.txt")));

                    if (Sistema.GerarLogsAdicionais && !forcado)
                    {
                        try
                        {
                            Process proc = Process.GetCurrentProcess();
                            // Integer division gives whole megabytes: 157,286,400 bytes give 150.
                            long memMBreg1 = proc.PrivateMemorySize64 / 1024 / 1024;
                            long memMBreg2 = proc.WorkingSet64 / 1024 / 1024;

                            Util.GerarLog(TiposLog.Replicacao, string.Format("Nome da máquina: {0} / Memória em uso 1 (Repl): {1} MB / Memória em uso 2 (Repl): {2} MB", Environment.MachineName ?? "Desconhecido", memMBreg1, memMBreg2));
                        }
                        catch (Exception ex)
                        {
                            Util.GerarLog(TiposLog.Replicacao, "ERRO ao tentar obter o consumo de memória: " + Util.GetExceptionDetails(ex));
                        }
                    }

                    IdConexaoBancoDadosExecutandoReplicacao = 0;
                    // Connections run one after another, never in parallel.
                    foreach (ConexaoBancoDados conexao in ListaConexoes)
                    {
                        // Para evitar conflito (erro de deadlock na replicação de Caixa para Retaguarda) das transações de comandos em paralelo nos dois lados, o método de replicação da Retaguarda para o Caixa só será executado após o método de replicação do Caixa para a Retaguarda, logo a seguir abaixo
                        IdConexaoBancoDadosExecutandoReplicacao++;
                        // Copied into CacheDados for the round and reset to 0 after all connections.
                        Melnorel.RenlaZa.Data.CacheDados.IdConexaoBancoDadosExecutandoReplicacao = IdConexaoBancoDadosExecutandoReplicacao;

                        ErroConexaoWebService = false;

                        // Obtém a UF de registro de cada conexão uma única vez
                        if (!lstUFsRegistros.ContainsKey(IdConexaoBancoDadosExecutandoReplicacao))
                        {
                            string ufRegTmp = Melnorel.RenlaZa.Business.Sistema.ObterUFRegistro(conexao);
                            ufRegTmp = (ufRegTmp ?? string.Empty).ToUpper();
                            lstUFsRegistros.Add(IdConexaoBancoDadosExecutandoReplicacao, ufRegTmp);
                        }

                        Melnorel.RenlaZa.Data.CacheDados.UFRegistroCliente = lstUFsRegistros[IdConexaoBancoDadosExecutandoReplicacao];

                        string mensagemWebservice = string.Empty;
                        // Without a working link nothing is replicated for this connection. The
                        // failure is written on its status row through TratarExcecao, which first
                        // opens a session when caixa has none open.
                        if (!TestarComunicacaoRetaguarda(false, out mensagemWebservice))
                        {
                            mensagemWebservice = "ERRO: Falha no teste de conexão com a Retaguarda: " + mensagemWebservice;
                            Util.GerarLog(TiposLog.Replicacao, mensagemWebservice);
                            Exception ex = new Exception("Sem conexão com o PFWin");

                            if (caixa.Sessao == null || !caixa.Sessao.IsOpen)
                            {
                                if (caixa.Sessao != null) caixa.Sessao.Dispose();
                                Melnorel.RenlaZa.Business.Sistema.ConfigurarSessao(conexao);
                                caixa.Sessao = Melnorel.RenlaZa.Business.Sistema.Sessao;
                            }
                            TratarExcecao(ref ex, caixa.Sessao);
                            caixa.Sessao.Clear(); // Força apagar o cache da sessão, para não tratar uma exceção em cache falsa das rodadas futuras...
                        }
                        else
                        {
                            // Runs at most once every 24 hours, across all connections.
                            verificarNecessidadeExecutarScriptsPFWin();

                            replicarDeCaixaParaRetaguarda(conexao, forcado);

                            if (!ErroConexaoWebService)
                            {
                                // Skipped when the first pass flagged a web communication error.
                                replicarDeRetaguardaParaCaixa(conexao, forcado);
                            }

                            if (caixa.Sessao != null && caixa.Sessao.IsOpen)
                            {
                                caixa.Sessao.Clear(); // Força apagar o cache da sessão, para não tratar uma exceção em cache falsa das rodadas futuras...
                            }

                            // Executa a consulta de requisições remotas depois de concluída a replicação de dados
                            executarConsultaRequisicoesRemotas();
                        }
                    }

                    // deixa a variável de conexão vazia
                    Melnorel.RenlaZa.Data.CacheDados.IdConexaoBancoDadosExecutandoReplicacao = 0;

                    // Na sincronização forçada, executa apenas uma rodada
                    if (forcado)
                    {
                        // A forced round ends here, with no sleep.
                        break;
                    }

                    // Excluir arquivos de log mais antigos do que a data limite for definida no replicador
                    Sistema.ExcluirLogsAntigos();

                    int espera = 0;
                    // Waits in 10 ms slices until the interval is reached.
                    while (espera < intervalo)
                    {
                        Thread.Sleep(intervaloRepeticao);
                        espera += intervaloRepeticao;
                    }
                }
            }
            finally
            {
                if (forcado)
                {
                    // Restores the session of the connection that was current before the forced round,
                    // also when a connection's pass threw and perhaps opened no session.
                    if (Sistema.Sessao != null && Sistema.Sessao.IsOpen) DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
                    Sistema.ConfigurarSessao(conexaoSessaoAntesSincronizacaoForcada);
                }
            }
        }

        /// <summary>
        /// Does nothing when the opt-out file exists or when no certificate has been read yet. It
        /// uses the last certificate read by any pass, which stays available after the pass clears
        /// registroConexaoAtual.
        /// </summary>
        private static void executarConsultaRequisicoesRemotas()
        {
            if (File.Exists(Path.Combine(Util.PastaExecutavel, "DesativaConsultaRequisicoesRemotas.cfg")))
            {
                return;
            }

            if (registroConexaoMaisRecente == null)
            {
                return;
            }

            // Pesquisa pelo código do CRM, caso exista. No caso de não ser definido ainda, usa o ID da Empresa mesmo.
            long empresaId = registroConexaoMaisRecente.CodigoCRM.ToInt64();
            if (empresaId <= 0)
            {
                empresaId = registroConexaoMaisRecente.IdEmpresa;
            }

            AcessoAzureStorage.ConsultarRequisicoesRemotas(empresaId);
        }

        public static bool TestarComunicacaoRetaguarda(bool abrirNovaConexaoBD, out string mensagem)
        {
            // An empty or blank message means success.
            mensagem = ComunicacaoRetaguarda.Testar(abrirNovaConexaoBD);
            return mensagem.IsNullOrTrimEmpty();
        }

        public static void RegistrarAviso(TipoRegistroEvento tipoRegistro, string mensagem)
        {
            // Obtém o nome do método chamador
            StackFrame frame = new StackTrace().GetFrame(2);
            MethodBase methodBase = frame.GetMethod();
            string nomeClasse = methodBase.DeclaringType.Name;
            string nomeMetodo = string.Format("{0}.{1}", nomeClasse, methodBase.Name);

            // Prefixes the text with Erro, Aviso or Informação according to the event type.
            Sistema.RegistrarEvento(tipoRegistro, string.Format("{0} no método {1}: {2}",
                (tipoRegistro == TipoRegistroEvento.Erro ? "Erro" : (tipoRegistro == TipoRegistroEvento.Aviso ? "Aviso" : "Informação")),
                nomeMetodo, mensagem));
        }

        /// <summary>
        /// Checks an operation against whether its target row exists. Deleting a missing row,
        /// updating a missing row and inserting an existing row are logged as warnings that name
        /// the caller's caller. Every other combination returns Nenhuma without logging. The caller
        /// decides what to do from the result.
        /// </summary>
        public static TipoInconsistenciaReplicacao RegistrarAviso(string campo, bool existe, TiposOperacaoReplicacao tipo, string id)
        {
            TipoInconsistenciaReplicacao inconsistencia = TipoInconsistenciaReplicacao.Nenhuma;

            if (tipo == TiposOperacaoReplicacao.DEL && !existe)
            {
                inconsistencia = TipoInconsistenciaReplicacao.ExclusaoRegistroInexistente;
            }
            else if (!existe && tipo == TiposOperacaoReplicacao.UPD)
            {
                inconsistencia = TipoInconsistenciaReplicacao.AtualizacaoRegistroNaoExistente;
            }
            else if (existe && tipo == TiposOperacaoReplicacao.INS)
            {
                inconsistencia = TipoInconsistenciaReplicacao.InclusaoRegistroJaExistente;
            }

            // Consistent operations return here, before any stack walk.
            if (inconsistencia == TipoInconsistenciaReplicacao.Nenhuma) return inconsistencia;

            // Obtém o nome do método chamador
            StackFrame frame = new StackTrace().GetFrame(2);
            MethodBase methodBase = frame.GetMethod();
            string nomeClasse = methodBase.DeclaringType.Name;
            string nomeMetodo = string.Format("{0}.{1}", nomeClasse, methodBase.Name);

            switch (inconsistencia)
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

            return inconsistencia;
        }

        /// <summary>
        /// Obtém o valor do campo da linha, retornando o valor padrão caso o campo não exista na tabela (versão desatualizada do PFWin).
        /// </summary>
        public static T Field<T>(this DataRow row, string columnName)
        {
            // A missing column returns default(T): 0 for numbers, null for references and
            // nullables, DateTime.MinValue for dates.
            if (!row.Table.Columns.Contains(columnName))
            {
                if (Sistema.GerarLogsAdicionais)
                {
                    Util.GerarLog(TiposLog.Replicacao, "Ignorando campo " + columnName + " da tabela " + (row.Table.TableName ?? "**SEM NOME**") + ", inexistente no PFWin (versão desatualizada)");
                }

                return default(T);
            }

            // Called by class name so the call reaches the framework method rather than this one.
            return DataRowExtensions.Field<T>(row, columnName);
        }

        /// <summary>
        /// Marks the check as done before looking, then compares every installed service name,
        /// ignoring case and spaces. It sets ExisteServicoReplicadorInstaladoNaMaquina only when
        /// the service is found and never clears it.
        /// </summary>
        public static bool VerificarSeEstaInstalado()
        {
            Sistema.VerificouSeExisteServicoReplicadorInstaladoNaMaquina = true;

            foreach (ServiceController servico in ServiceController.GetServices())
            {
                if (servico.ServiceName.ToLower().Trim() == nomeServico.ToLower().Trim())
                {
                    Sistema.ExisteServicoReplicadorInstaladoNaMaquina = true;
                    return true;
                }
            }

            return false;
        }

        public static ServiceControllerStatus ConsultarStatusServico()
        {
            // Reading Status throws when no service with this name exists.
            ServiceController servico = new ServiceController(nomeServico);
            return servico.Status;
        }

        /// <summary>
        /// Discards the status and keeps only the running flag and the message.
        /// </summary>
        public static bool VerificarSeEstaRodando(out string mensagemFalha)
        {
            ServiceControllerStatus status;
            return VerificarSeEstaRodando(out mensagemFalha, out status);
        }

        /// <summary>
        /// Returns true only when the service reads Running. Pending states are re-read up to three
        /// times with 4-second pauses, and three pending readings in a row return false with a
        /// message. Any exception returns false with its details and leaves status at its last
        /// value.
        /// </summary>
        public static bool VerificarSeEstaRodando(out string mensagemFalha, out ServiceControllerStatus status)
        {
            mensagemFalha = string.Empty;
            bool rodando = false;
            status = ServiceControllerStatus.Stopped;

            try
            {
                bool aguardar = false;
                int tentativas = 0;
                ServiceController servico = new ServiceController(nomeServico);

                do
                {
                    aguardar = false;
                    status = servico.Status;

                    switch (status)
                    {
                        case ServiceControllerStatus.Running:
                            rodando = true;
                            break;
                        case ServiceControllerStatus.Stopped:
                            rodando = false;
                            break;
                        case ServiceControllerStatus.Paused:
                            rodando = false;
                            break;
                        case ServiceControllerStatus.StopPending:
                            aguardar = true;
                            break;
                        case ServiceControllerStatus.StartPending:
                            aguardar = true;
                            break;
                        default:
                            aguardar = true;
                            break;
                    }

                    // aguarda a mudança do status pendente
                    if (aguardar)
                    {
                        tentativas++;
                        Thread.Sleep(4000);
                        servico.Refresh();
                    }
                } while (aguardar && tentativas < 3);

                if (tentativas >= 3)
                {
                    mensagemFalha = "Não foi possível obter o status atual do Serviço de Replicação";
                    return false;
                }
            }
            catch (Exception ex)
            {
                mensagemFalha = Util.GetExceptionDetails(ex, true);
            }

            return rodando;
        }

        /// <summary>
        /// Returns true when the service is absent (if asked to check), already cleanly stopped, or
        /// stopped after Stop. Stop is asynchronous, so the result is confirmed by polling again.
        /// </summary>
        public static bool PararServico(bool verificarSeServicoEstaInstalado, out string mensagemFalha)
        {
            mensagemFalha = string.Empty;

            if (verificarSeServicoEstaInstalado && !VerificarSeEstaInstalado())
            {
                return true;
            }

            ServiceControllerStatus status;
            // Counts as stopped only when the service is not running, its status is Stopped and
            // there is no error message.
            if (!VerificarSeEstaRodando(out mensagemFalha, out status) && status == ServiceControllerStatus.Stopped && Util.IsNullOrTrimEmpty(mensagemFalha))
            {
                return true;
            }

            try
            {
                ServiceController servico = new ServiceController(nomeServico);
                servico.Stop();
            }
            catch (Exception ex)
            {
                mensagemFalha = Util.GetExceptionDetails(ex, true);
                return false;
            }

            if (!VerificarSeEstaRodando(out mensagemFalha, out status) && status == ServiceControllerStatus.Stopped && Util.IsNullOrTrimEmpty(mensagemFalha))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stamps the check time first, which restarts the 30-minute wait in
        /// ExecutarVerificacoesTemporarias. Returns true when the service is not installed (if
        /// asked to check) or already running. Returns false when the status could not be read.
        /// Otherwise it starts the service and returns whether it reads Running afterwards.
        /// </summary>
        public static bool IniciarServico(bool verificarSeServicoEstaInstalado, out string mensagemFalha)
        {
            Sistema.DataHoraUltimaVerificacaoServicoReplicador = DateTime.Now;
            mensagemFalha = string.Empty;
            bool rodando = false;

            if (verificarSeServicoEstaInstalado && !VerificarSeEstaInstalado())
            {
                Util.GerarLog(TiposLog.Erro, "O serviço Replicador não está instalado nesta máquina");
                return true;
            }

            rodando = VerificarSeEstaRodando(out mensagemFalha);
            if (rodando)
            {
                Util.GerarLog(TiposLog.Erro, "O serviço Replicador foi verificado e está rodando normalmente");
                return true;
            }

            // A status read that failed, shown by a message, returns false without trying to
            // start.
            if (!rodando && !Util.IsNullOrTrimEmpty(mensagemFalha))
            {
                return false;
            }

            if (!rodando)
            {
                try
                {
                    ServiceController servico = new ServiceController(nomeServico);
                    servico.Start();
                    Util.GerarLog(TiposLog.Erro, "O serviço Replicador não estava rodando e foi iniciado agora");
                }
                catch (Exception ex)
                {
                    mensagemFalha = Util.GetExceptionDetails(ex, true);
                    return false;
                }

                // Start is asynchronous; this check polls through StartPending for up to three
                // readings.
                return VerificarSeEstaRodando(out mensagemFalha);
            }

            return false;
        }

        /// <summary>
        /// Setting entradaCaixa resets both stamps to MinValue, so both checks run on this call.
        /// Service health is checked every 30 minutes. Replication activity is checked every 30
        /// minutes, or on every call while a problem is on screen.
        /// </summary>
        public static void ExecutarVerificacoesTemporarias(bool entradaCaixa)
        {
            if (entradaCaixa)
            {
                Sistema.DataHoraUltimaVerificacaoServicoReplicador = DateTime.MinValue;
                Sistema.DataHoraUltimaVerificacaoFalhasReplicacao = DateTime.MinValue;
            }

            // The installation check runs once per process, unless something outside resets the
            // flag.
            if (!Sistema.VerificouSeExisteServicoReplicadorInstaladoNaMaquina)
            {
                Sistema.ExisteServicoReplicadorInstaladoNaMaquina = VerificarSeEstaInstalado();
            }

            // verifica o serviço Replicador a cada 30 minutos
            if (Sistema.ExisteServicoReplicadorInstaladoNaMaquina)
            {
                // Example: a check 20 minutes ago is skipped; 30 minutes or more calls
                // IniciarServico.
                if (DateTime.Now.Subtract(Sistema.DataHoraUltimaVerificacaoServicoReplicador).TotalMinutes >= 30)
                {
                    Util.GerarLog(TiposLog.Erro, "Verificando serviço Replicador");
                    string mensagem = string.Empty;
                    if (!IniciarServico(false, out mensagem))
                    {
                        Util.GerarLog(TiposLog.Erro, "ERRO: Verificação do serviço Replicador retornou a mensagem: " + mensagem);
                    }
                }
            }

            // verifica a atividade da replicação a cada 30 minutos, ou enquanto houver problema apresentado na tela
            if ((DateTime.Now.Subtract(Sistema.DataHoraUltimaVerificacaoFalhasReplicacao).TotalMinutes >= 30) || apresentandoProblemaReplicacaoNaTela)
            {
                // The stamp is updated even when nobody subscribes to the event.
                Sistema.DataHoraUltimaVerificacaoFalhasReplicacao = DateTime.Now;

                if (OnStatusFalhasChanged != null)
                {
                    Util.GerarLog(TiposLog.Erro, "Verificando atividade da replicação de dados");
                    string mensagemFalha;
                    // Fills mensagemFalha; an empty value means activity looks normal.
                    Melnorel.RenlaZa.Business.Replicacao.VerificarAtividadeReplicacao(out mensagemFalha);

                    Util.GerarLog(TiposLog.Erro, "Resultado da consulta da atividade da replicação de dados: " + (mensagemFalha ?? "NULL"));

                    // When activity looks normal but 500 or more failures are unresolved, a
                    // warning is shown instead.
                    if (Util.IsNullOrTrimEmpty(mensagemFalha) && Melnorel.RenlaZa.Business.ReplicacaoFalha.ObterQuantidadeTotalFalhasNaoResolvidas(Sistema.Sessao, true) >= 500)
                    {
                        mensagemFalha = "ATENÇÃO: Existem falhas de replicação de dados. Entre em contato com o suporte técnico.";
                    }

                    if (Util.IsNullOrTrimEmpty(mensagemFalha))
                    {
                        Util.GerarLog(TiposLog.Erro, "Não há mensagem a apresentar na tela");
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Erro, "Vai apresentar mensagem na tela: " + (mensagemFalha ?? "NULL"));
                    }

                    // The flag keeps the check running on every call until an empty message clears
                    // it.
                    apresentandoProblemaReplicacaoNaTela = !Util.IsNullOrTrimEmpty(mensagemFalha);
                    OnStatusFalhasChanged(mensagemFalha);
                }
            }
        }

        /// <summary>
        /// 2019-09-25 (Feature #1920): Descarta a falha de replicação não resolvida que esteja pendente há mais de 90 dias,
        /// desde que a data do servidor PFWin coincida com a data local.
        /// </summary>
        internal static void VerificarDescarteFalhaNaoResolvida(ReplicacaoFalha falha)
        {
            try
            {
                // The open caixa session is needed to save the failure.
                if (caixa.Sessao == null || !caixa.Sessao.IsOpen)
                {
                    return;
                }

                int qtdDiasMinimoParaConsiderarDescarte = 90;
                DateTime diaHojeNoCF = DateTime.Today.Date;
                DateTime diaInclusaoFalha = falha.DataHoraInclusao.Date;

                // Example: a failure included 91 days ago gives 91 and goes on; 90 days or less
                // returns.
                if (diaHojeNoCF.Subtract(diaInclusaoFalha).Days <= qtdDiasMinimoParaConsiderarDescarte)
                {
                    return;
                }

                if (Replicador.ErroConexaoWebService)
                {
                    return;
                }

                DateTime diaHojeNoPFWin = obterDataHoraServidorPFWin();

                // The failure is discarded only when the back office answers and its date equals
                // the local date, so a wrong local clock cannot age failures. A MinValue answer
                // counts as a mismatch.
                if (diaHojeNoPFWin > DateTime.MinValue && diaHojeNoPFWin.Date == diaHojeNoCF)
                {
                    falha.Resolvida = true;
                    falha.DataHoraResolucao = DateTime.Now;
                    DAO.Salvar(caixa.Sessao, falha);
                    Util.GerarLog(TiposLog.Replicacao, string.Format("A falha de replicação com ID={0} foi descartada pelo sistema, por estar pendente há muito tempo", falha.Id));
                }
                else
                {
                    Util.GerarLog(TiposLog.Replicacao, string.Format("Divergência entre a data do CPU local ({0:dd/MM/yyyy}) e a data do servidor PFWin ({1:dd/MM/yyyy}). Não pôde descartar a falha de replicação com ID={2}.", diaHojeNoCF, diaHojeNoPFWin, falha.Id));
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the caller carries on.
                Util.GerarLog(TiposLog.Replicacao, "ERRO na verificação de descarte de falha de replicação antiga: " + Util.GetExceptionDetails(ex));
            }
        }

        #region Tratamentos que passam a ocorrer a partir de 05/07/2018 - Ticket 179276

        /// <summary>
        /// 2019-09-22: Ticket #1920: Exclui as falhas de replicação resolvidas há mais de 30 dias.
        /// </summary>
        private static void tratarExclusaoFalhasReplicacaoResolvidasAntigas(ISession sessao)
        {
            double totalMinutos = 30;
            double totMinutosUltimoTratamentoFalhas = DateTime.Now.Subtract(dataHoraUltimoTratamentoExclusaoFalhasReplicacaoResolvidasAntigas).TotalMinutes;
            // Runs at most once every 30 minutes; a value of 0 or less (clock set back) lets it
            // run.
            if (totMinutosUltimoTratamentoFalhas > 0 && totMinutosUltimoTratamentoFalhas < totalMinutos)
            {
                return;
            }

            try
            {
                DateTime dataHoje = DateTime.Today.Date;
                // The cutoff is 30 days before today; failures resolved before that date qualify.
                DateTime dataMinimaFalhasReplicacaoResolvidas = dataHoje.AddDays(-30);

                DateTime dataAgoraNoPFWin = obterDataHoraServidorPFWin();
                // As with the discard check, deletion goes ahead only when the back-office date
                // matches the local date.
                if (dataAgoraNoPFWin > DateTime.MinValue && dataAgoraNoPFWin.Date == dataHoje)
                {
                    Util.GerarLog(TiposLog.Replicacao, string.Format("Vai excluir algumas falhas de replicação que foram resolvidas antes de {0:dd/MM/yyyy}", dataMinimaFalhasReplicacaoResolvidas));
                }
                else
                {
                    Util.GerarLog(TiposLog.Replicacao, string.Format("Divergência entre a data do CPU local ({0:dd/MM/yyyy}) e a data do servidor PFWin ({1:dd/MM/yyyy}). Não pôde executar a exclusão de falhas de replicação resolvidas antigas.", dataHoje, dataAgoraNoPFWin));
                    return;
                }

                // Limita a 100 falhas por execução, para evitar problemas de deadlock
                IList<ReplicacaoFalha> listFalhasUltimas30Dias = sessao.QueryOver<ReplicacaoFalha>()
                    .Where(f => f.DataHoraResolucao < dataMinimaFalhasReplicacaoResolvidas && f.Resolvida)
                    .OrderBy(f => f.Id).Asc
                    .Take(100)
                    .List();

                if (Util.IsNullOrEmpty(listFalhasUltimas30Dias))
                {
                    Util.GerarLog(TiposLog.Replicacao, string.Format("Não encontrou falhas de replicação que foram resolvidas antes de {0:dd/MM/yyyy}", dataMinimaFalhasReplicacaoResolvidas));
                    return;
                }

                int totalExclusoes = 0;
                List<ComandoBD> listComandosTransacionados = new List<ComandoBD>();
                foreach (ReplicacaoFalha f in listFalhasUltimas30Dias)
                {
                    totalExclusoes++;
                    listComandosTransacionados.Add(new ComandoBD(f, TipoComandoBD.Excluir));

                    // Executa as exclusões em lotes de 50
                    if (listComandosTransacionados.Count >= 50)
                    {
                        DAO.ExecutarComandosTransacionados(listComandosTransacionados);
                        listComandosTransacionados.Clear();
                    }
                }

                DAO.ExecutarComandosTransacionados(listComandosTransacionados);

                Util.GerarLog(TiposLog.Replicacao, string.Format("Excluiu {0} falha(s) de replicação antiga(s)", totalExclusoes));
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Replicacao, "ERRO no tratamento de exclusão das falhas de replicação resolvidas antigas: " + Util.GetExceptionDetails(ex));
            }

            // Stamped after the deletion run or after an error.
            dataHoraUltimoTratamentoExclusaoFalhasReplicacaoResolvidasAntigas = DateTime.Now;
        }

        /// <summary>
        /// 2018-07-26 (Tickets 179276 e 177154) Obtém a data atual do servidor PFWin para proceder comparação com a data da CPU.
        /// </summary>
        private static DateTime obterDataHoraServidorPFWin()
        {
            // The server builds dd/MM/yyyy itself: day 7 becomes 107, and characters 2 and 3 give
            // "07". FIRST 1 FROM EMPRESA needs at least one company row to return anything.
            DataSet data = ComunicacaoRetaguarda.ObterDados("SELECT FIRST 1\r\n" + 
                "substring(100 + extract(day from current_date) from 2 for 2) || '/' ||\r\n" + 
                "substring(100 + extract(month from current_date) from 2 for 2) || '/' ||\r\n" + 
                "extract(year from current_date)\r\n" + 
                "FROM EMPRESA");

            DateTime dataVariavel = DateTime.MinValue;
            // With no row the result stays MinValue, which callers treat as a date mismatch.
            if (Util.VerificarExistenciaConteudoDataSet(data) && !Util.IsNullOrEmpty(data.Tables[0].Rows[0].ItemArray))
            {
                string data1 = data.Tables[0].Rows[0].Field<string>(0) ?? string.Empty;
                // A value that does not match dd/MM/yyyy is logged and gives MinValue.
                if (!DateTime.TryParseExact(data1, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out dataVariavel))
                {
                    Util.GerarLog(TiposLog.Replicacao, "A data do servidor PFWin foi recebida em formato incorreto: " + data1);
                    return DateTime.MinValue;
                }
            }

            return dataVariavel;
        }

        /// <summary>
        /// MinValue makes the first round check the scripts.
        /// </summary>
        private static DateTime dataHoraUltimaVerificacaoScriptsPFWin = DateTime.MinValue;

        /// <summary>
        /// 2018-10-24: Verifica, a cada 24 horas, os scripts pendentes de execução no banco de dados do PFWin e os executa
        /// </summary>
        private static void verificarNecessidadeExecutarScriptsPFWin()
        {
            // Runs once every 24 hours. The stamp is set before the work, so a failure also waits
            // 24 hours. A clock set back gives 0 or less and runs again.
            double totalHorasVerificacao = System.DateTime.Now.Subtract(dataHoraUltimaVerificacaoScriptsPFWin).TotalHours;
            if (totalHorasVerificacao > 0 && totalHorasVerificacao < 24)
            {
                return;
            }

            dataHoraUltimaVerificacaoScriptsPFWin = System.DateTime.Now;

            try
            {
                Util.GerarLog(TiposLog.Replicacao, "Iniciando consulta de Scripts já executados no PFWin");
                List<ScriptPFWin> scripts = obterScriptsPFWin();
                List<ScriptPFWin> scriptsParaExecutar = null;

                // With the control table present, only scripts not marked executed (STATUS=1) are
                // kept. Without it all scripts are kept, including script 1, which creates the
                // table.
                if (SQLUtil.VerificarExistenciaTabelaPFWin("SCRIPT_CFWIN"))
                {
                    DataSet data = consultarScriptsJaExecutadosPFWin();

                    List<int> idsScriptsExecutados = new List<int>();
                    if (data != null && !Util.IsEmpty(data) && !Util.IsNullOrEmpty(data.Tables) && data.Tables[0] != null && !Util.IsNullOrEmpty(data.Tables[0].Rows))
                    {
                        foreach (DataRow row in data.Tables[0].Rows)
                        {
                            // Null IDs become 0, which matches no script.
                            idsScriptsExecutados.Add(row.Field<int?>(0).GetValueOrDefault());
                        }
                    }

                    // Example: known IDs 1 to 12 without 9 and 11, with 1, 2 and 3 executed, leave
                    // 4 onward.
                    scriptsParaExecutar = scripts.Where(s => !idsScriptsExecutados.Contains(s.Id)).ToList();
                }
                else
                {
                    scriptsParaExecutar = scripts;
                }

                Util.GerarLog(TiposLog.Replicacao, "Terminou consulta de Scripts já executados no PFWin: " + ((scriptsParaExecutar.Count > 0) ? "Faltam " + scriptsParaExecutar.Count.ToString() + " scripts" : "Não faltam Scripts para serem executados"));
                if (Util.IsNullOrEmpty(scriptsParaExecutar)) return;

                List<ScriptPFWin> scriptsComplexosOk = new List<ScriptPFWin>();
                // Scripts without a condition always run. For the others, the condition query's
                // first value, trimmed and upper-cased, must equal the expected text treated the
                // same way, e.g. result 0 against expected "0". No rows means the script waits for
                // a later check.
                foreach (ScriptPFWin scriptPFWin in scriptsParaExecutar)
                {
                    if (scriptPFWin.QueryCondicional.IsNullOrTrimEmpty())
                    {
                        scriptsComplexosOk.Add(scriptPFWin);
                    }
                    else
                    {
                        DataSet data = ComunicacaoRetaguarda.ObterDados(scriptPFWin.QueryCondicional);
                        if (data != null && !Util.IsEmpty(data) && !Util.IsNullOrEmpty(data.Tables) && data.Tables[0] != null && !Util.IsNullOrEmpty(data.Tables[0].Rows))
                        {
                            if ((data.Tables[0].Rows[0].Field<object>(0).ToString().Trim().ToUpper()) == (scriptPFWin.ResultadoEsperadoQueryCondicional ?? string.Empty).Trim().ToUpper())
                            {
                                scriptsComplexosOk.Add(scriptPFWin);
                            }
                        }
                    }
                }

                if (Util.IsNullOrEmpty(scriptsComplexosOk)) return;

                // All selected scripts are sent together as one JSON list.
                string jsonScriptsComplexos = Util.ToJson(scriptsComplexosOk);
                
                string erros;
                // Disparo propriamente dito do comando que vai executar os scripts
                if (!ComunicacaoRetaguarda.ExecutarComandosComplexos(jsonScriptsComplexos, out erros))
                {
                    Util.GerarLog(TiposLog.Replicacao, "ERRO na execução dos Scripts que precisam ser executados no banco de dados do PFWin: " + erros);
                }

                // Reseta a estrutura em cache, pois pode existir uma nova coluna nas tabelas onde antes a consulta de estrutura não a trazia
                SQLUtil.ResetarListasEstruturaBancoPFWin();
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Replicacao, "ERRO no tratamento dos Scripts que precisam ser executados no banco de dados do PFWin: " + Util.GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Raised only while the retry query in consultarScriptsJaExecutadosPFWin runs, and lowered
        /// in its finally.
        /// </summary>
        public static bool DesativarConnectionPool_ConexaoPFWin = false;

        /// <summary>
        /// 2018-11-05: Consulta os scripts já executados no PFWin. Em caso de falha na primeira tentativa, tenta conceder a permissão
        /// de acesso à tabela de controle e consulta novamente, com o pool de conexões desativado.
        /// </summary>
        private static DataSet consultarScriptsJaExecutadosPFWin()
        {
            DataSet data = null;
            bool deveTentarConsultaNovamente = false;
            int tentativaNumero = 0;

            Exception ex = null;
            // At most two attempts. If the first fails, it tries to run script 1 to grant access
            // and, if that works, queries again with pooling off. Any failure that remains is
            // thrown.
            do
            {
                tentativaNumero++;
                ex = null;
                deveTentarConsultaNovamente = false;
                
                try
                {
                    if (tentativaNumero > 1)
                    {
                        DesativarConnectionPool_ConexaoPFWin = true;
                    }

                    data = ComunicacaoRetaguarda.ObterDados("SELECT SCRIPT_CFWIN_ID FROM SCRIPT_CFWIN WHERE STATUS=1");
                }
                catch (Exception exTmp)
                {
                    ex = exTmp;
                    Util.GerarLog(TiposLog.Replicacao, string.Format("ERRO na consulta dos Scripts já executados no banco de dados do PFWin (tentativa {0}): {1}", tentativaNumero, Util.GetExceptionDetails(exTmp)));
                }
                finally
                {
                    // Always lowered, so pooling stays off only for the retry query.
                    DesativarConnectionPool_ConexaoPFWin = false;
                }

                // Na primeira falha, tenta conceder a permissão de acesso à tabela SCRIPT_CFWIN antes de consultar novamente
                if (ex != null && tentativaNumero == 1)
                {
                    Util.GerarLog(TiposLog.Replicacao, @"Vai tentar conceder permissão de acesso à tabela SCRIPT_CFWIN para o usuário REPLICADORCFWIN");

                    ScriptPFWin scriptControle = obterScriptPFWinCriacaoTabelaControle();
                    string jsonScript = Util.ToJson(new List<ScriptPFWin>() { scriptControle });

                    string erros;
                    // Disparo propriamente dito do comando que vai executar os scripts
                    if (ComunicacaoRetaguarda.ExecutarComandosComplexos(jsonScript, out erros))
                    {
                        Util.GerarLog(TiposLog.Replicacao, @"Conseguiu conceder permissão de acesso à tabela SCRIPT_CFWIN, vai tentar fazer consulta novamente");
                        deveTentarConsultaNovamente = true;
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Replicacao, @"ERRO na tentativa de conceder permissão de acesso à tabela SCRIPT_CFWIN: " + erros);
                    }
                }

            } while (deveTentarConsultaNovamente);

            // Lança a exceção da consulta, mesmo após a concessão e nova tentativa de consulta
            if (ex != null)
            {
                throw ex;
            }

            return data;
        }

        /// <summary>
        /// 2018-10-24: Obtém e retorna os scripts PFWin que devem estar presentes no banco
        /// </summary>
        private static List<ScriptPFWin> obterScriptsPFWin()
        {
            // Built once per process. IDs are matched against SCRIPT_CFWIN_ID in the back office,
            // so an ID must always keep the same script. A resource that is not found leaves
            // Script null.
            if (scriptsPFWin == null)
            {
                scriptsPFWin = new List<ScriptPFWin>();
                scriptsPFWin.Add(obterScriptPFWinCriacaoTabelaControle());
                scriptsPFWin.Add(new ScriptPFWin() { Id = 2, Finalidade = "Criação de triggers e campos necessários para a replicação de dados para o CFWin", Script = obterScriptArquivo("Script 002 - Replicação.sql") });
                scriptsPFWin.Add(new ScriptPFWin() { Id = 3, Finalidade = "Criação de novas triggers e campos necessários para a replicação de dados para o CFWin", Script = obterScriptArquivo("Script 003 - Replicação Novas Tabelas.sql") });
                scriptsPFWin.Add(new ScriptPFWin() { Id = 4, Finalidade = "Inclusão/Atualização dos Gerenciadores TEF", Script = obterScriptArquivo("Script 004 - Gerenciadores TEF.sql") });
                scriptsPFWin.Add(new ScriptPFWin() { Id = 5, Finalidade = "Inclusão/Atualização dos códigos atribuídos aos combustíveis pelo SiTef", Script = obterScriptArquivo("Script 005 - Ticket Car SiTef.sql") });
                scriptsPFWin.Add(new ScriptPFWin() { Id = 6, Finalidade = "Criação de trigger para a replicação dos encerrantes dos bicos para o CFWin", Script = obterScriptArquivo("Script 006 - Replicação Encerrantes.sql") });
                scriptsPFWin.Add(new ScriptPFWin() { Id = 7, Finalidade = "Criação de trigger para a replicação do cadastro de máquina de cartão para o CFWin", Script = obterScriptArquivo("Script 007 - Replicação Maquina Cartao.sql") });
                scriptsPFWin.Add(new ScriptPFWin() { Id = 8, Finalidade = "Criação de triggers para replicação dos estoques iniciais diários (PAF-ECF)", Script = obterScriptArquivo("Script 008 - Estoques Iniciais Diários.sql") });
                scriptsPFWin.Add(new ScriptPFWin() { Id = 10, Finalidade = "Criação de triggers para replicação dos dados básicos das compras de mercadorias", Script = obterScriptArquivo("Script 010 - Replicação das Compras.sql") });
                scriptsPFWin.Add(new ScriptPFWin() { Id = 12, Finalidade = "Criação de triggers para replicação dos pedidos de medição física dos tanques", Script = obterScriptArquivo("Script 012 - Replicação de Pedidos de Medições Físicas dos Tanques.sql") });
            }
            return scriptsPFWin;
        }

        private static List<ScriptPFWin> scriptsPFWin = null;

        /// <summary>
        /// 2018-10-24: Obtém o script de criação da tabela de controle SCRIPT_CFWIN no PFWin
        /// </summary>
        private static ScriptPFWin obterScriptPFWinCriacaoTabelaControle()
        {
            // A new instance on every call; it is also the first entry of the list and is sent
            // alone when the control table cannot be read.
            return new ScriptPFWin() { Id = 1, Finalidade = "Criação da tabela SCRIPT_CFWIN e concessão de permissão de acesso", Script = obterScriptArquivo("Script 001 - Criação da tabela SCRIPT_CFWIN.sql") };
        }

        /// <summary>
        /// 2018-10-24: Lê o conteúdo do script a partir dos recursos embutidos no assembly
        /// </summary>
        private static string obterScriptArquivo(string nomeArquivo)
        {
            string cs = null;
            // The resource name is the namespace prefix plus the file name; a resource that is not
            // found gives null.
            using (Stream stream = typeof(Replicador).Assembly.GetManifestResourceStream(@"Melnorel.RenlaZa.Replicador.Business.ScriptsPFWin." + nomeArquivo))
            {
                if (stream != null)
                {
                    // StreamReader detects the encoding from a byte-order mark and otherwise reads
                    // UTF-8.
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        cs = reader.ReadToEnd();
                    }
                }
            }

            return cs;
        }
        #endregion
    }
}
