/*
 * Starts and runs the service that links card terminals to the sales database. Iniciar reads the
 * POSAUTTAR section of the INI file, configures the database session with retries, registers the
 * PDV and loads system and profile data. It then hands off to inicializarPOSAuttar, which sends
 * settings to the client at UrlCTFClient, starts the OWIN endpoint and loops every two seconds
 * until shutdown. Each loop pass reopens a closed connection and, about every two minutes, calls
 * TratarPreVendasPendentes. That method asks the client for each open pre-sale's payment, then
 * either attaches the payment or closes the pre-sale and releases its reserved fuelings.
 */
using AMS.Profile;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.POSWiFi.Business.Auttar;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using PDV = Melnorel.RenlaZa.Data.PDV;
using Cartao = Melnorel.RenlaZa.Business.Cartao;
using Bico = Melnorel.RenlaZa.Business.Bico;
using Funcionario = Melnorel.RenlaZa.Business.Funcionario;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    /// <summary>
    /// Iniciar does not return until the service stops, because inicializarPOSAuttar loops until
    /// encerrarServico is set. EncerrarOperacoesServico therefore has to be called from another
    /// thread.
    /// </summary>
    class ControladorPOSAuttar
    {
        #region estaticos

        /// <summary>
        /// Created in inicializarPOSAuttar and null until then, which is why
        /// EncerrarOperacoesServico checks it before closing its log.
        /// </summary>
        public static POS POS;
        /// <summary>
        /// These defaults only hold until inicializarPOSAuttar copies in the INI values; if startup
        /// fails earlier, they stay as shown.
        /// </summary>
        public static int NumeroPDV = 1;
        public static string CodigoEmpresa = string.Empty;
        public static string CodigoLoja = string.Empty;
        /// <summary>
        /// After startup this is at least three characters, left-padded with zeros, so '7' becomes
        /// '007'.
        /// </summary>
        public static string CodigoPDVAuttar = string.Empty;
        /// <summary>
        /// The tax-receipt timeout sent to the client is this value plus three, so the default 8
        /// gives 11.
        /// </summary>
        public static int SegundosEsperaImpressaoDocumentoFiscal = 8;
        public static bool ImprimirDocumentoFiscalPOS = true;
        public static int NumeroColunasImpressao = 40;
        public static IDictionary<string, int> Terminais = new Dictionary<string, int>();
        /// <summary>
        /// Rebuilt from PortaComunicacaoCTFClient at startup. It is the base for the /settings and
        /// /payment calls.
        /// </summary>
        public static string UrlCTFClient = "http://localhost:8000";
        #endregion

        /// <summary>
        /// Change time of the parameters last applied. MinValue means nothing has been loaded yet,
        /// which forces the first reload.
        /// </summary>
        private DateTime dataHoraAtualizacaoParametrosLidos { get; set; }
        /// <summary>
        /// Set by EncerrarOperacoesServico and polled by the loop in inicializarPOSAuttar every two
        /// seconds.
        /// </summary>
        private Boolean encerrarServico = false;

        /// <summary>
        /// Starting at MinValue makes the first loop pass run the pending pre-sale sweep, since the
        /// gap is far above two minutes.
        /// </summary>
        private DateTime dataHoraUltimaVerificacaoPreVendasPendentes = DateTime.MinValue;

        /// <summary>
        /// Serialises AtualizarLeituraParametrosPerfil, so two callers cannot reload profiles and
        /// nozzles at the same time.
        /// </summary>
        private Object lockObject = new Object();

        public ControladorPOSAuttar()
        {
        }

        /// <summary>
        /// Missing text keys come back empty. Missing numbers and flags fall back to the defaults
        /// given: client port 8000, print wait 8 seconds, printing on. The PDV number and the
        /// endpoint port fall back to 0.
        /// </summary>
        private void lerConfiguracoes(out string servidor, out string porta, out string usuario, out int pdvId, out string bancoCFWin, out string senhaBancoCFWin,
                                       out int portaComunicacaoAC, out int portaComunicacaoCTFClient, out int segundosEsperaImpressaoCupom, out bool imprimirDocumentoFiscalPOS,
                                       out string codigoEmpresa, out string codigoLoja, out string codigoPDVAuttar)
        {
            // The path goes one level up from Util.PastaExecutavel, so the INI sits in a Config
            // folder beside the executable's folder.
            Ini arquivoINI = new Ini(Path.Combine(Util.PastaExecutavel, @"..\Config\cfwin.ini"));
            servidor = arquivoINI.GetValue("POSAUTTAR", "Servidor", "");
            porta = arquivoINI.GetValue("POSAUTTAR", "Porta", "");
            bancoCFWin = arquivoINI.GetValue("POSAUTTAR", "Banco", "");
            usuario = arquivoINI.GetValue("POSAUTTAR", "Usuario", "");
            senhaBancoCFWin = string.Empty;
            // A decryption exception and a blank decrypted value are handled the same way. Both
            // end startup with the same exception, which Iniciar logs.
            bool senhaInvalida = false;
            try
            {
                senhaBancoCFWin = Melnorel.RenlaZa.Business.Sistema.DescriptografarSenha(arquivoINI.GetValue("POSAUTTAR", "Senha", string.Empty));
            }
            catch
            {
                senhaInvalida = true;
            }
            if (Util.IsNullOrTrimEmpty(senhaBancoCFWin))
                senhaInvalida = true;
            if (senhaInvalida)
                throw new Exception("A criptografia da senha do banco de dados configurada é inválida");
            pdvId = arquivoINI.GetValue("POSAUTTAR", "PDV", 0);
            portaComunicacaoAC = arquivoINI.GetValue("POSAUTTAR", "PortaComunicacaoAC", 0);
            portaComunicacaoCTFClient = arquivoINI.GetValue("POSAUTTAR", "PortaComunicacaoCTFClient", 8000);            
            segundosEsperaImpressaoCupom = arquivoINI.GetValue("POSAUTTAR", "SegundosEsperaImpressao", 8);
            imprimirDocumentoFiscalPOS = arquivoINI.GetValue("POSAUTTAR", "ImprimirDocumentoFiscalPOS", true);
            codigoEmpresa = arquivoINI.GetValue("POSAUTTAR", "CodigoEmpresa", "").Trim();
            codigoLoja = arquivoINI.GetValue("POSAUTTAR", "CodigoLoja", "").Trim();
            // Trimmed and then left-padded to three characters, so ' 12 ' becomes '012'. Longer
            // values are kept unchanged.
            codigoPDVAuttar = arquivoINI.GetValue("POSAUTTAR", "CodigoPDVAuttar", "001").Trim().PadLeft(3, '0');            
        }

        /// <summary>
        /// Any exception during startup is logged as an emergency and Iniciar returns, leaving the
        /// web endpoint unstarted. On success the call blocks inside inicializarPOSAuttar until
        /// shutdown.
        /// </summary>
        public void Iniciar()
        {
            if (CacheDados.ModoDesenvolvimento)
                System.Threading.Thread.Sleep(10000);

            try
            {
                Util.GerarLog(TiposLog.Controle, "POS Auttar - Iniciando serviço");

                int pdvId;
                string servidor, porta, bancoCFWin, usuario, senhaBancoCFWin, codigoEmpresa, codigoLoja, codigoPDVAuttar;

                int portaComunicacaoAC;
                int portaComunicacaoCTFClient;
                int segundosEsperaImpressaoCupom;
                bool imprimirDocumentoFiscalPOS;

                lerConfiguracoes(out servidor, out porta, out usuario, out pdvId, out bancoCFWin, out senhaBancoCFWin,
                                  out portaComunicacaoAC, out portaComunicacaoCTFClient, out segundosEsperaImpressaoCupom, out imprimirDocumentoFiscalPOS,
                                  out codigoEmpresa, out codigoLoja, out codigoPDVAuttar);

                // The connection settings must be filled in before IniciarConexaoBD runs, because
                // it passes Operacao.ConexaoBancoCFWin to Sistema.ConfigurarSessao.
                Operacao.ConexaoBancoCFWin = new ConexaoBancoDados();
                Operacao.ConexaoBancoCFWin.Servidor = servidor;
                Operacao.ConexaoBancoCFWin.Porta = porta;
                Operacao.ConexaoBancoCFWin.Banco = bancoCFWin;
                Operacao.ConexaoBancoCFWin.Usuario = usuario;
                Operacao.ConexaoBancoCFWin.Senha = senhaBancoCFWin;

                // Both flags are set before the session is configured, so the session setup sees
                // them. The OWIN endpoint serves requests on threads other than the polling loop.
                Sistema.UsarControleSessaoThreadSafe = true;
                Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread = true;

                IniciarConexaoBD();

                // The PDV number from the INI must exist in the database; otherwise startup stops
                // with an exception that names the number.
                PDV pdv = DAO.RecuperarUnico<PDV>(pdvId);
                if (pdv == null)
                    throw new Exception(string.Format("O PDV {0} não foi encontrado no banco de dados configurado", pdvId));

                Sistema.RegistrarPDV(pdv);

                Melnorel.RenlaZa.Data.InformacoesAplicativo informacoesAplicativo = Melnorel.RenlaZa.Business.InformacoesAplicativo.FromFile();

                if (informacoesAplicativo == null)
                    throw new Exception("Não foi possível encontrar o arquivo de informações do aplicativo.\r\nExecute o utilitário de instalação/atualização (UpdateCFWin.exe) para corrigir este problema.");

                // The version check returns the instance to keep, and that returned instance is
                // what ends up in Sistema.InformacoesAplicativo.
                informacoesAplicativo = Fiscal.VerificarVersaoSistemaInformacoesAplicativo(informacoesAplicativo);
                Sistema.InicializarRegistro();
                Sistema.Registro.CarregarDadosCertificado(Registro.ObterRegistroBancoDados());

                CacheDados.UFRegistroCliente = Sistema.Registro.UF;
                CacheDados.UFsPAFECF = informacoesAplicativo.UFs_PAFECF;

                Sistema.InformacoesAplicativo = informacoesAplicativo;
                // This first call always reloads, because dataHoraAtualizacaoParametrosLidos is
                // still MinValue.
                AtualizarLeituraParametrosPerfil();
                Cartao.CarregarRedesBandeirasCartoes();

                // Does not return until shutdown or until an exception ends the loop inside.
                inicializarPOSAuttar(pdvId, portaComunicacaoAC, portaComunicacaoCTFClient, segundosEsperaImpressaoCupom, imprimirDocumentoFiscalPOS, codigoEmpresa, codigoLoja, codigoPDVAuttar);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Emergencia, "ERRO PFPOSWiFi: " + Util.GetExceptionDetails(ex) + "\r\nStackTrace: " + ex.StackTrace);
            }
        }

        public static void IniciarConexaoBD()
        {
            IniciarConexaoBD(false);
        }

        /// <summary>
        /// Tries up to three times to configure the session, six seconds apart, and rethrows the
        /// third failure to the caller. With resetConexao set, the connection is reset before each
        /// attempt; the polling loop uses this to recover a closed connection.
        /// </summary>
        public static void IniciarConexaoBD(Boolean resetConexao)
        {
            bool continuar = false;
            int tentativas = 0;
            do
            {
                tentativas++;
                continuar = false;
                try
                {
                    if (resetConexao)
                        Sistema.ResetConexaoBancoDados();
                    Sistema.ConfigurarSessao(Operacao.ConexaoBancoCFWin);
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Controle, "Erro na conexão com o BD (POS Auttar): " + Util.GetExceptionDetails(ex) + " - tentativa " + tentativas);

                    if (tentativas < 3)
                    {
                        System.Threading.Thread.Sleep(6000);
                        continuar = true;
                    }
                    else
                        throw ex;
                }
            }
            while (continuar);
        }

        /// <summary>
        /// Returns true only when the PDV query completes. A database failure surfaces as an
        /// exception rather than as false.
        /// </summary>
        public static Boolean TestarConexaoBD()
        {
            IList<PDV> pVendas = Sistema.Sessao.QueryOver<PDV>().List();

            return true;
        }

        /// <summary>
        /// Copies the startup settings into the static fields. It then builds two local URLs: the
        /// client URL from one port, and the base URL the OWIN host listens on from the other.
        /// </summary>
        private void inicializarPOSAuttar(int pdvId, int portaComunicacaoAC, int portaComunicacaoCTFClient, int segundosEsperaImpressaoDocumentoFiscal, bool imprimirDocumentoFiscalPOS, string codigoEmpresa, string codigoLoja, string codigoPDVAuttar)
        {            
            NumeroPDV = pdvId;
            CodigoEmpresa = codigoEmpresa;
            CodigoLoja = codigoLoja;
            CodigoPDVAuttar = codigoPDVAuttar;
            SegundosEsperaImpressaoDocumentoFiscal = segundosEsperaImpressaoDocumentoFiscal;
            ImprimirDocumentoFiscalPOS = imprimirDocumentoFiscalPOS;
            // Created before any step below can fail, so once startup gets this far
            // EncerrarOperacoesServico always finds it.
            POS = new InteracaoPOSAuttar();
            IDisposable webApp = null;
            try
            {
                UrlCTFClient = string.Format("http://localhost:{0}", portaComunicacaoCTFClient);

                string url = string.Format("http://localhost:{0}", portaComunicacaoAC);
                string posUrl = url + "/api/pos-auttar";                

                // These settings give the client the store name, the callback URL (posUrl) and the
                // tax-receipt timeout.
                SettingsAuttar settingsAuttar = new SettingsAuttar();
                settingsAuttar.StoreName = Sistema.Registro.RazaoSocialOuNomeFantasia;
                settingsAuttar.Automation.Url = posUrl;
                settingsAuttar.Automation.Name = "Posto Fácil";
                settingsAuttar.Automation.Version = Fiscal.ObterVersaoSistema().ToString(3);
                settingsAuttar.Automation.Provider = "Beltaro";
                
                // Three seconds more than the print wait, so 8 gives 11 and the client's wait
                // always exceeds the print wait.
                settingsAuttar.Integrator.TimeOuts.GetTaxReceipt = SegundosEsperaImpressaoDocumentoFiscal + 3; 

                // A failure to send the settings is only logged. The endpoint still starts, so the
                // service runs even when the client is not reachable yet.
                try
                {
                    var info = HttpRequest.Post<Object>(ControladorPOSAuttar.UrlCTFClient + "/settings", settingsAuttar, TiposLog.Integracao);                    
                }
                catch (Exception)
                {
                    Util.GerarLog(TiposLog.Integracao, "PFPOSWiFi - Não conseguiu definir 'settings' Auttar - continuar execução normalmente");
                }

                // Starts the OWIN host with the Startup class on the base URL. The returned handle
                // is what stops it, and the loop disposes it when it sees the shutdown flag.
                webApp = WebApp.Start<Startup>(url);
                while (true)
                {
                    Thread.Sleep(2000);

                    // Reconnects only when a connection object exists and is closed; a null
                    // DbConnection is left alone. If all three retries fail, the exception ends
                    // the loop through the catch below.
                    if (Operacao.ConexaoBancoCFWin.DbConnection != null && Operacao.ConexaoBancoCFWin.DbConnection.State == ConnectionState.Closed)
                        IniciarConexaoBD(true);

                    // Runs the sweep with terminal 0, which covers all terminals. The time is
                    // stamped after the sweep, so a slow sweep pushes the next one back; if the
                    // sweep throws, the loop ends through the catch.
                    if (DateTime.Now.Subtract(dataHoraUltimaVerificacaoPreVendasPendentes).TotalMinutes > 2)
                    {
                        TratarPreVendasPendentes(0);
                        dataHoraUltimaVerificacaoPreVendasPendentes = DateTime.Now;
                    }

                    // Checked after the other work, so a stop request waits up to two seconds plus
                    // any sweep that is running.
                    if (encerrarServico)
                    {
                        Util.GerarLog(TiposLog.Integracao, "PFPOSWiFi - Auttar - Parando owin");
                        webApp.Dispose();
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the loop ends up here. Its message is written to the
                // console, the web host is released and the exception goes on to Iniciar.
                Console.Write(e.Message);
                if (webApp != null)
                    webApp.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Only raises the flag and closes the POS log. The loop notices the flag within about two
        /// seconds and disposes the web host.
        /// </summary>
        public void EncerrarOperacoesServico()
        {
            encerrarServico = true;
            Util.GerarLog(TiposLog.Integracao, "PFPOSWiFi - Auttar - Encerrando o serviço");
            if (ControladorPOSAuttar.POS != null)
                ControladorPOSAuttar.POS.FecharArquivoLog();
        }

        /// <summary>
        /// Reloads profiles, pump automation and available nozzles only on the first call or when
        /// the stored change time is newer than the last one applied. The stored value must match
        /// dd/MM/yyyy HH:mm:ss; an empty or unparsable value leaves MinValue.
        /// </summary>
        public void AtualizarLeituraParametrosPerfil()
        {
            lock (lockObject)
            {
                String valorParametros = Melnorel.RenlaZa.Business.Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.DataHoraParametrosAlterados);
                DateTime dataHoraParametroAlterados = DateTime.MinValue;
                DateTime.TryParseExact(valorParametros, "dd/MM/yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out dataHoraParametroAlterados);
                if (dataHoraParametroAlterados > dataHoraAtualizacaoParametrosLidos || dataHoraAtualizacaoParametrosLidos == System.DateTime.MinValue)
                {
                    Perfil.RecarregarConteudoPerfisMemoria();
                    Sistema.VerificarAtivacaoAutomacaoBombas();
                    Bico.CarregarListaBicosDisponiveisParaVendaNestePDV();
                    dataHoraAtualizacaoParametrosLidos = dataHoraParametroAlterados;

                    // When no change time could be parsed, the current time is stored instead.
                    // Later calls then skip the reload until a stored change time newer than that
                    // moment appears.
                    if (dataHoraAtualizacaoParametrosLidos == DateTime.MinValue)
                        dataHoraAtualizacaoParametrosLidos = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// With a terminal number above 0, loads every unfinished pre-sale of that terminal,
        /// whatever its age. With 0 or less, loads at most five unfinished pre-sales older than ten
        /// minutes, which is what the polling loop uses. Updates collected in comandos are written
        /// together at the end.
        /// </summary>
        public static void TratarPreVendasPendentes(int numeroTerminal)
        {
            Util.GerarLog(TiposLog.Transacao, "iniciando tratamento de prevendas pendentes");

            IList<PreVendaTEF> pendentes;
            if (numeroTerminal > 0)
            {
                pendentes = Sistema.Sessao.QueryOver<PreVendaTEF>()
                    .WhereNot(p => p.Finalizado)
                    .And(p => p.NumeroTerminal == numeroTerminal).List();
            }
            else
            {
                pendentes = Sistema.Sessao.QueryOver<PreVendaTEF>()
                   .WhereNot(p => p.Finalizado)
                   .And(p => p.DataHoraCPU < DateTime.Now.AddMinutes(-10))
                   .Take(5)
                   .List();
            }

            Util.GerarLog(TiposLog.Transacao, string.Format("encontrou {0} prevendas pendentes", Util.IsNullOrEmpty(pendentes) ? 0 : pendentes.Count));

            if (!Util.IsNullOrEmpty(pendentes))
            {
                List<ComandoBD> comandos = new List<ComandoBD>();

                foreach (PreVendaTEF pendente in pendentes)
                {
                    Util.GerarLog(TiposLog.Transacao, string.Format("prevenda id {0} - situação '{1}'", pendente.Id, Util.GetDescription(pendente.Situacao)));
                    if (pendente.Situacao == StatusPreVendaTEF.EmCaptura || pendente.Situacao == StatusPreVendaTEF.CapturandoPagamento)
                    {
                        //Prevendas em captura, não precisa informar e não deve marcar como finalizada
                    }
                    else if (pendente.Situacao == StatusPreVendaTEF.ComCapturaTransacao)
                    {
                        // Looks up the payment by NIDTransacaoTEF. If a payment is found, it goes
                        // to AdicionarPagamento and nothing is queued here. If the answer is 404,
                        // the pre-sale is closed with FinalizadaComErroPOS and its fuelings are
                        // released. Any other status returns false, so the pre-sale stays open for
                        // the next sweep.
                        try
                        {
                            PagamentoAuttar pagamentoRecuperado = null;
                            if (consultarPagamento(CodigoEmpresa, CodigoLoja, CodigoPDVAuttar, pendente.NIDTransacaoTEF, out pagamentoRecuperado))
                            {
                                if (pagamentoRecuperado != null)
                                {
                                    Util.GerarLog(TiposLog.Transacao, string.Format("encontrou pagamento - {0}", Util.ToJson(pagamentoRecuperado)));
                                    AdicionarPagamento(pendente, pagamentoRecuperado);
                                }
                                else
                                {
                                    Util.GerarLog(TiposLog.Transacao, string.Format("não encontrou pagamento"));
                                    pendente.Situacao = StatusPreVendaTEF.FinalizadaComErroPOS;
                                    pendente.Finalizado = true;
                                    comandos.Add(new ComandoBD(pendente, TipoComandoBD.Update));

                                    Util.GerarLog(TiposLog.Transacao, string.Format("vai liberar abastecimentos reservados"));
                                    // The release happens at once, before the queued status change
                                    // is written at the end of the sweep.
                                    Operacao.LiberarAbastecimentosReservadosPorPreVendaTEF(pendente);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The exception is logged per pre-sale, so one failing lookup does not
                            // stop the others in the same sweep.
                            Util.GerarLog(TiposLog.Transacao, Util.GetExceptionDetails(ex));
                        }
                    }
                    else if (pendente.Situacao == StatusPreVendaTEF.CapturaTransacaoOk)
                    {
                        // The capture has already succeeded, so only Finalizado is set and the
                        // status is kept.
                        Util.GerarLog(TiposLog.Transacao, string.Format("marcando como finalizada"));
                        pendente.Finalizado = true;
                        comandos.Add(new ComandoBD(pendente, TipoComandoBD.Update));
                    }
                    else
                    {
                        // Every other status is closed as a POS error and its fuelings released,
                        // just like a payment that was not found.
                        Util.GerarLog(TiposLog.Transacao, string.Format("descartando prevenda"));

                        pendente.Situacao = StatusPreVendaTEF.FinalizadaComErroPOS;
                        pendente.Finalizado = true;
                        comandos.Add(new ComandoBD(pendente, TipoComandoBD.Update));

                        Util.GerarLog(TiposLog.Transacao, string.Format("vai liberar abastecimentos reservados"));
                        Operacao.LiberarAbastecimentosReservadosPorPreVendaTEF(pendente);
                    }
                }
                // Writes all queued updates in one call on the shared session. The list is empty
                // when every pre-sale is still in capture or had its payment found.
                DAO.ExecutarComandosTransacionados(comandos, Sistema.Sessao);
            }
        }

        /// <summary>
        /// Calls the client's /payment endpoint with the company, store and POS codes and the
        /// transaction id as query values, inserted as given. A 2xx status returns true with the
        /// payment, 404 returns true with null, and any other status returns false. The caller
        /// treats true with null as a payment that does not exist.
        /// </summary>
        private static Boolean consultarPagamento(string codigoEmpresa, string codigoLoja, string codigoPDVAuttar, string businessTransactionId, out PagamentoAuttar pagamentoAuttar)
        {
            pagamentoAuttar = null;

            bool sucesso = false;

            string endpoint = UrlCTFClient + "/payment";
            string resource = string.Format("?company_code={0}&store_code={1}&pos_code={2}&business_transaction_id={3}", codigoEmpresa, codigoLoja, codigoPDVAuttar, businessTransactionId);
            endpoint = endpoint + resource;

            Util.GerarLog(TiposLog.Transacao, string.Format("vai consultar pagamento - {0}", endpoint));
            dynamic info = HttpRequest.Get<Object>(endpoint, TiposLog.Transacao, false);

            // The response is read as dynamic, and its status field is parsed from text. For
            // example, '200' gives 200, which is in range, so the data field is serialised back to
            // JSON and read as PagamentoAuttar.
            int status = Util.ToInt32((string)info.status);
            sucesso = true;

            if ((status >= 200) && (status <= 299))
            {
                pagamentoAuttar = Util.ToObjectFromJson<PagamentoAuttar>(Util.ToJson((object)info.data));
            }
            else if (status == 404)
            {
                //retornar null sem tratamento adicional
            }
            else
                sucesso = false;

            return sucesso;
        }

        /// <summary>
        /// Fills in the customer document and attendant from the payment, builds the TEF
        /// transaction and hands both to Operacao.AdicionarPagamentoPreVendaTEF. The return value
        /// is that call's result.
        /// </summary>
        public static Boolean AdicionarPagamento(PreVendaTEF preVendaTEF, PagamentoAuttar pagamentoAuttar)
        {
            // Leading zeros are removed, so '00012345678' becomes '12345678'. The attendant is
            // looked up by IdEmployee after conversion to a number.
            preVendaTEF.CPFCNPJCliente = pagamentoAuttar.ConsumerIdentification.TrimStart('0');
            preVendaTEF.Atendente = Funcionario.RecuperarPorCodigo(Util.ToInt32(pagamentoAuttar.IdEmployee));

            TransacaoAuttar transacao = ControladorPOSAuttar.ObterDadosTransacaoTEF(pagamentoAuttar);

            bool sucesso = Operacao.AdicionarPagamentoPreVendaTEF(preVendaTEF, transacao, null);

            return sucesso;
        }

        /// <summary>
        /// Maps a payment to a TransacaoAuttar, and a null payment gives null. The product code
        /// picks the payment type and condition. The time stamp is the local time of the mapping,
        /// not a time taken from the payment.
        /// </summary>
        public static TransacaoAuttar ObterDadosTransacaoTEF(PagamentoAuttar pagamentoAuttar)
        {
            TransacaoAuttar transacao = null;
            
            if (pagamentoAuttar != null)
            {
                transacao = new TransacaoAuttar();
                transacao.CodigoAutorizacao = pagamentoAuttar.ApprovalCode;
                // Brand, acquirer and authorizer are trimmed. The approval code, the NSUs and the
                // amount are copied unchanged.
                transacao.NomeBandeira = pagamentoAuttar.CardBrand.Trim();
                transacao.NomeAdquirente = pagamentoAuttar.Acquirer.Trim();
                transacao.NomeAutorizadora = pagamentoAuttar.Authorizer.Trim();

                // For example, ProductCode '113' converts to 113 and selects Cartao with
                // Parcelado, while an unlisted code such as '999' falls to the default.
                switch (Util.ToInt32(pagamentoAuttar.ProductCode))
                {
                    case 112: // (Credito à Vista)
                        transacao.TipoPagamentoTEF = TiposPagamentoTEF.Cartao;
                        transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
                        break;
                    case 113: // (Parcelado Loja)
                        transacao.TipoPagamentoTEF = TiposPagamentoTEF.Cartao;
                        transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.Parcelado;
                        break;
                    case 114: // (Parcelado Adm)
                        transacao.TipoPagamentoTEF = TiposPagamentoTEF.Cartao;
                        transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.Parc_Adm;
                        break;
                    case 101: // (Dinheiro)
                        transacao.TipoPagamentoTEF = TiposPagamentoTEF.TEF;
                        transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
                        break;
                    case 103: // (Débito)
                        transacao.TipoPagamentoTEF = TiposPagamentoTEF.TEF;
                        transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.Loja;
                        break;
                    case 104:// (Transfer Credit Card)
                    case 105:// (Multi Line Banking)
                    case 108:// (b2b Online Italy)
                    case 109:// (Product Code)
                        transacao.TipoPagamentoTEF = TiposPagamentoTEF.TEF;
                        transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.Parcelado;
                        break;
                    case 106: // (Prepaid)
                        transacao.TipoPagamentoTEF = TiposPagamentoTEF.Cheque;
                        transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
                        break;
                    case 225: // (Vale Gasolina)
                        transacao.TipoPagamentoTEF = TiposPagamentoTEF.Cheque;
                        transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
                        break;

                    default: // O que não estiver setado vai como CARTÃO CRÉDITO A VISTA
                        transacao.TipoPagamentoTEF = TiposPagamentoTEF.Cartao;
                        transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
                        break;
                }

                transacao.DataHora = DateTime.Now;
                transacao.NSUHost = pagamentoAuttar.NsuAuthorizer;
                transacao.NSU_CTF = pagamentoAuttar.NsuCtf;
                transacao.Valor = pagamentoAuttar.Amount;
                // The installment count arrives as text and is converted by Util.ToInt32.
                transacao.NumeroParcelas = Util.ToInt32(pagamentoAuttar.Installments);
            }

            return transacao;
        }
    }
}
