/*
 * Keeps another Windows service, PFAtualizadorCaixa, running and up to date. Iniciar reads the
 * settings once and then loops, calling executar on each pass until a pararServicos.cmd file
 * appears in the Bin folder. Each pass runs the version check and then the status check, and each
 * check is skipped until its own interval in minutes has passed. The version check reads the
 * customer's CNPJ and asks an HTTP API which zip packages that customer may get. When the newest
 * valid package is newer than the installed executable, it is downloaded into a Versoes folder,
 * checked by MD5, confirmed to the API, unzipped, and copied over the stopped service's files, and
 * then the service is started again. The static fields carry the check times, the current
 * interval, cached folders and the download flags between passes, and GerarLog writes every step
 * to a daily log under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net;
using System.IO.Compression;
using Beltaro.PostoFacil;
using Beltaro.PostoFacil.Servicos;
using Beltaro.PostoFacil.ClassesAPIArquivosDownload;

namespace Beltaro.PostoFacil.AtualizadorServico {
    /// <summary>
    /// Everything is static, so the check times, intervals and download flags are shared by the
    /// loop thread and the WebClient event handlers for the life of the process.
    /// </summary>
    public static class Operacoes {
        #region Propriedades e variáveis

        /// <summary>
        /// Filled by each version check from RegCliente.sys. It is used in the API URLs and
        /// compared with the CNPJs the API returns.
        /// </summary>
        private static string cnpj = null;
        private static string pastaBin = null;
        private static string pastaLogs = null;
        /// <summary>
        /// The service name is used with ServiceController, while the subfolder name is where that
        /// service's files and Config.cfg are looked for under the Bin folder.
        /// </summary>
        private static string nomeServicoMonitorado = "PFAtualizadorCaixa";
        private static string nomeSubpastaServicoMonitorado = "AtualizadorCaixa";
        private static string urlAPI = null;
        /// <summary>
        /// These three values come from obterConfiguracoes and are in minutes. They are compared
        /// with TotalMinutes since the last check of each kind.
        /// </summary>
        private static int intervaloMinutosParaVerificarExecucaoServico;
        private static int intervaloMinutosParaVerificarAtualizacaoServico_SituacaoNormal;
        private static int intervaloMinutosParaVerificarAtualizacaoServico_AposErro;
        /// <summary>
        /// The interval the version check actually waits. executar sets it to the normal or the
        /// after-error value, depending on how the last real check ended.
        /// </summary>
        private static int intervaloMinutosParaProximaVerificacaoAtualizacaoServico;
        /// <summary>
        /// Cached by obterPastaServicoMonitorado. Several methods assign it again through that
        /// getter, and the value stays the same each time.
        /// </summary>
        private static string pastaServicoMonitorado = null;
        private static string nomeExecutavelServicoMonitorado = "PFAtualizadorCaixa.exe";
        /// <summary>
        /// MinValue means the check has never run, so the first pass of each check always runs.
        /// </summary>
        private static DateTime dataHoraUltimaVerificacaoExecucaoServico = DateTime.MinValue;
        private static DateTime dataHoraUltimaVerificacaoAtualizacaoVersaoServico = DateTime.MinValue;
        /// <summary>
        /// Download state that the WebClient completion handler writes and the polling loop in
        /// baixarArquivo reads. baixarArquivo resets all of it before each download.
        /// </summary>
        private static Exception erroDownload = null;
        private static bool downloadCompleted = false;
        private static bool downloadCanceled = false;
        /// <summary>
        /// Serializes the progress handler, which WebClient can raise while other progress events
        /// are still being handled.
        /// </summary>
        private static object lockObjectAlteracaoPercentualDownload = new object();
        /// <summary>
        /// Starts at -1 so that a first report of 0% is still logged.
        /// </summary>
        private static int ultimoPercentualDownloadLogado = -1;

        /// <summary>
        /// obterConfiguracoes reads this to choose the homologation or production keys and fallback
        /// values. It only has an effect if it is set before Iniciar runs.
        /// </summary>
        public static bool ModoTeste { get; set; }
        /// <summary>
        /// In this class it is only read, by the polling loop in baixarArquivo, to cancel a
        /// download in progress.
        /// </summary>
        public static bool Encerrando { get; set; }

        #endregion

        /// <summary>
        /// Runs on the caller's thread and returns only when the pararServicos.cmd marker is found.
        /// Exceptions from a pass are logged and the loop continues.
        /// </summary>
        internal static void Iniciar() {
            obterConfiguracoes();
            // Before the first version check, the interval is the normal one. It only matters
            // after a check has set a timestamp.
            intervaloMinutosParaProximaVerificacaoAtualizacaoServico = intervaloMinutosParaVerificarAtualizacaoServico_SituacaoNormal;

            while (true) {
                try {
                    // The marker is looked for on every pass, so creating the file stops the loop
                    // within about one pass and its wait.
                    if (File.Exists(Path.Combine(obterPastaBin(), "pararServicos.cmd"))) {
                        GerarLog("Encerrando este serviço porque existe o arquivo pararServicos.cmd");
                        break;
                    } else {
                        executar();
                    }
                } catch (Exception ex) {
                    // Catching here keeps one failed pass from ending the loop. The next pass runs
                    // after the wait below.
                    GerarLog("Erro na execução das tarefas do serviço: " + Comum.GetExceptionDetails(ex) + "\r\nStackTrace: " + (ex.StackTrace ?? "NULO"));
                }
                // The pause between passes. The interval checks decide whether a pass does any
                // real work.
                Comum.AguardarSemTravarSistema(1);
            }
        }

        /// <summary>
        /// Runs once, from Iniciar, so changes to Config.cfg take effect only after a restart.
        /// Config.cfg is read from the monitored service's folder, not from this program's folder.
        /// </summary>
        private static void obterConfiguracoes() {
            string arquivoConfig = Path.Combine(obterPastaServicoMonitorado(), "Config.cfg");
            // When the file exists, each value is read from its key. The strings go through
            // Comum.ToInt32, and the URL is used as read.
            if (File.Exists(arquivoConfig)) {
                //Obtém as informações a partir do arquivo Config.cfg
                if (ModoTeste) {
                    urlAPI = Comum.LerCFG(arquivoConfig, "URL API Homolog");
                    intervaloMinutosParaVerificarExecucaoServico = Comum.ToInt32(Comum.LerCFG(arquivoConfig, "Tempo Verificacao Execucao PFAtualizadorCaixa Homolog"));
                    intervaloMinutosParaVerificarAtualizacaoServico_SituacaoNormal = Comum.ToInt32(Comum.LerCFG(arquivoConfig, "Tempo Verificacao Atualizacao PFAtualizadorCaixa Normal Homolog"));
                    intervaloMinutosParaVerificarAtualizacaoServico_AposErro = Comum.ToInt32(Comum.LerCFG(arquivoConfig, "Tempo Verificacao Atualizacao PFAtualizadorCaixa Apos Erro Homolog"));
                } else {
                    urlAPI = Comum.LerCFG(arquivoConfig, "URL API Prod");
                    intervaloMinutosParaVerificarExecucaoServico = Comum.ToInt32(Comum.LerCFG(arquivoConfig, "Tempo Verificacao Execucao PFAtualizadorCaixa Prod"));
                    intervaloMinutosParaVerificarAtualizacaoServico_SituacaoNormal = Comum.ToInt32(Comum.LerCFG(arquivoConfig, "Tempo Verificacao Atualizacao PFAtualizadorCaixa Normal Prod"));
                    intervaloMinutosParaVerificarAtualizacaoServico_AposErro = Comum.ToInt32(Comum.LerCFG(arquivoConfig, "Tempo Verificacao Atualizacao PFAtualizadorCaixa Apos Erro Prod"));
                }
            } else {
                //Se não achar o arquivo de configuração, utiliza as informações abaixo
                if (ModoTeste) {
                    // Fallback values in minutes. Test mode checks the status every 1 and looks
                    // for updates every 10, or every 5 after an error. Production uses 60, 720 and
                    // 180.
                    urlAPI = "https://atualizacao-homolog.example/api/arquivos/";
                    intervaloMinutosParaVerificarExecucaoServico = 1;
                    intervaloMinutosParaVerificarAtualizacaoServico_SituacaoNormal = 10;
                    intervaloMinutosParaVerificarAtualizacaoServico_AposErro = 5;
                } else {
                    urlAPI = "https://atualizacao.example/api/arquivos/";
                    intervaloMinutosParaVerificarExecucaoServico = 60;
                    intervaloMinutosParaVerificarAtualizacaoServico_SituacaoNormal = 720;
                    intervaloMinutosParaVerificarAtualizacaoServico_AposErro = 180;
                }
            }
        }

        /// <summary>
        /// Also sets pastaBin through obterPastaBin. Returns null when RegCliente.sys is missing or
        /// its text is shorter than 14 characters.
        /// </summary>
        private static string obterCNPJ() {
            pastaBin = obterPastaBin();
            string arquivo = Path.Combine(pastaBin, "RegCliente.sys");
            if (File.Exists(arquivo)) {
                // The whole file text is used as it is. Nothing is trimmed, so a trailing line
                // break is kept and becomes part of the CNPJ used in URLs and comparisons.
                string cnpj = File.ReadAllText(arquivo);
                if (cnpj != null && cnpj.Length >= 14) {
                    GerarLog("CNPJ: " + cnpj);
                    return cnpj;
                }
            } else {
                GerarLog("Não encontrou o arquivo: " + arquivo);
            }
            GerarLog("CNPJ: NULO");
            return null;
        }

        /// <summary>
        /// Runs one pass. The version check goes first, because a successful update that restarts
        /// the service makes the status check unnecessary on that pass.
        /// </summary>
        private static void executar() {
            bool fezVerificacaoExecucaoServico = false;
            bool erroAtualizacaoServico = false;
            bool fezVerificacaoAtualizacaoServico = false;

            try {
                // The first ref flag becomes true only when the update restarted the service. The
                // other two report whether a real check ran and whether it failed.
                verificarAtualizacaoVersaoServico(ref fezVerificacaoExecucaoServico, ref erroAtualizacaoServico, ref fezVerificacaoAtualizacaoServico);
            } catch (Exception ex) {
                // An exception that escapes the check, for example an unparsable version, counts
                // as a failed check. The next one therefore waits the shorter after-error
                // interval.
                erroAtualizacaoServico = true;
                GerarLog($"ERRO na verificação de atualização de versão do serviço {nomeServicoMonitorado}: {Comum.GetExceptionDetails(ex)}\r\nStackTrace:\r\n{ex.StackTrace ?? "NULL"}");
            }

            // The interval changes only after a check that really ran. With the production
            // fallback values, a failure means the next check comes in 180 minutes, and a success
            // means 720.
            if (fezVerificacaoAtualizacaoServico) {
                if (erroAtualizacaoServico) {
                    intervaloMinutosParaProximaVerificacaoAtualizacaoServico = intervaloMinutosParaVerificarAtualizacaoServico_AposErro;
                } else {
                    intervaloMinutosParaProximaVerificacaoAtualizacaoServico = intervaloMinutosParaVerificarAtualizacaoServico_SituacaoNormal;
                }
                GerarLog($"Vai fazer uma nova verificação de atualização de versão em {intervaloMinutosParaProximaVerificacaoAtualizacaoServico} minuto(s)");
            }

            // Skipped when the update already started the service on this pass. The status check's
            // timestamp is not updated in that case.
            if (!fezVerificacaoExecucaoServico) {
                bool fezVerificacaoStatusServico = false;

                try {
                    verificarExecucaoServico(ref fezVerificacaoStatusServico);
                } catch (Exception ex) {
                    GerarLog($"ERRO na verificação do status do serviço {nomeServicoMonitorado}: {Comum.GetExceptionDetails(ex)}\r\nStackTrace:\r\n{ex.StackTrace ?? "NULL"}");
                }

                if (fezVerificacaoStatusServico) GerarLog($"Vai fazer uma nova verificação do status do serviço em {intervaloMinutosParaVerificarExecucaoServico} minuto(s)");
            }
        }

        /// <summary>
        /// Starts the monitored service if it is installed but not in the Running state. Nothing is
        /// stopped here.
        /// </summary>
        private static void verificarExecucaoServico(ref bool fezVerificacao) {
            if (dataHoraUltimaVerificacaoExecucaoServico > DateTime.MinValue) {
                double minutosDesdeUltimaVerificacao = DateTime.Now.Subtract(dataHoraUltimaVerificacaoExecucaoServico).TotalMinutes;
                // Throttles the check. With an interval of 60 and a last check at 10:00, a pass at
                // 10:30 returns here, while one at 11:00 (60 is not less than 60) runs. A negative
                // gap, from a clock set back, also runs.
                if (minutosDesdeUltimaVerificacao > 0 && minutosDesdeUltimaVerificacao < intervaloMinutosParaVerificarExecucaoServico) {
                    return;
                }
            }

            // The timestamp and flag are set before the work, so a check that throws still waits a
            // full interval before trying again.
            dataHoraUltimaVerificacaoExecucaoServico = DateTime.Now;
            fezVerificacao = true;

            //Verifica se existe o arquivo pararServicos.cmd na pasta Bin, então não vai fazer a execução do serviço
            if (File.Exists(Path.Combine(obterPastaBin(), "pararServicos.cmd"))) {
                GerarLog("Não vai verificar o status do serviço " + nomeServicoMonitorado + " porque existe o arquivo pararServicos.cmd");
                return;
            }

            // Looks for the name among the installed services first, because asking a
            // ServiceController for the Status of a missing service throws. Each enumerated
            // controller is disposed right away.
            ServiceController[] scServices = ServiceController.GetServices();
            bool servicoInstalado = scServices.Any(s => s.ServiceName == nomeServicoMonitorado);
            foreach (ServiceController servico in scServices) servico.Dispose();
            if (servicoInstalado) {
                using (ServiceController sc = new ServiceController(nomeServicoMonitorado)) {
                    GerarLog("Status do serviço: " + sc.Status.ToString());
                    // Any state other than Running, such as Paused or StopPending, leads to Start.
                    // Start does not wait, so the log says the start was requested, not that the
                    // service is running.
                    if (sc.Status != ServiceControllerStatus.Running) {
                        GerarLog("O serviço " + nomeServicoMonitorado + " não estava rodando e será iniciado");
                        sc.Start();
                        GerarLog("O serviço " + nomeServicoMonitorado + " foi iniciado");
                    } else {
                        GerarLog("O serviço " + nomeServicoMonitorado + " já está rodando");
                    }
                }
            } else {
                GerarLog("O serviço " + nomeServicoMonitorado + " não está instalado");
            }
        }

        /// <summary>
        /// The update pipeline. Every early return after the timestamp still counts as a check that
        /// ran. Returns that set erro make the next check use the after-error interval, and the
        /// rest use the normal one.
        /// </summary>
        private static void verificarAtualizacaoVersaoServico(ref bool iniciouServico, ref bool erro, ref bool fezVerificacao) {
            if (dataHoraUltimaVerificacaoAtualizacaoVersaoServico > DateTime.MinValue) {
                double minutosDesdeUltimaVerificacao = DateTime.Now.Subtract(dataHoraUltimaVerificacaoAtualizacaoVersaoServico).TotalMinutes;
                // Same throttle as the status check, measured against whichever interval executar
                // chose after the last real check.
                if (minutosDesdeUltimaVerificacao > 0 && minutosDesdeUltimaVerificacao < intervaloMinutosParaProximaVerificacaoAtualizacaoServico) {
                    return;
                }
            }

            // Set before any network or file work, so a failure from here on is retried only after
            // the interval.
            dataHoraUltimaVerificacaoAtualizacaoVersaoServico = DateTime.Now;
            fezVerificacao = true;
            cnpj = obterCNPJ();
            // The length test repeats the rule in obterCNPJ, so the null return is the only way to
            // fail here.
            if (cnpj == null || cnpj.Length < 14) {
                erro = true;
                GerarLog("Não encontrou o CNPJ do cliente");
                return;
            }

            //Consulta a API para verificar se existe nova versão do serviço para download
            RetornoAPIArquivosDownload retornoAPI = consultarArquivosDownload();
            // A null result means the HTTP calls failed or the JSON could not be read. An erro of
            // 1 is the API reporting failure.
            if (retornoAPI == null || retornoAPI.erro == 1) {
                erro = true;
                GerarLog("Erro na consulta de arquivos para download, abortando processo");
                return;
            }
            ArquivoAPI arq = obterArquivoDownload(retornoAPI);
            // Having no package for this customer is not an error, so the normal interval stays in
            // place.
            if (arq == null) return; //Significa que não achou nova versão do serviço para download

            // Returns true when the package is newer or the executable is missing.
            if (!verificarNecessidadeAtualizarServico(arq)) return;

            //Obtém as pastas e arquivos com as informações necessárias para o processo de download e atualização
            pastaServicoMonitorado = obterPastaServicoMonitorado();
            // For a package named pacote.zip with version 1.2.3, the local name is
            // pacote_Versao1.2.3.zip, and the extension .zip comes back through the out parameter.
            string nomeArquivoComNumeroVersao = obterNomeArquivoComNumeroVersao(arq, out string extensaoNomeArquivo);
            string arquivoBaixado = Path.Combine(pastaServicoMonitorado, "Versoes", nomeArquivoComNumeroVersao);

            //Verifica se precisa baixar o arquivo
            bool arquivoJaExisteComHasheCorreto = false;
            if (File.Exists(arquivoBaixado)) {
                // A copy left by an earlier check is reused only if its MD5 matches the API's
                // hash. Otherwise it is deleted and downloaded again.
                if (validarHashArquivo(arquivoBaixado, arq.hash)) {
                    arquivoJaExisteComHasheCorreto = true;
                    GerarLog($"O arquivo {arquivoBaixado} já existe e seu hash é válido, então não vai fazer o download");
                } else {
                    GerarLog($"O arquivo {arquivoBaixado} já existe mas seu hash é inválido, então ele será excluído e será feito o download novamente");

                    GerarLog($"Vai excluir o arquivo {arquivoBaixado}");
                    File.Delete(arquivoBaixado);
                    GerarLog("Conseguiu excluir o arquivo");
                }
            }

            if (!arquivoJaExisteComHasheCorreto) { //Se o arquivo não existe ou existe com hash errado, tem que baixar
                //Faz o download do arquivo da URL retornada pela API para a pasta de Versões
                if (!baixarArquivo(arq.url, arquivoBaixado)) {
                    erro = true;
                    GerarLog("O arquivo não foi baixado");
                    return;
                }

                // A downloaded file whose hash differs is left in place. The next check finds it,
                // sees the wrong hash and deletes it.
                if (File.Exists(arquivoBaixado)) {
                    //Verifica se o arquivo baixado está correto (mesmo hash)
                    if (!validarHashArquivo(arquivoBaixado, arq.hash)) {
                        erro = true;
                        GerarLog("O hash do arquivo baixado é inválido!");
                        return;
                    }
                    arquivoJaExisteComHasheCorreto = true;
                } else {
                    erro = true;
                    GerarLog("O arquivo não existe na pasta");
                }
            }

            // Reached only with a local zip whose hash has been verified. In every other case erro
            // has already been set.
            if (arquivoJaExisteComHasheCorreto) {
                //Enviar para a API o retorno de sucesso (só depois descompacta e atualiza o programa)
                if (!confirmarDownload(urlAPI, cnpj, arq)) {
                    erro = true;
                    GerarLog("Não conseguiu confirmar o download, então vai abortar o processo");
                    return;
                }

                //Descompacta o arquivo
                string pastaDescompactada = Path.Combine(pastaServicoMonitorado, "Versoes", nomeArquivoComNumeroVersao.Replace(extensaoNomeArquivo, string.Empty) + "_Descompactado");
                descompactarArquivo(arquivoBaixado, pastaDescompactada);

                //Atualiza o serviço
                if (!atualizarServico(pastaServicoMonitorado, pastaDescompactada, ref iniciouServico)) erro = true;
            }
        }

        /// <summary>
        /// Builds the local file name by putting _Versao and the version number before the
        /// extension. The dot is added when the extension lacks one.
        /// </summary>
        private static string obterNomeArquivoComNumeroVersao(ArquivoAPI arquivo, out string extensaoNomeArquivo) {
            extensaoNomeArquivo = Path.GetExtension(arquivo.nomearquivo);
            if (!extensaoNomeArquivo.StartsWith(".")) extensaoNomeArquivo = "." + extensaoNomeArquivo;
            // Replace acts on every occurrence of the extension text. With pacote.zip and version
            // 2.0 the result is pacote_Versao2.0.zip.
            return arquivo.nomearquivo.Replace(extensaoNomeArquivo, $"_Versao{arquivo.versao}{extensaoNomeArquivo}");
        }

        /// <summary>
        /// Plain string equality, so the API's hash must match the case and format that
        /// Comum.GerarMD5HashDeArquivo produces.
        /// </summary>
        private static bool validarHashArquivo(string caminhoArquivo, string hashEsperado) {
            string hashCalculado = Comum.GerarMD5HashDeArquivo(caminhoArquivo);
            return hashEsperado == hashCalculado;
        }

        /// <summary>
        /// Compares the installed executable's ProductVersion with the package version, both parsed
        /// as System.Version.
        /// </summary>
        private static bool verificarNecessidadeAtualizarServico(ArquivoAPI arq) {
            //Verifica se o arquivo disponível para download é de uma versão maior do que a instalada
            pastaServicoMonitorado = obterPastaServicoMonitorado();
            string executavel = Path.Combine(pastaServicoMonitorado, nomeExecutavelServicoMonitorado);
            if (File.Exists(executavel)) {
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(executavel);
                // A ProductVersion that Version cannot parse throws. executar catches it and
                // counts the check as failed.
                Version versaoServicoInstalado = new Version(fvi.ProductVersion);
                Version versaoArquivoParaDownload = new Version(arq.versao);
                GerarLog($"Versão atual do serviço {nomeServicoMonitorado}: {versaoServicoInstalado} - Maior versão disponível para download: {versaoArquivoParaDownload}");
                // Version compares each part as a number, so an installed 1.2.9 against a package
                // 1.2.10 leads to an update, and an equal version does not.
                if (versaoServicoInstalado >= versaoArquivoParaDownload) {
                    GerarLog("O serviço não precisa ser atualizado");
                    return false;
                }
                GerarLog("O serviço será atualizado!");
            } else {
                // With no executable to compare, the package is treated as needed, so it installs
                // into an empty folder too.
                GerarLog("Não existe o arquivo " + executavel);
            }
            return true;
        }

        /// <summary>
        /// Stops the service, copies the unzipped files and starts the service again if it was
        /// installed. The only success result is a service found Running or StartPending.
        /// </summary>
        private static bool atualizarServico(string pastaAtualizadorCaixa, string pastaDescompactada, ref bool iniciouServico) {
            // When the service is installed, pararServico leaves sc open for this method to use
            // below.
            if (!pararServico(nomeServicoMonitorado, out bool servicoInstalado, out ServiceController sc)) return false;
            if (!servicoInstalado) GerarLog($"O serviço {nomeServicoMonitorado} não está instalado");

            //Atualiza os arquivos do serviço
            if (!atualizarArquivosServico(pastaDescompactada)) return false;

            //Se o serviço estava instalado, vai religá-lo
            if (servicoInstalado) {
                GerarLog("Vai iniciar o serviço");
                try {
                    sc.Start();
                } catch (Exception ex) {
                    GerarLog("Erro ao tentar inicializar o serviço: " + Comum.GetExceptionDetails(ex));
                }
                // After Start, a new controller is created so that the Status read next is the
                // current one and not the value cached by the old controller.
                sc.Dispose();
                sc = new ServiceController(nomeServicoMonitorado);
                GerarLog("Status serviço: " + sc.Status.ToString());
                // StartPending is accepted, because Start does not wait for the service to reach
                // Running.
                if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending) {
                    iniciouServico = true;
                    GerarLog("Iniciou o serviço");
                }
                sc.Dispose();
            }
            // When the service is not installed, nothing here sets the flag. The result is then
            // the value the caller passed in, which executar starts as false.
            return iniciouServico;
        }

        /// <summary>
        /// Copies the unzipped files over the service folder with up to 20 attempts. Before each
        /// retry it makes sure the service is stopped and waits 30 seconds, so the worst case adds
        /// 19 waits, about 9.5 minutes, plus the time spent stopping.
        /// </summary>
        private static bool atualizarArquivosServico(string pastaDescompactada) {
            int segundosParaTentarNovamente = 30;
            int nroTentativa = 0;
            bool erro = false;
            do {
                // The stop is done again here because a service can report Stopped while its files
                // are still locked. The controller from this call is disposed at once.
                if (erro) {
                    //Caso o processo de parar o serviço inicial tenha finalizado, mas não tenha realmente parado,
                    //às vezes acontece de começar a copiar os arquivos, mas o serviço ainda estar rodando e por isso precisa esperar aqui
                    GerarLog(@"Vai confirmar se o serviço está mesmo parado, e tentar pará-lo novamente caso necessário");
                    pararServico(nomeServicoMonitorado, out bool servicoInstalado, out ServiceController sc);
                    if (sc != null) sc.Dispose();

                    GerarLog("Vai esperar " + segundosParaTentarNovamente + " segundos para tentar novamente");
                    Comum.AguardarSemTravarSistema(0, segundosParaTentarNovamente);
                }

                nroTentativa++;
                erro = false;
                try {
                    GerarLog("Iniciando cópia de arquivos - tentativa " + nroTentativa);
                    // Directory.GetFiles without a search option lists only the top level of the
                    // folder, so files inside subfolders of the zip are not copied.
                    string[] arquivos = Directory.GetFiles(pastaDescompactada);
                    foreach (string arq in arquivos) {
                        string nomeArquivo = Path.GetFileName(arq);
                        GerarLog("Copiando arquivo " + nomeArquivo);
                        try {
                            // The true argument overwrites files already in the service folder. It
                            // does not delete files the new package no longer contains.
                            File.Copy(arq, Path.Combine(pastaServicoMonitorado, nomeArquivo), true);
                        } catch (Exception ex) {
                            erro = true;
                            GerarLog("Erro na cópia do arquivo " + nomeArquivo + ": " + Comum.GetExceptionDetails(ex));
                            // The first failing file ends the attempt, and the next attempt copies
                            // every file again from the first one.
                            break;
                        }
                    }
                    if (!erro) GerarLog("Cópia de arquivos concluída");
                } catch (Exception ex) {
                    erro = true;
                    GerarLog("Erro na atualização dos arquivos do serviço: " + Comum.GetExceptionDetails(ex));
                }
            } while (erro && nroTentativa < 20);
            return !erro;
        }

        /// <summary>
        /// Returns true when the service is missing, already stopped or stopped within the retries.
        /// sc is null only when the service is missing, and the caller must dispose it otherwise.
        /// </summary>
        private static bool pararServico(string nomeServico, out bool servicoInstalado, out ServiceController sc) {
            sc = null;
            ServiceController[] scServices = ServiceController.GetServices();
            servicoInstalado = scServices.Any(s => s.ServiceName == nomeServico);
            foreach (ServiceController servico in scServices) servico.Dispose();
            // With the service missing, true is returned with servicoInstalado false, so the
            // caller can continue and skip the restart.
            if (!servicoInstalado) return true;

            try {
                sc = new ServiceController(nomeServico);
            } catch (Exception ex) {
                GerarLog($"Erro ao tentar controlar o serviço {nomeServico}: {Comum.GetExceptionDetails(ex)}");
                return false;
            }
            // An already stopped service returns here with sc still open, and no Stop is sent.
            if (sc.Status == ServiceControllerStatus.Stopped) {
                GerarLog("O serviço já estava parado");
                return true;
            }

            //Se o serviço estiver rodando, ele tenta pará-lo
            int segundosParaTentarNovamente = 10;
            int nroTentativa = 0;
            bool erro = false;
            // Up to 5 attempts, with 10 seconds between them. Each attempt waits up to 60 seconds,
            // so the worst case is about 5 × 60 + 4 × 10 = 340 seconds.
            do {
                if (erro) {
                    GerarLog("Vai esperar " + segundosParaTentarNovamente + " segundos para tentar novamente");
                    Comum.AguardarSemTravarSistema(0, segundosParaTentarNovamente);
                }

                nroTentativa++;
                erro = false;
                try {
                    // Refresh is needed because ServiceController caches Status. Without it, a
                    // stop that finished during the last wait would not be seen.
                    sc.Refresh();
                    if (sc.Status == ServiceControllerStatus.Stopped) {
                        GerarLog(@"Serviço parado");
                        break;
                    }
                    GerarLog("Parando o serviço - tentativa " + nroTentativa);
                    sc.Stop();
                    GerarLog("Aguardando a parada do serviço");
                    // WaitForStatus throws when the 60 seconds run out. The catch below turns that
                    // into a retry, just as the else branch does.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 60));
                    if (sc.Status == ServiceControllerStatus.Stopped) {
                        GerarLog(@"Serviço parado");
                    } else {
                        erro = true;
                        GerarLog("Serviço ainda não foi parado, vai tentar pará-lo novamente");
                    }
                } catch (Exception ex) {
                    erro = true;
                    GerarLog("Erro na tentativa de parar o serviço: " + Comum.GetExceptionDetails(ex));
                    //Segue o fluxo e tenta parar novamente
                }
            } while (erro && nroTentativa < 5);
            return !erro;
        }

        /// <summary>
        /// Unzips into a new folder. A folder left by an earlier attempt is deleted first, because
        /// ExtractToDirectory fails when a file it would write already exists.
        /// </summary>
        private static void descompactarArquivo(string arquivoCompactado, string pastaDescompactada) {
            GerarLog("Vai descompactar o arquivo " + arquivoCompactado + " na pasta " + pastaDescompactada);

            //Antes de descompactar, verifica se a pasta já existe e a exclui (para evitar problemas com arquivos de tentativas anteriores)
            if (Directory.Exists(pastaDescompactada)) {
                GerarLog("Vai excluir a pasta pré existente " + pastaDescompactada);
                // The recursive delete also removes everything inside the folder.
                Directory.Delete(pastaDescompactada, true);
                GerarLog("Conseguiu excluir a pasta");
            }

            //Descompacta
            ZipFile.ExtractToDirectory(arquivoCompactado, pastaDescompactada);
            GerarLog("Descompactação concluída");
        }

        /// <summary>
        /// Chooses the package for this customer. The API returns a list of clients, each with the
        /// file IDs it may get, and a list of files. The file chosen is the valid one with the
        /// highest version among the IDs of the first client matching cnpj.
        /// </summary>
        private static ArquivoAPI obterArquivoDownload(RetornoAPIArquivosDownload retornoAPI) {
            List<int> arquivosParaCliente = new List<int>();
            ArquivoAPI arqDownload = null;
            if (retornoAPI.conteudo != null && retornoAPI.conteudo.arquivos != null) {
                if (retornoAPI.conteudo.clientes != null) {
                    foreach (ClienteAPI cli in retornoAPI.conteudo.clientes) {
                        // CNPJs shorter than 5 characters or null are skipped, because the API can
                        // send them without leading zeros and they are padded before the
                        // comparison.
                        if (cli.cnpj == null || cli.cnpj.Length < 5) {
                            GerarLog($"Ignorando CNPJ inválido retornado pela API: " + (cli.cnpj ?? "NULO"));
                            continue;
                        }
                        // Left-padding makes API values without leading zeros match the
                        // 14-character file value. For example, 12345678901 becomes
                        // 00012345678901.
                        if (cli.cnpj.PadLeft(14, '0') == cnpj) {
                            if (cli.arquivosId != null) arquivosParaCliente = cli.arquivosId.ToList();
                            // The first matching client ends the search, so IDs from any later
                            // entry with the same CNPJ are ignored.
                            break;
                        }
                    }

                    if (arquivosParaCliente != null && arquivosParaCliente.Count > 0) {
                        foreach (ArquivoAPI arqApi in retornoAPI.conteudo.arquivos) {
                            if (arquivosParaCliente.Contains(arqApi.arquivoid)) {
                                if (validarDadosArquivoDisponivelDownload(arqApi, out Version versaoArquivo)) {
                                    // The strict comparison keeps the first file found when two
                                    // have the same version. versaoArquivo comes from
                                    // validarDadosArquivoDisponivelDownload, so only valid entries
                                    // get this far.
                                    if (arqDownload == null || new Version(arqDownload.versao) < versaoArquivo) {
                                        arqDownload = arqApi;
                                    }
                                }
                            }
                        }

                        if (arqDownload != null) GerarLog($"Dentre os arquivos disponíveis para este cliente, o que tem a maior versão é o de ID {arqDownload.arquivoid} e nome '{arqDownload.nomearquivo}'");
                        else GerarLog("Nenhum arquivo válido para download disponível para este cliente");

                    } else {
                        GerarLog("O retorno da API indica que não há arquivos para download disponíveis para este cliente");
                    }
                } else {
                    GerarLog("O retorno da API não contém a associação de arquivos e clientes!");
                }
            } else {
                GerarLog("O retorno da API indica que não há arquivos para download");
            }
            return arqDownload;
        }

        /// <summary>
        /// Rejects a file entry, logging why, when it has no name, is not a .zip in any letter
        /// case, or lacks a hash, a URL or a version that Version can parse. On success the parsed
        /// version is passed out.
        /// </summary>
        private static bool validarDadosArquivoDisponivelDownload(ArquivoAPI arq, out Version versaoArquivo) {
            versaoArquivo = null;
            if (arq.nomearquivo == null || arq.nomearquivo.Length <= 0) {
                GerarLog($"O arquivo de ID {arq.arquivoid} foi descartado porque não possui um nome");
                return false;
            } else {
                string nomeExtensao = null;
                try {
                    nomeExtensao = Path.GetExtension(arq.nomearquivo);
                    // The dot is added when the extension lacks one, so that the comparison below
                    // is made against ".zip".
                    if (!nomeExtensao.StartsWith(".")) nomeExtensao = "." + nomeExtensao;
                } catch (Exception ex) {
                    GerarLog($"O arquivo de ID {arq.arquivoid} (nome: '{arq.nomearquivo}') foi descartado porque seu nome não possui uma extensão válida.\r\nO erro na leitura da extensão foi: {Comum.GetExceptionDetails(ex)}");
                    return false;
                }
                // ToLower makes the check ignore case, so a name ending in .ZIP is accepted.
                if ((nomeExtensao ?? string.Empty).ToLower() != ".zip") {
                    GerarLog($"O arquivo de ID {arq.arquivoid} foi descartado porque o seu nome não possui a extensão .zip");
                    return false;
                } else if (arq.hash == null || arq.hash.Length <= 0) {
                    GerarLog($"O arquivo de ID {arq.arquivoid} foi descartado porque não possui um hash");
                    return false;
                } else if (arq.url == null || arq.url.Length <= 0) {
                    GerarLog($"O arquivo de ID {arq.arquivoid} foi descartado porque não possui uma URL para download");
                    return false;
                } else if (arq.versao == null || arq.versao.Length <= 0) {
                    GerarLog($"O arquivo de ID {arq.arquivoid} foi descartado porque não possui a informação da versão");
                    return false;
                }
                try {
                    // Version needs two to four numeric parts. A value of 1.4 parses, while 1 or
                    // 1.4-beta throws and the entry is discarded.
                    versaoArquivo = new Version(arq.versao);
                } catch (Exception ex) {
                    GerarLog($"O arquivo de ID {arq.arquivoid} (nome: '{arq.nomearquivo}') foi descartado porque sua informação de versão está incorreta: {arq.versao}\r\nO erro na leitura da versão foi: {Comum.GetExceptionDetails(ex)}");
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Asks for this customer's packages. A null return covers both HTTP failure and a body
        /// that Comum.DeserializarJson could not read.
        /// </summary>
        private static RetornoAPIArquivosDownload consultarArquivosDownload() {
            GerarLog("Vai consultar arquivos para download (versões do " + nomeServicoMonitorado + ")");

            // The URL is the base with the CNPJ and a fixed path appended, so urlAPI must end with
            // a slash, as the fallback values do.
            if (!acessarAPI_MetodoGet($"{urlAPI}{cnpj}/0/atualizadorcaixa", out string resultado)) return null;
            return Comum.DeserializarJson<RetornoAPIArquivosDownload>(resultado);
        }

        /// <summary>
        /// Tells the API which file ID was downloaded. A true result needs the HTTP call to succeed
        /// and the returned JSON to carry erro equal to 0.
        /// </summary>
        private static bool confirmarDownload(string urlAPI, string cnpj, ArquivoAPI arquivoBaixado) {
            GerarLog($"Vai enviar a confirmação do download do arquivo com ID {arquivoBaixado.arquivoid}");
            if (!acessarAPI_MetodoGet($"{urlAPI}confirmacao/{cnpj}/{arquivoBaixado.arquivoid}", out string resultado)) return false;

            RetornoAPIArquivosDownload retornoAPI = Comum.DeserializarJson<RetornoAPIArquivosDownload>(resultado);
            return retornoAPI != null && retornoAPI.erro == 0;
        }

        /// <summary>
        /// Performs a GET with up to three attempts and 5 seconds between them. Returns false, with
        /// a null body, when all three fail.
        /// </summary>
        private static bool acessarAPI_MetodoGet(string url, out string retornoAPI) {
            int nroTentativa = 0;
            bool erro = false;
            int segundosAguardarReenvio = 5;
            do {
                if (erro) {
                    GerarLog($"Vai tentar novamente em {segundosAguardarReenvio} segundos");
                    Comum.AguardarSemTravarSistema(0, segundosAguardarReenvio);
                }
                retornoAPI = null;
                nroTentativa++;
                erro = false;
                GerarLog($"Acessando API - tentativa {nroTentativa}");
                try {
                    using (var client = new HttpClient()) {
                        Task<string> taskRetornoAPI = client.GetStringAsync(url);
                        // Blocking on Result keeps this code synchronous. A failed request or a
                        // non-success HTTP status comes out as an exception and leads to a retry.
                        retornoAPI = taskRetornoAPI.Result;
                    }
                    GerarLog($"Retorno da API: {retornoAPI}");
                } catch (Exception ex) {
                    erro = true;
                    GerarLog($"Erro no acesso à API: {Comum.GetExceptionDetails(ex)}");
                }
            } while (erro && nroTentativa <= 2);
            return !erro;
        }

        /// <summary>
        /// Downloads through WebClient's asynchronous method and polls the flags that its events
        /// set, so that a service shutdown can cancel the download. Returns true only after the
        /// .tmp file has been renamed to the destination.
        /// </summary>
        private static bool baixarArquivo(string url, string destino) {
            GerarLog("Iniciando download do arquivo: " + url + " para o caminho: " + destino);

            //O download é feito direto para um arquivo temporário com extensão diferente do ZIP para evitar problema
            //caso o arquivo ZIP se encontre parcialmente criado (verificação feita no início do download via MD5 não funcionaria nesse caso)
            string arquivoTemporario = Path.ChangeExtension(destino, ".tmp");

            // Creates the Versoes folder the first time, and deletes a .tmp file left over from an
            // interrupted download before starting.
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            if (File.Exists(arquivoTemporario)) File.Delete(arquivoTemporario);

            erroDownload = null;
            downloadCompleted = false;
            downloadCanceled = false;
            ultimoPercentualDownloadLogado = -1;

            using WebClient wc = new WebClient();
            // The handlers write the static flags reset above. The loop below polls them every 100
            // ms because the download runs outside this thread.
            wc.DownloadProgressChanged += WebClient_DownloadProgressChanged;
            wc.DownloadFileCompleted += WebClient_DownloadFileCompleted;
            wc.DownloadFileAsync(new Uri(url), arquivoTemporario);
            while (!downloadCompleted && erroDownload == null) {
                // Shutdown only cancels the download here. The partial .tmp file stays and is
                // deleted at the start of the next download.
                if (Operacoes.Encerrando) {
                    downloadCanceled = true;
                    break;
                }
                Comum.AguardarSemTravarSistema(0, 0, 100);
            }
            // Cancellation is tested before the error, so a download stopped for shutdown is
            // logged as cancelled and not as a failure.
            if (downloadCanceled) {
                GerarLog("Cancelando download, pois o serviço está sendo encerrado");
                wc.CancelAsync();
                return false;
            } else if (erroDownload != null) {
                GerarLog("Erro no download: " + Comum.GetExceptionDetails(erroDownload));
                return false;
            } else if (File.Exists(arquivoTemporario)) {
                GerarLog("Download concluído");

                //Se o arquivo de destino existir, exclui
                if (File.Exists(destino)) File.Delete(destino);

                //Renomeia o arquivo temporário para o nome final de destino do arquivo
                File.Move(arquivoTemporario, destino);
                GerarLog("Renomeou arquivo com sucesso");
                return true;
            } else {
                GerarLog("O arquivo não foi baixado corretamente. O download foi concluído? " + (downloadCompleted ? "SIM" : "NÃO"));
                return false;
            }
        }

        /// <summary>
        /// Stores exactly one outcome of the download: cancelled, failed with an error, or
        /// completed. The polling loop in baixarArquivo reads it.
        /// </summary>
        private static void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e) {
            if (e.Cancelled) downloadCanceled = true;
            else if (e.Error != null) erroDownload = e.Error;
            else downloadCompleted = true;
        }

        /// <summary>
        /// Logs a percentage only when it is higher than the last one logged, so repeated or late
        /// events do not add lines.
        /// </summary>
        private static void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e) {
            lock (lockObjectAlteracaoPercentualDownload) {
                int percentual = e.ProgressPercentage;
                if (percentual > ultimoPercentualDownloadLogado) {
                    GerarLog($"Download {percentual}%");
                    ultimoPercentualDownloadLogado = percentual;
                }
            }
        }

        #region GerarLog

        /// <summary>
        /// The writer stays open between calls and is replaced when the date changes. dataLog holds
        /// the date of the file that is currently open.
        /// </summary>
        private static object lockObjectGerarLog = new object();
        private static StreamWriter log = null;
        private static DateTime dataLog = DateTime.MinValue;

        /// <summary>
        /// Appends a timestamped line to AtualizadorServico_ddMMyyyy.log under the Logs folder. The
        /// lock lets the loop thread and the download event threads share one writer.
        /// </summary>
        internal static void GerarLog(string texto) {
            lock (lockObjectGerarLog) {
                try {
                    DateTime dataHoraAtual = DateTime.Now;
                    // A new day closes the current writer, so the next line opens a file named
                    // with the new date. On the first call the writer is still null, so nothing is
                    // closed.
                    if (dataLog != dataHoraAtual.Date) FecharLog();
                    // Opening the file in append mode lets a restart on the same day continue in
                    // the same file.
                    log = log ?? new StreamWriter(Path.Combine(obterPastaLogs(), $"AtualizadorServico_{dataHoraAtual.Date:ddMMyyyy}.log"), true);

                    log.WriteLine($"{dataHoraAtual:HH:mm:ss.fff}-{texto}");
                    log.Flush();
                    // The date is recorded only after a successful write, so a failure makes the
                    // next call close the writer and open it again.
                    dataLog = dataHoraAtual.Date;
                } catch (Exception ex) {
                    //Usado try apenas para evitar prender uma thread que esteja gerando log, mas o arquivo estiver aberto
                    try {
                        string erro = $"Erro ao tentar escrever no log. O texto a ser escrito era: {texto}\r\nO erro foi: {Comum.GetExceptionDetails(ex)}";
                        // When the log cannot be written, the text goes to a separate file with a
                        // timestamp in its name. Any error here is swallowed so that logging never
                        // throws.
                        File.WriteAllText(Path.Combine(obterPastaLogs(), $"AtualizadorServico_{DateTime.Now:ddMMyyyyHHmmss}.LogErro"), erro);
                    } catch { }
                }
            }
        }

        /// <summary>
        /// Also called from outside this class. Errors while closing are ignored, and log is set to
        /// null so that the next GerarLog opens a new file.
        /// </summary>
        internal static void FecharLog() {
            if (log != null) {
                try {
                    log.Close(); log.Dispose();
                } catch { }
                log = null;
            }
        }

        private static string obterPastaLogs() {
            // The Logs folder is two levels above this program's folder. Running from
            // D:\App\Bin\Svc gives D:\App\Logs.
            pastaLogs = pastaLogs ?? Path.Combine(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Parent.FullName, "Logs");
            return pastaLogs;
        }

        private static string obterPastaBin() {
            // The Bin folder is the parent of this program's folder. pararServicos.cmd and
            // RegCliente.sys are looked for there.
            pastaBin = pastaBin ?? new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName;
            return pastaBin;
        }

        #endregion

        #region Métodos auxiliares

        private static string obterPastaServicoMonitorado() {
            // The monitored service is in a sibling folder under Bin. From D:\App\Bin\Svc this
            // gives D:\App\Bin\AtualizadorCaixa.
            pastaServicoMonitorado = pastaServicoMonitorado ?? Path.Combine(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName, nomeSubpastaServicoMonitorado);
            return pastaServicoMonitorado;
        }

        #endregion
    }
}
