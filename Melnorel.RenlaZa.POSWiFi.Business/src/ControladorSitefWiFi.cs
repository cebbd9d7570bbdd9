/*
 * Runs a card-terminal service that reads its settings from an ini file, connects to the database
 * with retries, and loads the PDV, registry, profile and card data before it opens a TCP listener.
 * Iniciar drives the whole startup and then blocks inside the accept loop. Each terminal number
 * gets one MonitorTerminal on its own thread. Every monitor shares the single InteracaoSitefWiFi
 * held in pos, and each accepted socket is forwarded to that terminal's monitor.
 * EncerrarOperacoesServico notifies the monitors and closes the shared communication.
 * AtualizarLeituraParametrosPerfil reloads profile data under a lock, and only when the stored
 * change indicator is newer than the last load.
 */
using AMS.Profile;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RegistroBusiness = Melnorel.RenlaZa.Business.Registro;
using PDV = Melnorel.RenlaZa.Data.PDV;
using InformacoesAplicativo = Melnorel.RenlaZa.Business.InformacoesAplicativo;
using Bico = Melnorel.RenlaZa.Business.Bico;

namespace Melnorel.RenlaZa.POSWiFi.Business {
    public class ControladorSitefWiFi {

        private IDictionary<String, int> terminais = new Dictionary<String, int>();
        /// <summary>
        /// At most one monitor per terminal number: the accept loop adds one only when
        /// SingleOrDefault finds none, so the lookup never sees duplicates.
        /// </summary>
        private List<MonitorTerminal> monitoresTerminal;
        /// <summary>
        /// A single interaction object is created at listener start and passed to every monitor, so
        /// all terminals share it.
        /// </summary>
        private POS pos;
        /// <summary>
        /// Serializes AtualizarLeituraParametrosPerfil so two callers cannot reload profiles at the
        /// same time.
        /// </summary>
        private object lockObject = new object();
        /// <summary>
        /// Holds the change time of the last profile load; DateTime.MinValue means nothing has been
        /// loaded yet.
        /// </summary>
        private DateTime dataHoraAtualizacaoParametrosLidos { get; set; }
        /// <summary>
        /// Socket that accepts the terminals; EncerrarOperacoesServico closes it, which ends the
        /// accept loop and frees the port.
        /// </summary>
        private Socket listener;
        private bool encerrarServico = false;

        #region "Métodos Privados"

        /// <summary>
        /// All values come from the SITEFWIFI section of cfwin.ini in the Config folder beside the
        /// executable folder. Missing numeric keys default to 0, and missing flags default to
        /// false, except ImprimirDocumentoFiscalPOS, which defaults to true.
        /// </summary>
        private void lerConfiguracoes(out String servidor, out String porta, out String usuario, out int pdvId, out String bancoCFWin, out String senhaBancoCFWin, out int portaComunicacaoPOSWebServer, out int segundosEsperaTerminal, out int segundosEsperaImpressaoCupom, out bool solicitarCPFCliente, out bool identificarAtendente, out bool permitirOperacoesAdm, out bool imprimirDocumentoFiscalPOS) {
            var configuracoes = new Ini(Path.Combine(Util.PastaExecutavel, @"..\Config\cfwin.ini"));

            //INICIALMENTE PEGA CONFIGURAÇÕES DO BANCO DE DADOS

            servidor = configuracoes.GetValue("SITEFWIFI", "Servidor", "");
            porta = configuracoes.GetValue("SITEFWIFI", "Porta", "");
            bancoCFWin = configuracoes.GetValue("SITEFWIFI", "Banco", "");
            usuario = configuracoes.GetValue("SITEFWIFI", "Usuario", "");
            senhaBancoCFWin = String.Empty;
            bool senhaEncriptografiaIncorreta = false;
            // A decryption exception and an empty or blank result are handled the same way, so
            // both raise one invalid-password exception, which stops startup.
            try {
                senhaBancoCFWin = Sistema.DescriptografarSenha(configuracoes.GetValue("SITEFWIFI", "Senha", String.Empty));
            } catch {
                senhaEncriptografiaIncorreta = true;
            }
            if (Util.IsNullOrTrimEmpty(senhaBancoCFWin))
                senhaEncriptografiaIncorreta = true;
            if (senhaEncriptografiaIncorreta)
                throw new Exception("A criptografia da senha do banco de dados configurada é inválida");
            pdvId = configuracoes.GetValue("SITEFWIFI", "PDV", 0);
            // If this key is 0, IPEndPoint binds an ephemeral port chosen by the OS.
            portaComunicacaoPOSWebServer = configuracoes.GetValue("SITEFWIFI", "PortaComunicacaoPOSWebServer", 0);
            segundosEsperaTerminal = configuracoes.GetValue("SITEFWIFI", "SegundosEsperaTerminal", 0);
            segundosEsperaImpressaoCupom = configuracoes.GetValue("SITEFWIFI", "SegundosEsperaImpressao", 0);
            solicitarCPFCliente = configuracoes.GetValue("SITEFWIFI", "SolicitarCPFCliente", false);
            identificarAtendente = configuracoes.GetValue("SITEFWIFI", "IdentificarAtendente", false);
            // This flag is not read from the ini, so every monitor receives false.
            permitirOperacoesAdm = false;
            imprimirDocumentoFiscalPOS = configuracoes.GetValue("SITEFWIFI", "ImprimirDocumentoFiscalPOS", true);
        }

