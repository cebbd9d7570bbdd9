/*
 * Receives card terminal requests from a Service Bus queue and routes each one to a per-terminal
 * monitor thread. A two-second polling loop completes paid pre-sales, clears stale ones and
 * retries fiscal issuing setup. Iniciar reads cfwin.ini, opens the database session, registers the
 * PDV, loads registration and profile data and checks the TEF_POS license. It then hands off to
 * inicializarPOSDTEF, which sets the static settings, makes sure the request queue exists, creates
 * both queue clients, registers the message handler and enters the loop. Handler calls run up to
 * three at a time and share the static monitoresTerminal list under lockMonitoresTerminal and the
 * static queue clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data;
using Microsoft.Azure.ServiceBus;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using System.Threading.Tasks;
using System.IO;
using System.Threading;
using Melnorel.RenlaZa.POSWiFi.Business.DTEF;
using PDV = Melnorel.RenlaZa.Data.PDV;
using Cartao = Melnorel.RenlaZa.Business.Cartao;
using Bico = Melnorel.RenlaZa.Business.Bico;
using NFCe = Melnorel.RenlaZa.Business.NFCe;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public class ControladorPOSDTEF
    {
        public static IDictionary<String, int> Terminais = new Dictionary<String, int>();
        public static int NumeroPDV = 1;
        /// <summary>
        /// One monitor per terminal serial number. It is created by inicializarPOSDTEF and always
        /// read or changed under lockMonitoresTerminal, because up to three message handler calls
        /// can look up or add monitors at the same moment.
        /// </summary>
        private static List<InteracaoPOSDTEF> monitoresTerminal;
        private static readonly object lockMonitoresTerminal = new object();
        public static POSLog POS;
        private string ServiceBusConnectionString = "";
        private string QueueNameReqPOS = "";
        private string QueueNameResponse = "";
        /// <summary>
        /// Static because the static handler methods use them; both are null until
        /// criarFilaServiceBus succeeds, so the handler must be registered only after they are
        /// assigned.
        /// </summary>
        public static Microsoft.Azure.ServiceBus.IQueueClient queueClientReqPOS;
        public static Microsoft.Azure.ServiceBus.IQueueClient queueClientResponse;
        public static bool ImprimirDocumentoFiscalPOS = true;
        public static int SegundosEsperaImpressaoDocumentoFiscal = 45;
        public static int NumeroColunasImpressao = 40;
        public static bool SolicitarAtendente = false;
        public static bool HabilitarPagamentoDinheiro = true;
        public static bool HabilitarPagamentoVoucher = true;
        public static bool IdentificarFuncionarioAtravesSenha = false;
        public static bool EmitirDocumentoFiscalModoSincrono = false;
        /// <summary>
        /// Starting at MinValue makes the first loop pass run TratarPreVendasPendentes at once
        /// instead of waiting two minutes.
        /// </summary>
        private DateTime dataHoraUltimaVerificacaoPreVendasPendentes = DateTime.MinValue;
        /// <summary>
        /// MinValue means profiles have never been loaded, which forces
        /// AtualizarLeituraParametrosPerfil to reload on its first call.
        /// </summary>
        private DateTime dataHoraAtualizacaoParametrosLidos { get; set; }
        /// <summary>
        /// Serializes AtualizarLeituraParametrosPerfil so two callers cannot reload profiles and
        /// move the timestamp at the same time.
        /// </summary>
        private object lockObject = new object();
        public static IDictionary<Int32, Int32> PreVendaEmAndamentoPorTerminal = new Dictionary<Int32, Int32>();
        /// <summary>
        /// Default only; inicializarPOSDTEF overwrites it from the TipoDocumentoFiscalPDV profile
        /// before the loop uses it.
        /// </summary>
        public static TiposDocumentoFiscalParametro TipoDocumentoFiscal = TiposDocumentoFiscalParametro.CF_eSAT;
        public static Boolean EmissaoDocumentoFiscalInicializada = false;
        public static String MensagemInconsistenciaEmissaoDocumentoFiscal = String.Empty;
        #region Encapsulamento Pasta - DEBUG
        /// <summary>
        /// Exchange folder polled by monitorarSimuladorPOS for the dadospos.json request file.
        /// </summary>
        public static String DiretorioTrocaArquivosSimulador = @"C:\SimuPOSDTEF\DiretorioTrocaPOS";
        #endregion

        #region Construtores
        public ControladorPOSDTEF()
        {
        }
        #endregion

        #region Métodos
        /// <summary>
        /// Reads every setting from the [POSDTEF] section of cfwin.ini, in the Config folder beside
        /// the executable's folder. Missing keys fall back to the defaults passed to GetValue, so
        /// only the password can make this method throw.
        /// </summary>
        private void lerConfiguracoes(out String servidor, out String porta, out String usuario, out Int32 pdvId, out String bancoCFWin, out String senhaBancoCFWin, out Boolean imprimirDocumentoFiscalPOS, out Int32 segundosEsperaImpressao, out Boolean solicitarAtendente, out Boolean habilitarPagamentoDinheiro, out Boolean habilitarPagamentoVoucher, out Int32 serieNFCE, out Boolean emitirDocumentoFiscalModoSincrono)
        {
            // Pega os dados de configuração do arquivo ini
            AMS.Profile.Ini arq = new AMS.Profile.Ini(Path.Combine(Util.PastaExecutavel, @"..\Config\cfwin.ini"));

            servidor = arq.GetValue("POSDTEF", "Servidor", "");
            porta = arq.GetValue("POSDTEF", "Porta", "");
            bancoCFWin = arq.GetValue("POSDTEF", "Banco", "");
            usuario = arq.GetValue("POSDTEF", "Usuario", "");
            senhaBancoCFWin = String.Empty;
            Boolean falhaSenhaBancoCipher = false;
            // A password that fails to decrypt and one that decrypts to blank text are both
            // treated as invalid, so startup stops before any database connection is tried.
            try
            {
                senhaBancoCFWin = Sistema.DescriptografarSenha(arq.GetValue("POSDTEF", "Senha", String.Empty));
            }
            catch
            {
                falhaSenhaBancoCipher = true;
            }

            if (Util.IsNullOrTrimEmpty(senhaBancoCFWin))
                falhaSenhaBancoCipher = true;

            if (falhaSenhaBancoCipher)
                throw new Exception("A criptografia da senha do banco de dados configurada é inválida");

            // A missing PDV key yields 0; Iniciar then fails the PDV lookup and logs that PDV 0
            // was not found.
            pdvId = arq.GetValue("POSDTEF", "PDV", 0);
            imprimirDocumentoFiscalPOS = arq.GetValue("POSDTEF", "ImprimirDocumentoFiscalPOS", true);
            segundosEsperaImpressao = arq.GetValue("POSDTEF", "SegundosEsperaImpressao", 45);
            solicitarAtendente = arq.GetValue("POSDTEF", "IdentificarAtendente", false);
            habilitarPagamentoDinheiro = arq.GetValue("POSDTEF", "HabilitarFormaPagamentoDinheiro", true);
            habilitarPagamentoVoucher = arq.GetValue("POSDTEF", "HabilitarFormaPagamentoVoucher", true);
            serieNFCE = arq.GetValue("POSDTEF", "SerieNFCE", 0);
            emitirDocumentoFiscalModoSincrono = arq.GetValue("POSDTEF", "EmitirDocumentoFiscalModoSincrono", false);
        }

        /// <summary>
        /// Runs the whole startup in order: connection settings must be filled before
        /// IniciarConexaoBD, the session before any DAO call, and registration and profiles before
        /// the license check. On success it never returns normally, because inicializarPOSDTEF
        /// loops forever.
        /// </summary>
        public void Iniciar()
        {
            if (CacheDados.ModoDesenvolvimento)
                Thread.Sleep(10000);
            try
            {
                Util.GerarLog(TiposLog.Evento, "POS DTEF - Iniciando serviço");
                Int32 pdvId;
                String servidor, porta, usuario, bancoCFWin, senhaBancoCFWin;
                Boolean imprimirDocumentoFiscalPOS;
                Int32 segundosEsperaImpressao = 0;
                Boolean solicitarAtendente = false;
                Boolean habilitarPagamentoDinheiro = false, habilitarPagamentoVoucher = false, emitirDocumentoFiscalModoSincrono;
                Int32 serieNFCE = 0;
                this.lerConfiguracoes(out servidor, out porta, out usuario, out pdvId, out bancoCFWin, out senhaBancoCFWin, out imprimirDocumentoFiscalPOS, out segundosEsperaImpressao, out solicitarAtendente, out habilitarPagamentoDinheiro, out habilitarPagamentoVoucher, out serieNFCE, out emitirDocumentoFiscalModoSincrono);

                Operacao.ConexaoBancoCFWin = new ConexaoBancoDados();
                Operacao.ConexaoBancoCFWin.Servidor = servidor;
                Operacao.ConexaoBancoCFWin.Porta = porta;
                Operacao.ConexaoBancoCFWin.Banco = bancoCFWin;
                Operacao.ConexaoBancoCFWin.Usuario = usuario;
                Operacao.ConexaoBancoCFWin.Senha = senhaBancoCFWin;

                // These flags are set before ConfigurarSessao so the session it builds is
                // thread-safe and uses one connection per thread. The message handler threads,
                // monitor threads and the polling loop all query the database.
                Sistema.UsarControleSessaoThreadSafe = true;
                Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread = true;
                IniciarConexaoBD();

                PDV pdv = DAO.RecuperarUnico<PDV>(pdvId);
                if (pdv == null)
                    throw new Exception(String.Format("O PDV {0} não foi encontrado no banco de dados configurado", pdvId));

                Sistema.RegistrarPDV(pdv);

                // Deve ser chamado ao iniciar o aplicativo para verificar se alguma migração de aplicativo para nova versão ocorreu
                Data.InformacoesAplicativo info = Melnorel.RenlaZa.Business.InformacoesAplicativo.FromFile();
                if (info == null)
                    throw new Exception("Não foi possível encontrar o arquivo de informações do aplicativo.\r\nExecute o utilitário de instalação/atualização (UpdateCFWin.exe) para corrigir este problema.");

                info = Fiscal.VerificarVersaoSistemaInformacoesAplicativo(info);

                Sistema.InicializarRegistro();
                Data.Certificado registro = Melnorel.RenlaZa.Business.Registro.ObterRegistroBancoDados();
                Sistema.Registro.CarregarDadosCertificado(registro);

                Sistema.ObterDadosEmpresa(Sistema.IdEmpresa);
                Sistema.CarregarNumeroVersaoSistema();

                CacheDados.UFRegistroCliente = Sistema.Registro.UF;
                CacheDados.UFsPAFECF = info.UFs_PAFECF;

                Sistema.InformacoesAplicativo = info;

                // Carregar Perfis
                AtualizarLeituraParametrosPerfil();

                // pega caso algum cartão tenha bandeira
                Cartao.CarregarRedesBandeirasCartoes();

                // Without the TEF_POS license the service stops here without logging anything and
                // without creating queues or monitors.
                if (!Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.TEF_POS, 0, false))
                {
                    return;
                }

                this.inicializarPOSDTEF(pdvId, imprimirDocumentoFiscalPOS, segundosEsperaImpressao, solicitarAtendente, habilitarPagamentoDinheiro, habilitarPagamentoVoucher, emitirDocumentoFiscalModoSincrono);
            }
            catch (Exception ex)
            {
                // Every startup failure ends here: it is logged, swallowed, and Iniciar returns.
                Util.GerarLog(TiposLog.Evento, "ERRO PFPOSWiFi: " + Util.GetExceptionDetails(ex) + "\r\nStackTrace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Tries ConfigurarSessao up to three times with six-second pauses between tries. For
        /// example, tries 1 and 2 fail and wait 6 s each, then a third failure is rethrown to
        /// Iniciar after about 12 s of waiting.
        /// </summary>
        public void IniciarConexaoBD()
        {
            Boolean tentarNovamente = false;
            Int32 tentativas = 0;
            do
            {
                tentativas++;
                tentarNovamente = false;
                try
                {
                    Sistema.ConfigurarSessao(Operacao.ConexaoBancoCFWin);
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Evento, "Erro na conexão com o BD (POS DTEF): " + Util.GetExceptionDetails(ex) + " - tentativa " + tentativas.ToString());
                    if (tentativas >= 3)
                        throw ex;

                    System.Threading.Thread.Sleep(6000);
                    tentarNovamente = true;
                }
            } while (tentarNovamente);
        }

        /// <summary>
        /// Copies the startup settings into the static fields read by monitors and handlers,
        /// derives this PDV's request queue name, and starts message processing. It then blocks in
        /// the polling loop, leaving only when the development test date no longer matches today.
        /// </summary>
        private void inicializarPOSDTEF(Int32 pdvId, Boolean imprimirDocumentoFiscalPOS, Int32 segundosEsperaImpressaoDocumentoFiscal, Boolean solicitarAtendente, Boolean habilitarPagamentoDinheiro, Boolean habilitarPagamentoVoucher, Boolean emitirDocumentoFiscalModoSincrono)
        {
            NumeroPDV = pdvId;
            ImprimirDocumentoFiscalPOS = imprimirDocumentoFiscalPOS;
            SegundosEsperaImpressaoDocumentoFiscal = segundosEsperaImpressaoDocumentoFiscal;
            monitoresTerminal = new List<InteracaoPOSDTEF>();
            POS = new POSLog();
            SolicitarAtendente = solicitarAtendente;
            HabilitarPagamentoDinheiro = habilitarPagamentoDinheiro;
            HabilitarPagamentoVoucher = habilitarPagamentoVoucher;
            EmitirDocumentoFiscalModoSincrono = emitirDocumentoFiscalModoSincrono;

            // Profile value 1 turns on operator identification by password; any other value,
            // including an unset one, leaves it off.
            IdentificarFuncionarioAtravesSenha = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.POSDTEFCaixaInformaIDOperador)) == 1;

            DateTime dataTeste = DateTime.MinValue;

            // In development mode the service runs only when DataTeste parses and equals today.
            // The loop repeats this check on every pass, so it also stops once midnight passes.
            if (Sistema.ModoDesenvolvimento)
            {
                //verifica se existe o parâmetro para teste com o POS Device
                AMS.Profile.Ini arq = new AMS.Profile.Ini(Path.Combine(Util.PastaExecutavel, @"..\Config\cfwin.ini"));
                String testeDataTeste = arq.GetValue("POSDTEF", "DataTeste", "");
                if (DateTime.TryParse(testeDataTeste, out dataTeste))
                {
                    if (dataTeste != DateTime.Today)
                    {
                        Util.GerarLog(TiposLog.Evento, String.Format("Abortando PFPOSWiFi. Data para teste diferente da data atual. Somente para versão de TESTE é necessário configurar o parâmetro DataTeste={0} (data do dia que realizará testes com POS DTEF), na seção [POSDTEF] do arquivo \\config\\cfwin.ini.", dataTeste.ToString("dd/MM/yyyy")));
                        return;
                    }
                }
                else
                {
                    Util.GerarLog(TiposLog.Evento, String.Format("Abortando PFPOSWiFi. Somente para versão de TESTE é necessário configurar o parâmetro DataTeste={0} (data do dia que realizará testes com POS DTEF), na seção [POSDTEF] do arquivo \\config\\cfwin.ini.", dataTeste.ToString("dd/MM/yyyy")));
                    return;
                }
                String testeCNPJ = arq.GetValue("POSDTEF", "CNPJTeste", "");
                if (Util.IsNullOrTrimEmpty(testeCNPJ))
                    testeCNPJ = "11222333000181";

                ServiceBusConnectionString = arq.GetValue("POSDTEF", "ServiceBus", "Endpoint=sb://pos-dev.example/;SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=<SHARED_ACCESS_KEY_DEV>");
                // Keeps only the digits of the identifier and left-pads them with zeros to 14. For
                // example, digits "123" give the queue name "smartposreq-00000000000123".
                QueueNameReqPOS = "smartposreq-" + Util.ObterApenasNumeros(testeCNPJ).PadLeft(14, '0');
            }
            else
            {
                // Connection string do Service Bus: the [POSDTEF] ServiceBus setting, or the production namespace.
                AMS.Profile.Ini arq = new AMS.Profile.Ini(Path.Combine(Util.PastaExecutavel, @"..\Config\cfwin.ini"));
                ServiceBusConnectionString = arq.GetValue("POSDTEF", "ServiceBus", "Endpoint=sb://pos-prod.example/;SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=<SHARED_ACCESS_KEY>");

                // Each till listens on its own request queue, named from the digits of its
                // registration serial number, while all tills reply on the shared response queue.
                QueueNameReqPOS = "smartposreq-" + Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv).PadLeft(14, '0');
            }

            QueueNameResponse = "smartposresp";

            // Only the request queue is checked and created; the response queue is neither checked
            // nor created here. When this fails, nothing is registered and the method returns,
            // which ends Iniciar.
            Boolean sucessoCriacaoFila = this.criarFilaServiceBus(ServiceBusConnectionString, QueueNameReqPOS);
            if (sucessoCriacaoFila)
            {
                queueClientReqPOS = new Microsoft.Azure.ServiceBus.QueueClient(ServiceBusConnectionString, QueueNameReqPOS);
                queueClientResponse = new Microsoft.Azure.ServiceBus.QueueClient(ServiceBusConnectionString, QueueNameResponse);

                // From this point messages can arrive on handler threads while the rest of this
                // method still runs.
                RegisterOnSessionHandlerAndReceiveSessionMessages();

                CacheDados.GerenciadorTEF_DTEF = DAO.RecuperarUnico<GerenciadorTEF>((Int32)ConfiguracoesSistemaGeral.GerenciadorTEF_DTEF);

                // Casts the profile number straight to the enum; any value other than CF_eSAT or
                // NFC_e ends up in the invalid-type branch of InicializarEmissaoDocumentoFiscal.
                TipoDocumentoFiscal = (TiposDocumentoFiscalParametro)Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoDocumentoFiscalPDV));

                Operacao.PrepararParaEfetivarOperacoesPOS();
                while (true)
                {
                    // True when the type is CF_eSAT and SAT is not yet active, or the type is
                    // NFC_e and NFC-e is not yet active. Setup is therefore retried every pass
                    // until it succeeds, and never called from here for any other type.
                    if ((!((TipoDocumentoFiscal != TiposDocumentoFiscalParametro.CF_eSAT) || (Sistema.SATAtivo))) || (TipoDocumentoFiscal == TiposDocumentoFiscalParametro.NFCe && !Sistema.NFCeAtiva))
                        InicializarEmissaoDocumentoFiscal(TipoDocumentoFiscal);

                    this.finalizarPreVendasComPagamentoRegistrado();

                    // Stale pre-sales are checked at most once every two minutes, while paid
                    // pre-sales are finalized on every two-second pass.
                    if ((DateTime.Now.Subtract(dataHoraUltimaVerificacaoPreVendasPendentes)).TotalMinutes > 2)
                    {
                        TratarPreVendasPendentes();
                        dataHoraUltimaVerificacaoPreVendasPendentes = DateTime.Now;
                    }

                    if (Sistema.ModoDesenvolvimento && dataTeste != DateTime.Today)
                    {
                        Util.GerarLog(TiposLog.Evento, String.Format("Abortando PFPOSWiFi. Data para teste diferente da data atual. Somente para versão de TESTE é necessário configurar o parâmetro DataTeste={0} (data do dia que realizará testes com POS DTEF), na seção [POSDTEF] do arquivo \\config\\cfwin.ini.", dataTeste.ToString("dd/MM/yyyy")));
                        return;
                    }

                    // Sets the pace of the loop: each pass finalizes up to three paid pre-sales,
                    // so at most three are finalized every two seconds.
                    Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// Uses the NamespaceManager management API to create the queue only when it is missing,
        /// with a 15-minute message time-to-live and a 1-minute lock. An existing queue keeps its
        /// own settings. Any error is logged and reported as false.
        /// </summary>
        private Boolean criarFilaServiceBus(String sbConnectionString, String queueName)
        {
            Boolean sucesso = false;
            try
            {
                NamespaceManager nmSB = NamespaceManager.CreateFromConnectionString(
                    sbConnectionString
                    );

                if (!nmSB.QueueExists(queueName))
                {
                    Util.GerarLog(TiposLog.Evento, "Fila não existe. Vai criar.");
                    QueueDescription queueDescription = new QueueDescription(queueName);
                    queueDescription.DefaultMessageTimeToLive = TimeSpan.FromMinutes(15);
                    queueDescription.LockDuration = TimeSpan.FromMinutes(1);

                    nmSB.CreateQueue(queueDescription);
                    Util.GerarLog(TiposLog.Evento, "Criou fila (OK).");
                }
                else
                {
                    Util.GerarLog(TiposLog.Evento, "Fila já existe (OK).");
                }
                sucesso = true;

            }
            catch (Exception ex)
            {
                sucesso = false;
                Util.GerarLog(TiposLog.Evento, "Erro ao criar fila de requisição: " + Util.GetExceptionDetails(ex) + "\r\n" + ex.StackTrace);
            }

            return sucesso;
        }

        static void RegisterOnSessionHandlerAndReceiveSessionMessages()
        {
            // Up to three messages are processed at once. AutoComplete is off, so a message is
            // removed from the queue only by the CompleteAsync call in ProcessMessagesAsync.
            var sessionHandlerOptions = new Microsoft.Azure.ServiceBus.MessageHandlerOptions(ExceptionReceivedHandler)
            {
                MaxConcurrentCalls = 3,
                AutoComplete = false
            };
            queueClientReqPOS.RegisterMessageHandler(ProcessMessagesAsync, sessionHandlerOptions);
        }

        /// <summary>
        /// Decodes the UTF-8 JSON body, routes it to its terminal's monitor, and completes the
        /// message only after routing returns. If routing throws, the message is not completed; the
        /// library passes the error to ExceptionReceivedHandler and the message becomes receivable
        /// again once its lock lapses.
        /// </summary>
        static async Task ProcessMessagesAsync(Message message, CancellationToken token)
        {
            Util.GerarLog(TiposLog.Evento, "Recebendo requisição do POS");
            Util.GerarLog(TiposLog.Evento, String.Format("Recebeu SessionId: {0}, SequenceNumber/Mensagem: {1} - {2}", message.SessionId, message.SystemProperties.SequenceNumber, System.Text.Encoding.UTF8.GetString(message.Body)));

            RequisicaoPOSDTEF requisicaoPOSDTEF = obterRequisicaoPOSDTEF(message);
            Util.GerarLog(TiposLog.Evento, "Obteve requisição do POS");
            // The message's ReplyToSessionId is passed as the session id the monitor will use for
            // its reply.
            tratarRequisicaoPorTerminal(requisicaoPOSDTEF, message.ReplyToSessionId);
            Util.GerarLog(TiposLog.Evento, "Tratou requisição do POS por terminal");

            await queueClientReqPOS.CompleteAsync(message.SystemProperties.LockToken);
        }

        /// <summary>
        /// Finds or creates the monitor for the request's terminal serial number and passes the
        /// request to it. Requests without content or without a serial number are logged and
        /// dropped.
        /// </summary>
        private static void tratarRequisicaoPorTerminal(RequisicaoPOSDTEF requisicaoPOSDTEF, String sessionId)
        {
            if (requisicaoPOSDTEF == null || requisicaoPOSDTEF.Cabecalho == null || Util.IsNullOrTrimEmpty(requisicaoPOSDTEF.Cabecalho.NumeroSeriePOS))
            {
                Util.GerarLog(TiposLog.Evento, "Requisição do POS descartada: conteúdo ou número de série do terminal ausente");
                return;
            }

            InteracaoPOSDTEF monitor;
            lock (lockMonitoresTerminal)
            {
                // The lookup and the add share one lock, so two concurrent requests from a new
                // terminal cannot create two monitors. A second monitor with the same serial would
                // make SingleOrDefault throw on every later request.
                monitor = monitoresTerminal.SingleOrDefault(m => m.NumeroSeriePOS == requisicaoPOSDTEF.Cabecalho.NumeroSeriePOS);
                if (monitor == null)
                {
                    monitor = new InteracaoPOSDTEF(requisicaoPOSDTEF.Cabecalho.NumeroSeriePOS, queueClientResponse);
                    monitoresTerminal.Add(monitor);
                    // Each new terminal gets its own thread running MonitorarPOS, started once
                    // when its monitor is created.
                    Thread threadMonitorPOS = new Thread(monitor.MonitorarPOS);
                    threadMonitorPOS.Start();
                }
            }

            // Called after the lock is released, so the list lock covers only the lookup and
            // creation and not the handling of the request.
            monitor.InformarRequisicaoPOSDTEF(requisicaoPOSDTEF, sessionId);
        }

        private static RequisicaoPOSDTEF obterRequisicaoPOSDTEF(Message message)
        {
            String strRequisicaoPOSDTEF = System.Text.Encoding.UTF8.GetString(message.Body);

            RequisicaoPOSDTEF requisicaoPOSDTEF = Util.ToObjectFromJson<RequisicaoPOSDTEF>(strRequisicaoPOSDTEF);

            return requisicaoPOSDTEF;
        }

        /// <summary>
        /// Errors are only logged; the returned completed task lets the message pump carry on.
        /// </summary>
        private static Task ExceptionReceivedHandler(Microsoft.Azure.ServiceBus.ExceptionReceivedEventArgs exceptionReceivedEventArgs)
        {
            Util.GerarLog(TiposLog.Evento, "Erro ao tratar requisição do POS: " + Util.GetExceptionDetails(exceptionReceivedEventArgs.Exception));
            return Task.CompletedTask;
        }

        /// <summary>
        /// With a terminal number, takes every unfinished pre-sale of that terminal regardless of
        /// age; with none, takes at most five unfinished pre-sales older than ten minutes.
        /// Pre-sales waiting for payment or for a reversal are left untouched. Rejected ones marked
        /// to finalize are only flagged finished. Every other state is flagged finished and marked
        /// discarded unless already saved, processed, aborted or discarded, and its reserved
        /// fuelings are released.
        /// </summary>
        public static void TratarPreVendasPendentes(Int32 numeroTerminal = 0)
        {
            Util.GerarLog(TiposLog.Evento, "iniciando tratamento de prevendas pendentes");
            IList<PreVendaTEF> prevendas;
            if (numeroTerminal > 0)
            {
                prevendas = Sistema.Sessao.QueryOver<PreVendaTEF>()
                    .WhereNot(p => p.Finalizado)
                    .And(p => p.NumeroTerminal == numeroTerminal)
                    .List();
            }
            else
            {
                // The five-row cap keeps one background pass short; any remaining stale pre-sales
                // are picked up by later passes two minutes apart.
                prevendas = Sistema.Sessao.QueryOver<PreVendaTEF>()
                    .WhereNot(p => p.Finalizado)
                    .And(p => p.DataHoraCPU < DateTime.Now.AddMinutes(-10))
                    .Take(5)
                    .List();
            }

            Util.GerarLog(TiposLog.Evento, String.Format("encontrou {0} prevendas pendentes", Util.IsNullOrEmpty(prevendas) ? 0 : prevendas.Count));

            if (!Util.IsNullOrEmpty(prevendas))
            {
                List<ComandoBD> comandosBD = new List<ComandoBD>();
                foreach (PreVendaTEF preVenda in prevendas)
                {
                    Util.GerarLog(TiposLog.Evento, String.Format("prevenda id {0} - situação '{1}'", preVenda.Id, Util.GetDescription(preVenda.Situacao)));
                    if (preVenda.Situacao == StatusPreVendaTEF.AguardandoPagamento || preVenda.Situacao == StatusPreVendaTEF.AutorizacaoRejeitadaAguardandoEstorno)
                    { // não tratar
                    }
                    else if (preVenda.Situacao == StatusPreVendaTEF.AutorizacaoRejeitadaFinalizar)
                    {
                        // Only the finished flag changes here; reserved fuelings are not released
                        // for this state.
                        Util.GerarLog(TiposLog.Evento, "marcando como finalizada");
                        preVenda.Finalizado = true;
                        comandosBD.Add(new ComandoBD(preVenda, TipoComandoBD.Update));
                    }
                    else
                    {
                        // These states keep their current situation when finalized; any other
                        // state falls to the else branch and is overwritten with
                        // PreVendaDescartada.
                        if ((preVenda.Situacao == StatusPreVendaTEF.PreVendaSalva || preVenda.Situacao == StatusPreVendaTEF.PagamentoProcessadoTEF || preVenda.Situacao == StatusPreVendaTEF.PreVendaAbortadaPeloCaixa) || preVenda.Situacao == StatusPreVendaTEF.PreVendaDescartada)
                        {
                            Util.GerarLog(TiposLog.Evento, "descartando prevenda - 1");
                        }
                        else
                        {
                            Util.GerarLog(TiposLog.Evento, "descartando prevenda - 2");
                            preVenda.Situacao = StatusPreVendaTEF.PreVendaDescartada;
                        }
                        preVenda.Finalizado = true;
                        comandosBD.Add(new ComandoBD(preVenda, TipoComandoBD.Update));
                        Util.GerarLog(TiposLog.Evento, "vai liberar abastecimentos reservados");
                        // Runs for each pre-sale before the batched updates are committed below,
                        // so the release happens even if that later commit fails.
                        Operacao.LiberarAbastecimentosReservadosPorPreVendaTEF(preVenda);
                    }
                }
                // All updates collected in the loop are sent together in one transactional call on
                // the shared session.
                DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
            }
        }

        // Efetiva finalização para prevendas que o pagamento já foi realizado e confirmado
        private void finalizarPreVendasComPagamentoRegistrado()
        {
            // In synchronous issuing mode this polling is skipped entirely.
            if (EmitirDocumentoFiscalModoSincrono)
                return;

            Util.GerarLog(TiposLog.Evento, "iniciando finalização de prevendas com pagamento registrado");
            // Takes at most three pre-sales whose numeric situation is PagamentoProcessadoTEF,
            // whatever their age.
            IList<PreVendaTEF> prevendas = Sistema.Sessao.QueryOver<PreVendaTEF>()
                .Where(p => p.SituacaoNumerica == (Int32)StatusPreVendaTEF.PagamentoProcessadoTEF)
                .Take(3)
                .List();

            Util.GerarLog(TiposLog.Evento, String.Format("encontrou {0} prevendas aguardando finalização", Util.IsNullOrEmpty(prevendas) ? 0 : prevendas.Count));

            if (!Util.IsNullOrEmpty(prevendas))
            {
                foreach (PreVendaTEF preVenda in prevendas)
                {
                    // Each pre-sale is completed through Operacao using this till's PDV number set
                    // by inicializarPOSDTEF.
                    Operacao.EfetivarPreVendaTEF(preVenda.Id, NumeroPDV);
                }
            }
        }

        /// <summary>
        /// Polls the exchange folder every second for dadospos.json and routes its JSON content as
        /// a terminal request with an empty session id.
        /// </summary>
        private void monitorarSimuladorPOS()
        {
            // Monitora a pasta para receber e responder requisições do POS
            String caminhoPasta = Path.Combine(DiretorioTrocaArquivosSimulador, "dadospos.json");
            String strRequisicaoPOSDTEF = String.Empty;

            while (true)
            {
                // Verifica se existe o arquivo de dados a transferir
                if (File.Exists(caminhoPasta))
                {
                    strRequisicaoPOSDTEF = File.ReadAllText(caminhoPasta);
                    // The file is deleted before the request is handled, so each file is processed
                    // once.
                    File.Delete(caminhoPasta);
                    tratarRequisicaoPorTerminal(Util.ToObjectFromJson<RequisicaoPOSDTEF>(strRequisicaoPOSDTEF), "");
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Tells every monitor, under the list lock, that the service is stopping. The queue
        /// clients, the message handler and the polling loop are not touched here.
        /// </summary>
        public void EncerrarOperacoesServico()
        {
            lock (lockMonitoresTerminal)
            {
                if (!Util.IsNullOrEmpty(monitoresTerminal))
                {
                    foreach (InteracaoPOSDTEF monitor in monitoresTerminal)
                    {
                        monitor.InformarEncerramentoServico();
                        Util.GerarLog(TiposLog.Evento, "PFPOSWiFi - Encerrado monitoramento do terminal " + monitor.NumeroSeriePOS);
                    }
                }
            }

            Util.GerarLog(TiposLog.Evento, "PFPOSWiFi - Encerrando o serviço");
        }

        /// <summary>
        /// Atualiza leitura perfis em memória somente se o dateTime do sistema for maior que a última atualização
        /// </summary>
        public void AtualizarLeituraParametrosPerfil()
        {
            lock (this.lockObject)
            {


                // The stored value must match dd/MM/yyyy HH:mm:ss exactly; an empty or malformed
                // value leaves dataHoraUltimoAjuste at MinValue.
                String dataHoraUltimoAjustePerfil = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.DataHoraUltimoAjustePerfil);
                DateTime dataHoraUltimoAjuste = DateTime.MinValue;
                DateTime.TryParseExact(dataHoraUltimoAjustePerfil, "dd/MM/yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out dataHoraUltimoAjuste);

                // Profiles reload when the stored adjustment time is later than the last one read,
                // or when nothing has been loaded yet.
                if (dataHoraUltimoAjuste > dataHoraAtualizacaoParametrosLidos ||
                    dataHoraAtualizacaoParametrosLidos == DateTime.MinValue)
                {
                    Perfil.RecarregarConteudoPerfisMemoria();
                    Sistema.VerificarAtivacaoAutomacaoBombas();
                    Bico.CarregarListaBicosDisponiveisParaVendaNestePDV();

                    dataHoraAtualizacaoParametrosLidos = dataHoraUltimoAjuste;
                    // With no valid stored time, the current time is kept instead, so a later
                    // reload happens only once a valid adjustment time later than now is stored.
                    if (dataHoraAtualizacaoParametrosLidos == DateTime.MinValue)
                        dataHoraAtualizacaoParametrosLidos = DateTime.Now;
                }
            }
        }
        /// <summary>
        /// Tries to bring up the fiscal device for the given type and sets the matching active flag
        /// and EmissaoDocumentoFiscalInicializada only on success. Each failure path leaves the
        /// flags unchanged and writes a reason to MensagemInconsistenciaEmissaoDocumentoFiscal. The
        /// polling loop calls it again on every pass while the flag stays off.
        /// </summary>
        public static void InicializarEmissaoDocumentoFiscal(TiposDocumentoFiscalParametro tipoDocumentoFiscal)
        {
            if (tipoDocumentoFiscal == TiposDocumentoFiscalParametro.CF_eSAT)
            {
                if (Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.SAT, 0, false))
                {
                    // SAT is started only when the SAT license is valid and the SATUsarFilaEnvio
                    // profile equals 1.
                    if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SATUsarFilaEnvio)) == 1)
                    {
                        ResultadoMetodo result = ComunicacaoSAT.Inicializar();
                        if (result.Sucesso)
                        {
                            Util.GerarLog(TiposLog.Evento, "SAT ativado.");
                            Sistema.SATAtivo = true;
                            EmissaoDocumentoFiscalInicializada = true;
                        }
                        else
                        {
                            MensagemInconsistenciaEmissaoDocumentoFiscal = "Sem comunicação com SAT.";
                            Util.GerarLog(TiposLog.Evento, "SAT não ativado.");
                            Util.GerarLog(TiposLog.Evento, "ERRO na inicialização do SAT: " + (result.Mensagem ?? "NULL"));
                        }
                    }
                    else
                    {
                        MensagemInconsistenciaEmissaoDocumentoFiscal = "Necessário configurar fila de SAT.";
                        Util.GerarLog(TiposLog.Evento, "SAT não ativado. Não está configurado para usar fila de SAT.");
                    }
                }
                else
                {
                    MensagemInconsistenciaEmissaoDocumentoFiscal = "Não possui licença para SAT.";
                    Util.GerarLog(TiposLog.Evento, "SAT não ativado. Não possui licença para SAT.");
                }
            }
            else if (tipoDocumentoFiscal == TiposDocumentoFiscalParametro.NFCe)
            {
                // NFC-e is set up only when issued through the MID-e client, which profile value 1
                // enables.
                CacheDados.EmitirNFCePeloMIDe = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NFCeUsaMIDeClient)) == 1;
                if (CacheDados.EmitirNFCePeloMIDe)
                {
                    //pega a numero da serie configurado no cfwin.ini
                    AMS.Profile.Ini arq = new AMS.Profile.Ini(Path.Combine(Util.PastaExecutavel, @"..\Config\cfwin.ini"));
                    // Read again from cfwin.ini with an empty default, so a missing or non-numeric
                    // series converts through Util.ToInt32 and is rejected unless it is above
                    // zero.
                    Int32 numeroSerieINIcfwin = Util.ToInt32(arq.GetValue("POSDTEF", "SerieNFCE", ""));

                    if (numeroSerieINIcfwin > 0)
                    {
                        Boolean ehContigencia = false;
                        ResultadoMetodo result = NFCe.Inicializar(out ehContigencia);
                        if (result.Sucesso)
                        {
                            Util.GerarLog(TiposLog.Evento, "NFC-e ativado.");
                            Sistema.NFCeAtiva = true;
                            EmissaoDocumentoFiscalInicializada = true;
                            // After a successful start, the series from the ini file is applied to
                            // PDV terminal 1, cast to Int16.
                            NFCe.AtualizarSerieNFCe(TipoTerminal.PDV, 1, (Int16)numeroSerieINIcfwin, true);
                        }
                        else
                        {
                            MensagemInconsistenciaEmissaoDocumentoFiscal = "Não inicializou NFC-e.";
                            Util.GerarLog(TiposLog.Evento, "NFC-e não ativado.");
                            Util.GerarLog(TiposLog.Evento, "ERRO na inicialização da NFC-e: " + (result.Mensagem ?? "NULL"));
                        }
                    }
                    else
                    {
                        MensagemInconsistenciaEmissaoDocumentoFiscal = "Necessário configurar Série NFC-e para POS";
                        Util.GerarLog(TiposLog.Evento, "NFC-e não ativado. Necessário configurar Série NFC-e para POS");
                    }
                }
                else
                {
                    MensagemInconsistenciaEmissaoDocumentoFiscal = "Necessário configurar NFC-e com MID-e Client.";
                    Util.GerarLog(TiposLog.Evento, "NFC-e não ativado. Não está configurado para usar MID-e.");
                }
            }
            else
            {
                // Any type other than CF_eSAT or NFC_e only records this message and activates
                // nothing.
                MensagemInconsistenciaEmissaoDocumentoFiscal = "Necessário configurar PDV para emitir CF-e-SAT ou NFC-e.";
                Util.GerarLog(TiposLog.Evento, "Documento fiscal configurado no PDV é inválido para integração com POS. Deve ser CF-e-SAT ou NFC-e.");
            }
        }
        #endregion
    }
}
