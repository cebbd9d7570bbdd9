/*
 * Starts and stops the terminal service. Iniciar reads the PAYGOWIFI ini section and sets the
 * shared database connection. It switches sessions to one per thread and retries the database
 * setup up to three times. It then loads and registers the PDV, application information, registry
 * and card data, and ensures a log folder exists. Finally it opens communication and starts one
 * MonitorTerminal thread per terminal, all sharing the pos field. Any failure during start-up is
 * logged and swallowed. EncerrarOperacoesServico later signals each stored monitor and closes
 * communication.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using AMS.Profile;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;

using Ini = AMS.Profile.Ini;
using PDV = Melnorel.RenlaZa.Data.PDV;
using Cartao = Melnorel.RenlaZa.Business.Cartao;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public class ControladorPayGoWiFi
    {
        /// <summary>
        /// This is filled only in inicializarPayGoWiFi and stays null if start-up fails earlier.
        /// That is why EncerrarOperacoesServico checks it with Util.IsNullOrEmpty before looping.
        /// </summary>
        private List<MonitorTerminal> monitoresTerminal;

        /// <summary>
        /// One POS instance serves every terminal. Each MonitorTerminal receives this same object
        /// plus its own terminal number, so per-terminal state lives in the monitors and in the
        /// objects created by InicializarObjetosLog.
        /// </summary>
        private POS pos;
        
        
        /// <summary>
        /// Reads everything from the PAYGOWIFI section. Missing text keys become "", missing
        /// numbers become 0 and missing flags become false. The password is the only value that can
        /// make it throw. An absent, blank or undecryptable Senha all end in the same exception,
        /// which Iniciar logs.
        /// </summary>
        private void lerConfiguracoes(out string servidor, out string porta, out string usuario, out int pdvId, out string bancoCFWin, out string senhaBancoCFWin, out int numeroTerminais, out int portaPrimeiroTerminal, out int segundosEsperaTerminal, out int segundosEsperaImpressaoCupom, out bool solicitarCPFCliente, out bool identificarAtendente, out bool permitirOperacoesAdm)
        {
            // The ini path is relative to the executable folder. It steps up one level and then
            // into Config, so Config is a sibling of that folder.
            Ini config = new Ini(Path.Combine(Util.PastaExecutavel, "..\\Config\\cfwin.ini"));

            servidor = config.GetValue("PAYGOWIFI", "Servidor", "");
            porta = config.GetValue("PAYGOWIFI", "Porta", "");
            bancoCFWin = config.GetValue("PAYGOWIFI", "Banco", "");
            usuario = config.GetValue("PAYGOWIFI", "Usuario", "");
            senhaBancoCFWin = string.Empty;

            bool criptografiaSenhaInvalida = false;
            // Any exception from decryption is folded into the same flag as a blank result. This
            // gives both cases one message, and the original exception is not logged.
            try { senhaBancoCFWin = Sistema.DescriptografarSenha(config.GetValue("PAYGOWIFI", "Senha", string.Empty)); }
            catch { criptografiaSenhaInvalida = true; }
            if (Util.IsNullOrTrimEmpty(senhaBancoCFWin)) criptografiaSenhaInvalida = true;

            if (criptografiaSenhaInvalida) throw new Exception("A criptografia da senha do banco de dados configurada é inválida");

            // The default of 0 matters downstream. A missing NumeroTerminais makes the monitor
            // loop run zero times, and a missing PDV id looks up PDV 0.
            pdvId = config.GetValue("PAYGOWIFI", "PDV", default(int));
            numeroTerminais = config.GetValue("PAYGOWIFI", "NumeroTerminais", default(int));
            portaPrimeiroTerminal = config.GetValue("PAYGOWIFI", "PortaPrimeiroTerminal", default(int));
            segundosEsperaTerminal = config.GetValue("PAYGOWIFI", "SegundosEsperaTerminal", default(int));
            segundosEsperaImpressaoCupom = config.GetValue("PAYGOWIFI", "SegundosEsperaImpressao", default(int));
            solicitarCPFCliente =  config.GetValue("PAYGOWIFI", "SolicitarCPFCliente", false);
            identificarAtendente =  config.GetValue("PAYGOWIFI", "IdentificarAtendente", false);
            permitirOperacoesAdm = config.GetValue("PAYGOWIFI", "PermitirOperacoesAdministrativas", false);
        }

        public void Iniciar()
        {
            // In development mode, start-up waits ten seconds before reading configuration.
            if (CacheDados.ModoDesenvolvimento) Thread.Sleep(10 * 1000);

            try
            {
                Util.GerarLog(TiposLog.LogImportacao, "PayGoWiFi - Iniciando serviço");
                
                int pdvId;
                string servidor, porta, usuario, bancoCFWin, senhaBancoCFWin;
                int numeroTerminais;
                int portaPrimeiroTerminal, segundosEsperaTerminal, segundosEsperaImpressaoCupom;
                bool solicitarCPFCliente, identificarAtendente, permitirOperacoesAdm;

                lerConfiguracoes(out servidor, out porta, out usuario, out pdvId, out bancoCFWin, out senhaBancoCFWin, out numeroTerminais, out portaPrimeiroTerminal, out segundosEsperaTerminal, out segundosEsperaImpressaoCupom, out solicitarCPFCliente, out identificarAtendente, out permitirOperacoesAdm);

                // This static connection object is filled before the retry loop because
                // Sistema.ConfigurarSessao receives it on every attempt.
                Operacao.ConexaoBancoCFWin = new ConexaoBancoDados();
                Operacao.ConexaoBancoCFWin.Servidor = servidor;
                Operacao.ConexaoBancoCFWin.Porta = porta;
                Operacao.ConexaoBancoCFWin.Banco = bancoCFWin;
                Operacao.ConexaoBancoCFWin.Usuario = usuario;
                Operacao.ConexaoBancoCFWin.Senha = senhaBancoCFWin;

                /* A criacao da sessao utilizando ISessionFactory cacheado em PostoFacilBanco.dll tem um problema.
                 * A ISession instanciada é compartilhada entre todas as threads.
                 * Desta forma, vale a criação de uma ISession por thread com sua própria conexão, na maneira tradicional de NHibernate.
                 * Dado a falta de necessidade do Fabrica na documentação do NHibernate para construção de ISessionFactory, disponibilizamos um booleano (UsarControleSessaoThreadSafe) 
                 * que, na sua criação, cria uma ISession a partir da ISessionFactory com sua própria conexão do ADO.NET.
                 */
                Sistema.UsarControleSessaoThreadSafe = true;

                // Both per-thread flags are set before this loop, so they are already in place
                // when ConfigurarSessao runs. Each failed attempt is logged with its number.
                // Attempts 1 and 2 sleep six seconds and retry. Attempt 3 rethrows to the outer
                // catch, so start-up gives up after at most three attempts and twelve seconds of
                // waiting.
                bool tentarNovamente = true;
                int tentativa = 0;

                //Usa uma conexao de banco por thread(a conexao do banco eh englobada pela sessao)
                Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread = true;

                while (tentarNovamente)
                {
                    tentativa++;
                    tentarNovamente = false;

                    try
                    {
                        //Configura a sessao do NHibernate cacheada da DLL e que pode ser usada em qualquer thread
                        Sistema.ConfigurarSessao(Operacao.ConexaoBancoCFWin);
                    }
                    catch (Exception ex)
                    {
                        Util.GerarLog(TiposLog.LogImportacao, "Erro na conexão com o BD (PayGoWiFi): " + Util.GetExceptionDetails(ex) + " - tentativa "+tentativa.ToString());
                        if (tentativa >= 3) { throw ex; }
                        Thread.Sleep(6 * 1000);
                        tentarNovamente = true;
                    }
                }

                // This needs the session configured above. A PDV id of 0 from a missing key, or
                // any unknown id, stops start-up here with the id in the message.
                PDV pdv = DAO.RecuperarUnico<PDV>(pdvId);
                if (pdv == null) { throw new Exception(string.Format("O PDV {0} não foi encontrado no banco de dados configurado", pdvId)); }  
                Sistema.RegistrarPDV(pdv);

                // A missing information file aborts start-up. The object read here is replaced by
                // the result of Fiscal.VerificarVersaoSistemaInformacoesAplicativo, and only that
                // result is stored in Sistema.InformacoesAplicativo.
                Data.InformacoesAplicativo infoAplicativo = RenlaZa.Business.InformacoesAplicativo.FromFile();
                if (infoAplicativo == null) throw new Exception("Não foi possível encontrar o arquivo de informações do aplicativo.\r\nExecute o utilitário de instalação/atualização (UpdateCFWin.exe) para corrigir este problema.");
                infoAplicativo = Fiscal.VerificarVersaoSistemaInformacoesAplicativo(infoAplicativo);

                // The registry must be initialised before its certificate data is loaded from the
                // database and before its UF is copied into CacheDados.
                Sistema.InicializarRegistro();
                Sistema.Registro.CarregarDadosCertificado(Registro.ObterRegistroBancoDados());
                CacheDados.UFRegistroCliente = Sistema.Registro.UF;
                CacheDados.UFsPAFECF = infoAplicativo.UFs_PAFECF;

                Sistema.InformacoesAplicativo = infoAplicativo;

                // Atualizar os parametros do perfil para a última versão da leitura serial
                Operacao.AtualizarLeituraParametrosPerfil();

                // Obter as redes e bandeiras das últimas leituras
                Cartao.CarregarRedesBandeirasCartoes();

                // The log folder sits under Util.PastaLogs and is created on first run. Its path
                // is passed to IniciarComunicacao.
                string pastaLogsPayGo = Path.Combine(Util.PastaLogs, "LogsPayGoWiFi");
                if (!Directory.Exists(pastaLogsPayGo)) { Directory.CreateDirectory(pastaLogsPayGo); }

                inicializarPayGoWiFi(pdvId, numeroTerminais, portaPrimeiroTerminal, segundosEsperaTerminal, segundosEsperaImpressaoCupom, solicitarCPFCliente, identificarAtendente, permitirOperacoesAdm, pastaLogsPayGo);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.LogImportacao, "ERRO PFPayGoWiFi: " + Util.GetExceptionDetails(ex) + "\r\nStackTrace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Communication opens once for all terminals, starting at portaPrimeiroTerminal. A false
        /// result throws, which ends in Iniciar's catch with no monitors started. Log objects are
        /// created only after communication succeeds.
        /// </summary>
        private void inicializarPayGoWiFi(int pdvId, int numeroTerminais, int portaPrimeiroTerminal, int segundosEsperaTerminal, int segundosEsperaImpressaoCupom, bool solicitarCPFCliente, bool identificarAtendente, bool permitirOperacoesAdm, string pastaLogsPayGo)
        {
            pos = new InteracaoPayGoWiFi();

            if(!pos.IniciarComunicacao("Beltaro", "Posto Facil", pastaLogsPayGo, portaPrimeiroTerminal, numeroTerminais, segundosEsperaTerminal))
                throw new Exception("Houve uma falha na tentativa de comunicação com os terminais.\r\nVerifique o log para mais informações.");

            pos.InicializarObjetosLog(numeroTerminais);

            monitoresTerminal = new List<MonitorTerminal>();
            // Terminals are numbered from 1, not 0. For example, three terminals give monitors 1,
            // 2 and 3, each on its own new thread running MonitorarStatusTerminal. These threads
            // are foreground by default, so they keep the process alive until they end.
            for (int nroTerminal = 1; nroTerminal <= numeroTerminais; nroTerminal++)
            {
                MonitorTerminal monitor = new MonitorTerminal(pos, nroTerminal, pdvId, segundosEsperaImpressaoCupom, solicitarCPFCliente, identificarAtendente, permitirOperacoesAdm);
                monitoresTerminal.Add(monitor);

                Thread monitorarTerminal = new Thread(new ThreadStart(monitor.MonitorarStatusTerminal));
                monitorarTerminal.Start();

                Util.GerarLog(TiposLog.LogImportacao, "PFPayGoWiFi - Iniciado monitoramento do terminal " + nroTerminal);

                // Starts are spaced 300 ms apart, so four terminals take about 1.2 seconds to
                // launch.
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Each monitor is signalled and logged in creation order before communication is closed.
        /// The method does not wait for the monitor threads to finish.
        /// </summary>
        public void EncerrarOperacoesServico()
        {
            if (!Util.IsNullOrEmpty(monitoresTerminal))
            {
                foreach (MonitorTerminal monitor in monitoresTerminal)
                {
                    monitor.InformarEncerramentoServico();
                    Util.GerarLog(TiposLog.LogImportacao, "PFPayGoWiFi - Encerrado monitoramento do terminal " + monitor.NumeroTerminal);
                }
            }

            // pos is null when Iniciar failed before inicializarPayGoWiFi, so this method can be
            // called after a failed start.
            if (pos != null) { pos.EncerrarComunicacao(); }

            Util.GerarLog(TiposLog.LogImportacao, "PFPayGoWiFi - Encerrando o serviço");
        }
    }
}