        #endregion

        #region "Métodos Públicos"

        public void Iniciar() {
            // In development mode, startup is delayed by ten seconds.
            if (CacheDados.ModoDesenvolvimento)
                Thread.Sleep(10 * 1000);

            // Any startup failure is only logged here, so Iniciar returns without listening. On
            // success it never returns, because inicializarSitefWiFi loops on Accept.
            try {
                Util.GerarLog(TiposLog.Arquivo, "Sitef WiFi - Iniciando serviço");

                int pdvId;
                String servidor, porta, usuario, bancoCFWin, senhaBancoCFWin;
                int portaComunicacaoPOSWebServer;
                int segundosEsperaTerminal;
                int segundosEsperaImpressaoCupom;
                bool solicitarCPFCliente;
                bool identificarAtendente;
                bool permitirOperacoesAdm;
                bool imprimirDocumentoFiscalPOS;
                lerConfiguracoes(
                    out servidor,
                    out porta,
                    out usuario,
                    out pdvId,
                    out bancoCFWin,
                    out senhaBancoCFWin,
                    out portaComunicacaoPOSWebServer,
                    out segundosEsperaTerminal,
                    out segundosEsperaImpressaoCupom,
                    out solicitarCPFCliente,
                    out identificarAtendente,
                    out permitirOperacoesAdm,
                    out imprimirDocumentoFiscalPOS);

                Operacao.ConexaoBancoCFWin = new ConexaoBancoDados();
                Operacao.ConexaoBancoCFWin.Servidor = servidor;
                Operacao.ConexaoBancoCFWin.Porta = porta;
                Operacao.ConexaoBancoCFWin.Banco = bancoCFWin;
                Operacao.ConexaoBancoCFWin.Usuario = usuario;
                Operacao.ConexaoBancoCFWin.Senha = senhaBancoCFWin;

                // Both flags are set before ConfigurarSessao so that the session is built for use
                // from several monitor threads.
                Sistema.UsarControleSessaoThreadSafe = true;
                Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread = true;

                bool tentarConexaoNovamente = false;
                int tentativas = 0; //3 vezes de tentativas para conexão com o BD
                // The connection is tried up to three times with six seconds between tries. For
                // example, three failures log attempts 1, 2 and 3 and then rethrow after about 12
                // seconds of waiting. A success on try 2 leaves the loop at once.
                do {
                    tentativas++;
                    tentarConexaoNovamente = false;
                    try {
                        Sistema.ConfigurarSessao(Operacao.ConexaoBancoCFWin);
                    } catch (Exception exErro) {
                        Util.GerarLog(TiposLog.Arquivo, "Erro na conexão com o BD (SitefWiFi): " + Util.GetExceptionDetails(exErro) + " - tentativa " + tentativas);
                        if (tentativas >= 3) //3 vezes de tentativas para conexão com o BD
                            throw exErro;
                        else {
                            Thread.Sleep(6000);
                            tentarConexaoNovamente = true;
                        }
                    }
                } while (tentarConexaoNovamente == true);

                //RECUPERAR PDV E INFORMAÇÕES DO APLICATIVO (PARA LER VERSÃO DO SISTEMA)
                var pdv = DAO.RecuperarUnico<PDV>(pdvId);
                // The PDV lookup needs the session configured above, and the configured PDV must
                // exist or startup stops.
                if (pdv == null)
                    throw new Exception(String.Format("O PDV {0} não foi encontrado no banco de dados configurado", pdvId));
                Sistema.RegistrarPDV(pdv);

                var info = InformacoesAplicativo.FromFile();
                if (info == null)
                    throw new Exception("Não foi possível encontrar o arquivo de informações do aplicativo.\r\nExecute o utilitário de instalação/atualização (UpdateCFWin.exe) para corrigir este problema.");
                else
                    info = Fiscal.VerificarVersaoSistemaInformacoesAplicativo(info);

                Sistema.InicializarRegistro();
                Sistema.Registro.CarregarDadosCertificado(RegistroBusiness.ObterRegistroBancoDados());

                CacheDados.UFRegistroCliente = Sistema.Registro.UF;
                CacheDados.UFsPAFECF = info.UFs_PAFECF;
                Sistema.InformacoesAplicativo = info;
                // This first call always loads, because the stored time is still MinValue.
                AtualizarLeituraParametrosPerfil();

                // Card networks and brands are loaded before the listener opens, so they are in
                // memory when the first terminal connects.
                Melnorel.RenlaZa.Business.Cartao.CarregarRedesBandeirasCartoes();

                inicializarSitefWiFi(pdvId, portaComunicacaoPOSWebServer, segundosEsperaTerminal, segundosEsperaImpressaoCupom, solicitarCPFCliente, identificarAtendente, permitirOperacoesAdm, imprimirDocumentoFiscalPOS);
            } catch (Exception ex) {
                Util.GerarLog(TiposLog.Arquivo, "ERRO PFPOSWiFi: " + Util.GetExceptionDetails(ex) + "\r\nStackTrace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Binds to the local IP, keeps a backlog of 10 pending connections, and then accepts until
        /// the service ends. For each connection, the first message is read on this thread before the next
        /// Accept, which routes the socket by its terminal number.
        /// </summary>
        private void inicializarSitefWiFi(int pdvId, int portaoComunicacaoPOSWebServer, int segundosEsperaTerminal, int segundosEsperaImpressaoCupom, bool solicitarCPFCliente, bool identificarAtendente, bool permitirOperacoesAdm, bool imprimirDocumentoFiscalPOS) {
            MensagemRecebidaSitef mensagem;
            pos = new InteracaoSitefWiFi(segundosEsperaTerminal, imprimirDocumentoFiscalPOS);
            monitoresTerminal = new List<MonitorTerminal>();

            IPAddress ip = Util.ObterEnderecoIPLocal();
            Int32 porta = portaoComunicacaoPOSWebServer;

            Util.GerarLog(TiposLog.Arquivo, String.Format("Inicializando POS Wifi - {0}:{1}", ip, porta));

            // Associar Socket ao Endereco Local
            IPEndPoint localEndPoint = new IPEndPoint(ip, porta);
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try {
                listener.Bind(localEndPoint);
                listener.Listen(10);

                while (!encerrarServico) {
                    Socket handler = listener.Accept();

                    //Recebe mensagem
                    var interFace = (this.pos as InteracaoSitefWiFi);
                    mensagem = interFace.ObterMensagem(handler);
                    // A connection that brings no whole message is dropped and the next one is
                    // awaited.
                    if (mensagem == null) {
                        handler.Close();
                        continue;
                    }

                    // The terminal number is parsed from each message, so one terminal
                    // reconnecting reuses its existing monitor.
                    MonitorTerminal monitor = monitoresTerminal.SingleOrDefault(m => m.NumeroTerminal == Util.ToInt32(mensagem.Terminal));
                    //CASO NÃO EXISTA MONITOR ESPECÍFICO PARA O TERMINAL, CRIA OBJETOS NECESSÁRIOS
                    if (monitor == null) {
                        // Per-terminal log objects are created on the shared pos before the
                        // monitor that will use them.
                        this.pos.InicializarObjetosLogPorTerminal(Util.ToInt32(mensagem.Terminal));
                        monitor = new MonitorTerminal(this.pos, Util.ToInt32(mensagem.Terminal), pdvId, segundosEsperaImpressaoCupom, solicitarCPFCliente, identificarAtendente, permitirOperacoesAdm);
                        monitoresTerminal.Add(monitor);

                        // Each new monitor gets its own thread running MonitorarStatusTerminal, so
                        // several terminals are watched in parallel.
                        Thread t = new Thread(new ThreadStart(monitor.MonitorarStatusTerminal));
                        t.Start();
                    }
                    (monitor.POS as InteracaoSitefWiFi).InformarMensagemRecebida(Util.ToInt32(mensagem.Terminal), handler, mensagem);
                }
            } catch (Exception ex) {
                // Errors here go only to the console, not to the log file, and they end the accept
                // loop; the closing of the listener by EncerrarOperacoesServico ends it this way.
                if (!encerrarServico)
                    Console.WriteLine(ex.ToString());
            } finally {
                listener.Close();
            }
        }

        /// <summary>
        /// The monitors are notified first, and then the shared pos communication and the listener
        /// are closed. pos is null when startup failed before the listener, so the close is skipped;
        /// a listener opened after this call is closed at once by the accept loop.
        /// </summary>
        public void EncerrarOperacoesServico() {
            encerrarServico = true;
            //INFORMA PARA OS TERMINAIS QUE O SERVIÇO FOI ENCERRADO
            if (!Util.IsNullOrEmpty(monitoresTerminal))
                foreach (MonitorTerminal monitor in monitoresTerminal) {
                    monitor.InformarEncerramentoServico();
                    Util.GerarLog(TiposLog.Arquivo, "PFPOSWiFi - Encerrado monitoramento do terminal " + monitor.NumeroTerminal);
                }
            if (pos != null) pos.EncerrarComunicacao();
            if (listener != null) listener.Close();
            Util.GerarLog(TiposLog.Arquivo, "PFPOSWiFi - Encerrando o serviço");
        }

        /// <summary>
        /// The indicator is parsed as dd/MM/yyyy HH:mm:ss; a failed parse yields MinValue.
        /// Profiles, pump automation and nozzles reload when the indicator is later than the stored
        /// time, or when nothing has been loaded yet. If the indicator holds time T and T was
        /// already loaded, nothing happens; once T moves forward, a reload follows.
        /// </summary>
        public void AtualizarLeituraParametrosPerfil() {
            lock (lockObject) {
                var dataAlteracaoTexto = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.IndicadorAlteracaoPerfil);

                DateTime dataAlteracao = DateTime.MinValue;
                DateTime.TryParseExact(dataAlteracaoTexto, "dd/MM/yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out dataAlteracao);

                if ((dataAlteracao > dataHoraAtualizacaoParametrosLidos) || dataHoraAtualizacaoParametrosLidos == DateTime.MinValue) {
                    Perfil.RecarregarConteudoPerfisMemoria();
                    Sistema.VerificarAtivacaoAutomacaoBombas();
                    Bico.CarregarListaBicosDisponiveisParaVendaNestePDV();
                    dataHoraAtualizacaoParametrosLidos = dataAlteracao;
                    // An unparseable indicator stores the current time instead, so that later
                    // calls see a loaded state. Because MinValue is never later than that time, no
                    // further reload happens until a parseable indicator passes it.
                    if (dataHoraAtualizacaoParametrosLidos == DateTime.MinValue)
                        dataHoraAtualizacaoParametrosLidos = DateTime.Now;
                }
            }
        }

        #endregion
    }
}
