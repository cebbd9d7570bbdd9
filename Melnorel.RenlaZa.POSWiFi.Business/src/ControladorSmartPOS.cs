/*
 * Starts the terminal service and keeps it running. Iniciar reads the SMARTPOS section of the INI
 * file through lerConfiguracoes, then builds and registers the database connection. It checks that
 * the configured PDV and a Caixa for it exist, then loads the registry, the profile parameters and
 * the card networks. inicializarSmartPOS copies the settings into public static fields and checks
 * the integration parameter. It then hosts the OWIN web app and polls every two seconds until
 * EncerrarOperacoesServico sets encerrarServico. The order matters: the connection must be defined
 * and opened before any query, and the parameter check must pass before the web host starts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using AMS.Profile;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Business.APIs.CRMBonus;
using Melnorel.RenlaZa.Data;
using Servico = Melnorel.RenlaZa.Business.APIs.CRMBonus.Servico;

using Microsoft.Owin.Hosting;
using NHibernate.Linq;
using Melnorel.RenlaZa.Data.Enum;
using Caixa = Melnorel.RenlaZa.Data.Caixa;
using Cartao = Melnorel.RenlaZa.Business.Cartao;
using Bico = Melnorel.RenlaZa.Business.Bico;
namespace Melnorel.RenlaZa.POSWiFi.Business
{
    class ControladorSmartPOS
    {
        /// <summary>
        /// These statics keep their defaults until inicializarSmartPOS overwrites them. If Iniciar
        /// returns early, because of an exception or because no Caixa exists, they keep these
        /// values.
        /// </summary>
        public static int NumeroPDV = 1;        
        public static int SegundosEsperaImpressao = 30;
        public static bool IdentificarAtendente = false;
        public static bool HabilitarFormaPagamentoDinheiro = false;
        public static bool HabilitarFormaPagamentoVoucher = false;
        public static bool HabilitarFormaPagamentoPrazo = false;
        public static bool HabilitarFormaPagamentoQRBeltaro = false;
        public static bool HabilitarVendaProdutos = false;
        public static bool HabilitarVendaAbastecimentos = false;
        public static bool HabilitarSolicitacaoLoginPOS = false;
        public static bool HabilitarVenPrcCustoMenor = false;
        /// <summary>
        /// Filled from the INI key codeActive, not from a key of the same name.
        /// </summary>
        public static string CodigoAtivacao = "";        
        public static string UsuarioSmartPos = "";
        public static string SenhaUsuarioSmartPos = "";
        public static int SerieNFCE = 0;
        public static int NumeroProximaNFCEGeradaPOS = 0;
        public static int PortaComunicacaoAC = 0;
        public static bool ExigirLoginUsuarioPOS = true;

        /// <summary>
        /// Assigned a new InteracaoSmartPOS only in inicializarSmartPOS, so it can still be null
        /// when EncerrarOperacoesServico runs.
        /// </summary>
        public static POS POS;
        /// <summary>
        /// Written by EncerrarOperacoesServico and read by the loop in inicializarSmartPOS after
        /// each two-second sleep, so a stop takes effect up to about two seconds later.
        /// </summary>
        private Boolean encerrarServico = false;
        /// <summary>
        /// Serializes AtualizarLeituraParametrosPerfil, so two callers can't compare timestamps and
        /// reload the profiles at the same time.
        /// </summary>
        private Object lockObject = new Object();
        /// <summary>
        /// Starts at MinValue, so the first pass of the polling loop always finds more than two
        /// minutes have elapsed.
        /// </summary>
        private DateTime dataHoraUltimaVerificacaoPreVendasPendentes = DateTime.MinValue;
        /// <summary>
        /// Defaults to DateTime.MinValue, which makes the first call to
        /// AtualizarLeituraParametrosPerfil always reload.
        /// </summary>
        private DateTime dataHoraAtualizacaoParametrosLidos { get; set; }

        /// <summary>
        /// Set only when ValidarParametroRemotoIntegracaoSmartPOS parses the parameter; otherwise
        /// it keeps its previous value, or null.
        /// </summary>
        public static ValorParametroIntegracaoSmartPOS ValorParametroIntegracaoSmartPOS { get; set; }
        public static Queue<System.Threading.Thread> threadSmartPos { get; set; }
        public static Mutex mutex { get; set; }
        public static IDictionary<String, Int32> Terminais = new Dictionary<String, Int32>();
        
        public ControladorSmartPOS()
        {
        }

        /// <summary>
        /// Reads every setting from cfwin.ini and returns them through out parameters. A database
        /// password that fails to decrypt or comes out blank throws. A terminal user password that
        /// fails to decrypt is only logged and left empty.
        /// </summary>
        void lerConfiguracoes(out string servidor, out string porta, out string bancoCFWin, out string usuario, out string senhaBancoCFWin, out int pdvId, out int segundosEsperaImpressao, out bool identificarAtentente, out bool habilitarFormaPagamentoDinheiro, out bool habilitarFormaPagamentoVoucher, out bool habilitarFormaPagamentoPrazo, out bool habilitarFormaPagamentoQRBeltaro,                              
                               out bool habilitarVendaProdutos, out bool habilitarVendaAbastecimentos, out bool habilitarSolicitacaoLoginPOS, out bool habilitarVenPrcCustoMenor, out string codigoAtivacao, out string usuarioSmartPos, out string senhaUsuarioSmartPos, out int serieNFCE, out int numeroProximaNFCEGeradaPOS,
                               out int portaComunicacaoAC)
        {
            // The path goes up one level from the executable's folder into a sibling Config
            // folder.
            Ini cfwinIni = new Ini(System.IO.Path.Combine(Util.PastaExecutavel, "..\\Config\\cfwin.ini"));
            servidor = cfwinIni.GetValue("SMARTPOS", "Servidor", "");
            porta = cfwinIni.GetValue("SMARTPOS", "Porta", "");
            bancoCFWin = cfwinIni.GetValue("SMARTPOS", "Banco", "");
            usuario = cfwinIni.GetValue("SMARTPOS", "Usuario", "");
            senhaBancoCFWin = string.Empty;
            // A decryption exception and a blank result are treated the same way: both throw the
            // same message, which Iniciar catches and logs before it stops.
            bool erroSenhaBancoCFWin = false;
            try
            {
                senhaBancoCFWin = Sistema.DescriptografarSenha(cfwinIni.GetValue("SMARTPOS", "Senha", string.Empty));
            }
            catch
            {
                erroSenhaBancoCFWin = true;
            }
            if (Util.IsNullOrTrimEmpty(senhaBancoCFWin)) erroSenhaBancoCFWin = true;

            if (erroSenhaBancoCFWin) throw new Exception("A criptografia da senha do banco de dados configurada é inválida");

            // Pre-assigned so the out parameter is definitely assigned even when the decryption
            // below throws and its result is never stored.
            senhaUsuarioSmartPos = "";

            pdvId = cfwinIni.GetValue("SMARTPOS", "PDV", 0);
            portaComunicacaoAC = cfwinIni.GetValue("SMARTPOS", "PortaComunicacaoAC", 0);
            // The INI default of 30 matches the static default of SegundosEsperaImpressao.
            segundosEsperaImpressao = cfwinIni.GetValue("SMARTPOS", "SegundosEsperaImpressao", 30);
            identificarAtentente = cfwinIni.GetValue("SMARTPOS", "IdentificarAtendente", false);
            habilitarFormaPagamentoDinheiro = cfwinIni.GetValue("SMARTPOS", "HabilitarFormaPagamentoDinheiro", false);
            habilitarFormaPagamentoVoucher = cfwinIni.GetValue("SMARTPOS", "HabilitarFormaPagamentoVoucher", false);
            habilitarFormaPagamentoPrazo = cfwinIni.GetValue("SMARTPOS", "HabilitarFormaPagamentoPrazo", false);
            habilitarFormaPagamentoQRBeltaro = cfwinIni.GetValue("SMARTPOS", "HabilitarFormaPagamentoQRBeltaro", false);
            habilitarVendaProdutos = cfwinIni.GetValue("SMARTPOS", "HabilitarVendaProdutos", false);
            habilitarVendaAbastecimentos = cfwinIni.GetValue("SMARTPOS", "HabilitarVendaAbastecimentos", false);
            // Read from the key ExigirLoginUsuarioPOS. The value reaches the static
            // HabilitarSolicitacaoLoginPOS through inicializarSmartPOS.
            habilitarSolicitacaoLoginPOS = cfwinIni.GetValue("SMARTPOS", "ExigirLoginUsuarioPOS", false);
            habilitarVenPrcCustoMenor = cfwinIni.GetValue("SMARTPOS", "HabilitarVenPrcCustoMenor", false);
            codigoAtivacao = cfwinIni.GetValue("SMARTPOS", "codeActive", string.Empty);
            // Looked up under the key as written here, UsuarioSmatPos. If that key is absent, the
            // value is empty.
            usuarioSmartPos = cfwinIni.GetValue("SMARTPOS", "UsuarioSmatPos", string.Empty);
            
            // Unlike the database password, a failure here lets start-up continue with
            // senhaUsuarioSmartPos still empty.
            try
            {
                senhaUsuarioSmartPos = Sistema.DescriptografarSenha(cfwinIni.GetValue("SMARTPOS", "SenhaUsuarioSmartPos", string.Empty));
            }
            catch (Exception ex)            
            {
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/ControladorSmartPOS - Erro Ao descriptografar a senha, verifique o arquivo config.ini");
                CacheDados.gravaLogSmartPos(ex.Message);
            }
                    


            // Both numbers default to 0 when their keys are absent.
            serieNFCE = cfwinIni.GetValue("SMARTPOS", "SerieNFCE", 0);
            numeroProximaNFCEGeradaPOS = cfwinIni.GetValue("SMARTPOS", "NumeroProximaNFCEGeradaPOS", 0);

            // Prepara uma nova coluna de operação para ser usada nas impressões e validação para efetivar a NFCe online no fim do turno
            Operacao.PrepararParaEfetivarOperacoesPOS();
        }

        /// <summary>
        /// Runs the whole start-up on the calling thread. On success it doesn't return until the
        /// service is stopped, because inicializarSmartPOS blocks in its polling loop. Exceptions
        /// are logged rather than rethrown, so the caller can't tell a failed start from a stop.
        /// </summary>
        public void Iniciar()
        {

            // In development mode, start-up is delayed by ten seconds.
            if (CacheDados.ModoDesenvolvimento)
                Thread.Sleep(10000);


            // The queue and the mutex are static and are created here only when not yet present,
            // so a second call in the same process reuses them.
            if (Util.IsNullOrEmpty(threadSmartPos))
                threadSmartPos = new Queue<System.Threading.Thread>();
            if (mutex == null)
                mutex = new System.Threading.Mutex();
            
            try
            {
                int pdvId;

                CacheDados.gravaLogSmartPos("Smart POS - Iniciando serviço");
                string nomeServidor, porta, bancoCFWin, usuario, senhaBancoCFWin, codigoAtivacao, usuarioSmartPos, senhaUsuarioSmartPos;
                int segundosEsperaImpressao, portaComunicacaoAC, serieNFCE, numeroProximaNFCEGeradaPOS;
                bool identificarAtendente, habilitarFormaPagamentoDinheiro, habilitarFormaPagamentoVoucher, habilitarFormaPagamentoPrazo, habilitarFormaPagamentoQRBeltaro, habilitarVendaProdutos, habilitarVendaAbastecimentos;
                bool habilitarSolicitacaoLoginPOS, habilitarVenPrcCustoMenor;

                // An invalid database password throws here and skips every later step, so no
                // connection is ever defined.
                lerConfiguracoes(out nomeServidor, out porta, out bancoCFWin, out usuario, out senhaBancoCFWin, out pdvId, out segundosEsperaImpressao, out identificarAtendente, out habilitarFormaPagamentoDinheiro,
                                 out habilitarFormaPagamentoVoucher, out habilitarFormaPagamentoPrazo, out habilitarFormaPagamentoQRBeltaro, out habilitarVendaProdutos, out habilitarVendaAbastecimentos, 
                                 out habilitarSolicitacaoLoginPOS, out habilitarVenPrcCustoMenor, out codigoAtivacao, out usuarioSmartPos, out senhaUsuarioSmartPos, out serieNFCE, out numeroProximaNFCEGeradaPOS, out portaComunicacaoAC);
                                                
                // inicializa dados de conexão padrões
                Operacao.ConexaoBancoCFWin = new ConexaoBancoDados();
                // The connection data must be registered before ObterUFRegistro, IniciarConexaoBD
                // and the queries below, all of which use it.
                Operacao.ConexaoBancoCFWin.Servidor = nomeServidor;
                Operacao.ConexaoBancoCFWin.Porta = porta;
                Operacao.ConexaoBancoCFWin.Banco = bancoCFWin;
                Operacao.ConexaoBancoCFWin.Usuario = usuario;
                Operacao.ConexaoBancoCFWin.Senha = senhaBancoCFWin;
                Sistema.DefinirConexaoBancoDados(Operacao.ConexaoBancoCFWin);

                // Both switches are set before any session is opened below.
                Melnorel.RenlaZa.Business.Sistema.UsarControleSessaoThreadSafe = true;
                Melnorel.RenlaZa.Business.Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread = true;
                Data.InformacoesAplicativo informacoesAplicativo = Melnorel.RenlaZa.Business.InformacoesAplicativo.FromFile();
                // Without the application information the start is aborted and the message is
                // logged by the catch.
                if (informacoesAplicativo == null) throw new Exception("Não foi possível encontrar o arquivo de informações do aplicativo.\r\nExecute o utilitário de instalação/atualização (UpdateCFWin.exe) para corrigir este problema.");

                // This value is provisional; it is overwritten from the loaded Registro further
                // down.
                CacheDados.UFRegistroCliente = Sistema.ObterUFRegistro(Operacao.ConexaoBancoCFWin);
                // The verified result replaces the local copy before it is stored in Sistema, so
                // later steps see the checked version.
                informacoesAplicativo = Fiscal.VerificarVersaoSistemaInformacoesAplicativo(informacoesAplicativo);
                Sistema.InformacoesAplicativo = informacoesAplicativo;
                CacheDados.UFsPAFECF = informacoesAplicativo.UFs_PAFECF;

                Sistema.ObterVersaoSistema();

                // Opens the connection that Sistema.Sessao uses for the PDV and Caixa queries that
                // follow.
                Sistema.IniciarConexaoBD();
                // Valida se existe o PDV solicitado pelo arquivo de configuração
                Data.PDV pdv = Sistema.Sessao.QueryOver<Data.PDV>()
                    .Where(p => p.Id == pdvId)
                    .Take(1).SingleOrDefault();
                // pdvId defaults to 0 when the INI has no PDV key, so a missing key usually ends
                // here with this message.
                if (pdv == null) throw new Exception($"O PDV {pdvId} não foi encontrado no banco de dados configurado");

                // Takes the first Caixa linked to the PDV. If none exists, the method logs and
                // returns without starting the web host, and the statics keep their defaults.
                Caixa caixa = Sistema.Sessao.QueryOver<Caixa>()
                    .Where(c => c.PDV == pdv)
                    .Take(1).SingleOrDefault();
                if(caixa == null) 
                {
                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/ControladorSmartPOS/Iniciar - Caixa Fechado.");
                    return;
                }
                else
                {
                    // Clears RealizandoVendaSmartPos and saves it on every start, so the service
                    // always begins with the flag false, whatever was stored.
                    caixa.RealizandoVendaSmartPos = false;
                    DAO.Salvar(caixa);
                }           
                 
                // The PDV must be registered before the units of measure, the registry and the
                // profile parameters are loaded.
                Sistema.RegistrarPDV(pdv);
                // Faz a carga das unidades de medida no cache para as cargas das funções sem o mesmo acontecer na hora de chamar a função CarregarPDV
                Melnorel.RenlaZa.Business.PDV.CarregarUnidadesMedida();                
                
                Sistema.InicializarRegistro();
                Sistema.Registro.CarregarDadosCertificado(Registro.ObterRegistroBancoDados());
                // The state now comes from the registry loaded from the database, replacing the
                // value set earlier from ObterUFRegistro.
                CacheDados.UFRegistroCliente = Sistema.Registro.UF;

                // Carrega os parâmetros a partir do perfil do PDV
                AtualizarLeituraParametrosPerfil();
                // Card networks are loaded only after the profile parameters have been refreshed.
                Cartao.CarregarRedesBandeirasCartoes();

                // Blocks until the service is stopped or the host fails.
                inicializarSmartPOS(pdvId, portaComunicacaoAC,
                                   segundosEsperaImpressao, identificarAtendente, habilitarFormaPagamentoDinheiro, habilitarFormaPagamentoVoucher,
                                   habilitarFormaPagamentoPrazo, habilitarFormaPagamentoQRBeltaro, habilitarVendaProdutos, habilitarVendaAbastecimentos,
                                   habilitarVenPrcCustoMenor, codigoAtivacao, usuarioSmartPos, senhaUsuarioSmartPos, habilitarSolicitacaoLoginPOS, 
                                   serieNFCE, numeroProximaNFCEGeradaPOS);
            }
            catch (Exception ex)
            {                                
                // The full exception details and the stack trace go to the log, and Iniciar then
                // returns normally.
                CacheDados.gravaLogSmartPos("ERRO Smart POS: " + Util.GetExceptionDetails(ex) + "\r\nStackTrace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Reloads the profiles, the pump automation check and the nozzle list only when the stored
        /// change time is newer than the last one read, or on the first call. Example: if the last
        /// read was 09:59:59 and the stored value is 10:00:00 on the same day, everything reloads;
        /// if the two are equal, nothing happens.
        /// </summary>
        public void AtualizarLeituraParametrosPerfil()
        {
            lock (lockObject)
            {
                string dataHoraUltimaAlteracaoParametroStr = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.DataHoraUltimaAlteracaoParametro);
                // The return value is ignored: unreadable or missing text leaves the result at
                // MinValue. With a null provider, the '/' and ':' in the format stand for the
                // current culture's separators.
                DateTime.TryParseExact(dataHoraUltimaAlteracaoParametroStr, "dd/MM/yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out DateTime dataHoraUltimaAlteracaoParametro);
                // When parsing failed, the left side is false, so only the first call, while the
                // field is still MinValue, reloads.
                if (dataHoraUltimaAlteracaoParametro > dataHoraAtualizacaoParametrosLidos || dataHoraAtualizacaoParametrosLidos == DateTime.MinValue)
                {
                    Perfil.RecarregarConteudoPerfisMemoria();
                    Sistema.VerificarAtivacaoAutomacaoBombas();
                    Bico.CarregarListaBicosDisponiveisParaVendaNestePDV();
                    dataHoraAtualizacaoParametrosLidos = dataHoraUltimaAlteracaoParametro;
                    // Without a readable stored time, the field is set to the current time. After
                    // that, reloads happen only once a parsable time later than that appears.
                    if(dataHoraAtualizacaoParametrosLidos == DateTime.MinValue)
                        dataHoraAtualizacaoParametrosLidos = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Copies the settings into the statics, creates POS and checks the integration parameter.
        /// It then starts the web host and polls until stopped. When the check fails, it returns
        /// without hosting anything.
        /// </summary>
        private void inicializarSmartPOS(int pdvId, int portaComunicacaoAC,
                                        int segundosEsperaImpressao, bool identificarAtendente, bool habilitarFormaPagamentoDinheiro, bool habilitarFormaPagamentoVoucher,
                                        bool habilitarFormaPagamentoPrazo, bool habilitarFormaPagamentoQRBeltaro, bool habilitarVendaProdutos, bool habilitarVendaAbastecimentos, 
                                        bool habilitarVenPrcCustoMenor,string codigoAtivacao, string usuarioSmartPos, string senhaUsuarioSmartPos, bool habilitarSolicitacaoLoginPOS,
                                        int serieNFCE, int numeroProximaNFCEGeradaPOS)
        {
            NumeroPDV = pdvId;
            SegundosEsperaImpressao = segundosEsperaImpressao;
            IdentificarAtendente = identificarAtendente;
            HabilitarFormaPagamentoDinheiro = habilitarFormaPagamentoDinheiro;
            HabilitarFormaPagamentoVoucher = habilitarFormaPagamentoVoucher;
            HabilitarFormaPagamentoPrazo = habilitarFormaPagamentoPrazo;
            HabilitarFormaPagamentoQRBeltaro = habilitarFormaPagamentoQRBeltaro;
            HabilitarVendaProdutos = habilitarVendaProdutos;
            HabilitarVendaAbastecimentos = habilitarVendaAbastecimentos;
            HabilitarSolicitacaoLoginPOS = habilitarSolicitacaoLoginPOS;
            HabilitarVenPrcCustoMenor = habilitarVenPrcCustoMenor ;
            CodigoAtivacao = codigoAtivacao;
            UsuarioSmartPos = usuarioSmartPos;
            SenhaUsuarioSmartPos = senhaUsuarioSmartPos;
            NumeroProximaNFCEGeradaPOS = numeroProximaNFCEGeradaPOS;
            SerieNFCE = serieNFCE;
            // Created before the parameter check, so EncerrarOperacoesServico can close its log
            // even when the check fails.
            POS = new InteracaoSmartPOS();
            IDisposable servidorWeb = null;

            if (!ValidarParametroRemotoIntegracaoSmartPOS())
            {
                CacheDados.gravaLogSmartPos("Smart POS - Não foi possivel realizar a integração com Smart POS.");
                return;
            }
        
            try
            {                 
                Servico.Inicializar(false, false);
                // The '*' host makes the listener accept requests for any host name on this port.
                // The port comes from PortaComunicacaoAC in the INI, with 0 as its default.
                String baseAddress = $"http://*:{portaComunicacaoAC}";
                // Disposing the returned object stops the host; the loop does this when a stop is
                // requested.
                servidorWeb = WebApp.Start<Startup>(url: baseAddress);
                while (true)
                {
                    // Each pass sleeps two seconds. It then reopens the database connection if its
                    // DbConnection exists but has been closed.
                    Thread.Sleep(2000);

                    // caso a conexão do sistema tenha caído, reconecte-a
                    if (Operacao.ConexaoBancoCFWin.DbConnection != null && Operacao.ConexaoBancoCFWin.DbConnection.State == System.Data.ConnectionState.Closed)
                        Sistema.IniciarConexaoBD(true);

                    // Always true on the first pass because of the MinValue start. After that, it
                    // is true about every two minutes, and only the timestamp is updated.
                    if (DateTime.Now.Subtract(dataHoraUltimaVerificacaoPreVendasPendentes).TotalMinutes > 2)
                    {                            
                        dataHoraUltimaVerificacaoPreVendasPendentes = DateTime.Now;
                    }
                    // Checked after the sleep and the reconnect, so a stop request waits for the
                    // current pass to finish.
                    if (encerrarServico)
                    {
                        CacheDados.gravaLogSmartPos("Smart POS - Parando owin");
                        servidorWeb.Dispose();
                        break;

                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from starting the host or from inside the loop ends the method
                // after logging; the loop is not entered again.
                servidorWeb?.Dispose();
                Console.Write(ex.Message);
                CacheDados.gravaLogSmartPos("Exception no serviço do SmartPOS");
                CacheDados.gravaLogSmartPos(ex.Message);
            }
        }

        /// <summary>
        /// Looks for the integration parameter first in the remote parameter
        /// UsuarioSenhaSmartPosBeltaro, then in the locally stored copy. It parses the text as JSON
        /// and, on success, stores the object in the static property and writes the text back to
        /// the local copy. Blank text or a failed parse returns false.
        /// </summary>
        public static Boolean ValidarParametroRemotoIntegracaoSmartPOS()
        {            
            string conteudoParametroRemoto = AdministracaoRemota.LerParametroRemoto("UsuarioSenhaSmartPosBeltaro");
            
            // Caso não haja configuração que controle a usuário e senha do SmartPOS no PDV, realizada durante a atualização, assume os parâmetros remotos caso existam.
            if (Util.IsNullOrTrimEmpty(conteudoParametroRemoto)) 
            {
                // The local copy saved by an earlier successful call is used when the remote value
                // is blank.
                conteudoParametroRemoto = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.ParametrosIntegracaoSmartPOS);
            }

            if (Util.IsNullOrTrimEmpty(conteudoParametroRemoto)) {
                return false;
            }

            ValorParametroIntegracaoSmartPOS valorParametroIntegracaoSmartPOS = null;
            try
            {
                // Parse errors are logged and leave the object null, so the method returns false
                // below.
                valorParametroIntegracaoSmartPOS = Util.ToObjectFromJson<ValorParametroIntegracaoSmartPOS>(conteudoParametroRemoto);
            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos("Smart POS - Erro na conversão do conteúdo do parâmetro remoto 'UsuarioSenhaSmartPosBeltaro' : " + Util.GetExceptionDetails(ex));
            }
            if (valorParametroIntegracaoSmartPOS == null) {
                return false;
            }

            // The static property changes only on this path, after a successful parse.
            ValorParametroIntegracaoSmartPOS = valorParametroIntegracaoSmartPOS;
            // Faz a gravação do parâmetro para caso o PDV fique sem conexão, ele assumir esse valor do parâmetro remoto.
            CacheDados.gravaLogSmartPos("Smart POS - Gravando parâmetro remoto integração Smart POS após a consulta.");
            // The raw text is written back even when it came from the local copy, which rewrites
            // the same value.
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ParametrosIntegracaoSmartPOS, conteudoParametroRemoto);
            
            return true;
        }

        /// <summary>
        /// Método responsável por encerrar o serviço da aplicação.
        /// </summary>
        public void EncerrarOperacoesServico()
        {
            // Only raises the flag, which the polling loop sees after up to about two seconds. The
            // POS log is closed right away, before that loop ends.
            encerrarServico = true;
            CacheDados.gravaLogSmartPos($"Smart POS - Encerrando o serviço");
            if (POS != null)
                POS.FecharArquivoLog();
        }
    }
}
