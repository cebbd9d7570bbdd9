/*
 * Polls an Azure blob container for remote requests meant for this company and application, acts
 * on each one and uploads the results to a second container. ConsultarRequisicoesRemotas does
 * nothing until six hours have passed since its last start, or one hour after a failure. It then
 * lists the blobs named with the prefix company_app_. For each one it either writes a local marker
 * file or zips that day's log files and uploads the archive. Each request gets a timestamped .resp
 * file, which is uploaded after the request blob is deleted. obterContainer builds one storage
 * account on first use and caches container references by name in static fields shared by all
 * calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Security;
using System.ServiceProcess;
using System.Timers;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text;

using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;

using System.Data.Sql;
using System.Data.SqlClient;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Melnorel.RenlaZa
{
    public static class AcessoAzureStorage
    {
        /// <summary>
        /// Container references cached by name. The dictionary is created on the first store and
        /// never cleared, so the createIfNotExists value of the first call for a name decides
        /// whether that container was created on the service.
        /// </summary>
        private static Dictionary<string, CloudBlobContainer> containers = null;

        /// <summary>
        /// Parsed once from the connection string. If Parse throws, this stays null and the next
        /// call tries again.
        /// </summary>
        private static CloudStorageAccount storageAccount = null;

        /// <summary>
        /// Returns the cached reference for containerName if there is one. Otherwise it builds the
        /// reference from the shared account, first creating the container on the service when
        /// createIfNotExists is set, and caches it. A later call for the same name gets the cached
        /// reference whatever flag it passes.
        /// </summary>
        private static CloudBlobContainer obterContainer(string containerName, bool createIfNotExists)
        {
            if (containers != null && containers.ContainsKey(containerName))
            {
                return containers[containerName];
            }
            else
            {
                if (storageAccount == null)
                {
                    string configAzure = null;
                    // The config file is UTF-16 text holding the encrypted connection string. If
                    // the file is missing, or decrypts to blank, the connection string written in
                    // the code is used instead.
                    if (File.Exists(Path.Combine(Util.PastaExecutavel, "ConfigAzure.cfg")))
                    {
                        configAzure = File.ReadAllText(Path.Combine(Util.PastaExecutavel, "ConfigAzure.cfg"), Encoding.Unicode);
                        configAzure = Util.Descriptografar(Constantes.ChaveCriptografiaDados, configAzure);
                    }
                    if (Util.IsNullOrTrimEmpty(configAzure))
                    {
                        configAzure = @"DefaultEndpointsProtocol=https;AccountName=<account-name>;AccountKey=<account-key>";
                    }
                    // CloudStorageAccount.Parse throws on a malformed connection string, so the
                    // exception reaches the caller and storageAccount stays null.
                    storageAccount = CloudStorageAccount.Parse(configAzure);
                    if (storageAccount == null)
                    {
                        return null;
                    }
                }
                CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();
                CloudBlobContainer container = blobClient.GetContainerReference(containerName);
                if (createIfNotExists)
                {
                    // Without the flag, only a local reference is made and the service is not
                    // contacted.
                    container.CreateIfNotExists();
                }
                if (containers == null)
                {
                    containers = new Dictionary<string, CloudBlobContainer>();
                }
                containers.Add(containerName, container);
                return container;
            }
        }

        /// <summary>
        /// Earliest time the next check may run; MinValue lets the first call go ahead.
        /// </summary>
        private static DateTime dataHoraProximaConsultaRequisicoesRemotas = DateTime.MinValue;

        public static void ConsultarRequisicoesRemotas(long codigoEmpresa)
        {
            // Logs go to the replicator log when running as the replicator, otherwise to the
            // general log.
            TiposLog tipoLog = Util.ExecutandoAplicativoReplicador ? TiposLog.Replicador : TiposLog.Geral;
            StreamWriter logResposta = null;

            try
            {
                if (dataHoraProximaConsultaRequisicoesRemotas > DateTime.Now)
                    return;

                // This is set before any work, so a slow or failing check is not repeated on every
                // call. A start at 10:00 allows the next check from 16:00, or from 11:00 if the
                // catch block resets it after an exception.
                dataHoraProximaConsultaRequisicoesRemotas = DateTime.Now.AddHours(6);

                CloudBlobContainer container = obterContainer("requisicoes", false);
                if (container == null)
                {
                    Util.GerarLog(tipoLog, "Consulta de requisições remotas - não foi possível acessar o repositório de requisições");
                    return;
                }

                // The app name forms part of the blob prefix: PDV terminal 3 gives "PDV3", so
                // company 15 looks for blobs starting "15_PDV3_". Any other app type returns here
                // without listing, after the six-hour wait has already been set.
                string tipoExecutavel = null;
                if (Util.ExecutandoAplicativoPDV)
                {
                    tipoExecutavel = "PDV" + Util.NumeroTerminal.ToString();
                }
                else if (Util.ExecutandoAplicativoPDA)
                {
                    tipoExecutavel = "PDA" + Util.NumeroTerminal.ToString();
                }
                else if (Util.ExecutandoAplicativoReplicador)
                {
                    tipoExecutavel = "Replicador";
                }
                else
                {
                    return;
                }
                Dictionary<string, IListBlobItem> blobsEncontrados = null;
                consultarBlobsPorPrefixo(container, codigoEmpresa + "_" + tipoExecutavel + "_", tipoLog, ref blobsEncontrados);
                if (Util.IsNullOrEmpty(blobsEncontrados))
                {
                    return;
                }
                foreach (KeyValuePair<string, IListBlobItem> blobParItem in blobsEncontrados)
                {
                    CloudBlockBlob blobItem = blobParItem.Value as CloudBlockBlob;
                    // Strips the prefix to leave the request's own name, so "15_PDV3_x.logrequest"
                    // becomes "x.logrequest". The suffix, compared case-insensitively, picks the
                    // action.
                    string nomeArquivoRequisicao = ((CloudBlob)blobItem).Name.Replace(codigoEmpresa + "_" + tipoExecutavel + "_", string.Empty);
                    Util.GerarLog(tipoLog, "Processando requisição remota: " + ((CloudBlob)blobItem).Name);

                    // The response file is the request blob name plus ".resp", in the logs folder.
                    // It is opened before the action so every step is recorded, and a new
                    // StreamWriter on this path overwrites any earlier file of the same name.
                    string arquivoResposta = Path.Combine(Util.PastaLogs, ((CloudBlob)blobItem).Name + ".resp");
                    logResposta = new StreamWriter(arquivoResposta);
                    escreverArquivoResposta(logResposta, "Iniciando processamento da requisição: " + ((CloudBlob)blobItem).Name);

                    if (nomeArquivoRequisicao.ToLower().EndsWith(".desativarconsultareq"))
                    {
                        // Writes a marker file in the executable folder stamped with the request
                        // time; this class never reads it.
                        File.WriteAllText(Path.Combine(Util.PastaExecutavel, "DesativaConsultaRequisicoesRemotas.cfg"), string.Format("Arquivo criado através de requisição remota em {0:dd/MM/yyyy HH:mm:ss}", DateTime.Now));
                    }
                    else if (nomeArquivoRequisicao.ToLower().EndsWith(".logrequest"))
                    {
                        // The name must start with the ten characters of a dd-MM-yyyy date, which
                        // are all that is kept.
                        if (nomeArquivoRequisicao.Length < 10)
                        {
                            Util.GerarLog(tipoLog, "Consulta de requisições remotas - requisição inválida: " + ((CloudBlob)blobItem).Name);
                            // The response writer is closed and the invalid request blob is
                            // deleted, so it is not found again on the next check.
                            logResposta.Close();
                            blobItem.Delete();
                            continue;
                        }
                        nomeArquivoRequisicao = nomeArquivoRequisicao.Substring(0, 10);

                        DateTime dataLogs;
                        // If parsing fails, dataLogs is DateTime.MinValue and the year-2000 check
                        // rejects it. A name such as "ab-cd-efgh.logrequest" is therefore deleted
                        // as invalid.
                        DateTime.TryParseExact(nomeArquivoRequisicao, "dd-MM-yyyy", null, System.Globalization.DateTimeStyles.None, out dataLogs);
                        if (dataLogs < new DateTime(2000, 1, 1))
                        {
                            Util.GerarLog(tipoLog, "Consulta de requisições remotas - requisição de logs de data inválida: " + ((CloudBlob)blobItem).Name);
                            logResposta.Close();
                            blobItem.Delete();
                            continue;
                        }

                        // Lists only the files directly in the logs folder, so the ToZip and
                        // ToUpdate subfolders made by zipFiles are never picked up.
                        string[] arquivosLogs = Directory.GetFiles(Util.PastaLogs);
                        escreverArquivoResposta(logResposta, "Qtd arquivos na pasta de logs: " + arquivosLogs.Length);

                        // Three forms of the date are used: dd/MM/yyyy is searched inside audit
                        // files, ddMMyyyy inside file names, and yyyy-MM-dd becomes the remote
                        // folder name.
                        string nomeArquivoData1 = nomeArquivoRequisicao.Replace("-", "/");
                        string nomeArquivoData2 = nomeArquivoRequisicao.Replace("-", "");
                        string nomeArquivoDataPasta = dataLogs.ToString("yyyy-MM-dd");
                        DateTime inicioDataArquivo = dataLogs;
                        // The window covers the whole day plus five minutes past the next
                        // midnight, so a log written just after midnight still counts.
                        DateTime fimDataArquivo = dataLogs.AddDays(1).AddMinutes(5);
                        List<string> arquivosSelecionados = new List<string>();
                        // A file is chosen by the first test that matches: its name holds
                        // ddMMyyyy, its last write or creation time is in the window, or its name
                        // contains "auditoria" in any case and its text holds dd/MM/yyyy. Only
                        // that last test reads the whole file.
                        foreach (string arquivo in arquivosLogs)
                        {
                            if (arquivo.Contains(nomeArquivoData2))
                            {
                                arquivosSelecionados.Add(arquivo);
                            }
                            else
                            {
                                FileInfo infoArquivo = new FileInfo(arquivo);
                                if (infoArquivo.LastWriteTime >= inicioDataArquivo && infoArquivo.LastWriteTime <= fimDataArquivo)
                                {
                                    arquivosSelecionados.Add(arquivo);
                                }
                                else if (infoArquivo.CreationTime >= inicioDataArquivo && infoArquivo.CreationTime <= fimDataArquivo)
                                {
                                    arquivosSelecionados.Add(arquivo);
                                }
                                else if (arquivo.ToLower().Contains("auditoria"))
                                {
                                    if (File.ReadAllText(arquivo).Contains(nomeArquivoData1))
                                    {
                                        arquivosSelecionados.Add(arquivo);
                                    }
                                }
                            }
                        }
                        escreverArquivoResposta(logResposta, "Qtd arquivos selecionados para envio: " + arquivosSelecionados.Count);

                        if (arquivosSelecionados.Count > 0)
                        {
                            // The zip is named by company and the current time to the second. Its
                            // name is passed in first, then the out argument overwrites the same
                            // variable with the full path under ToUpdate.
                            string uploadFileName = string.Format("{0}-Logs_recebidos_em_{1:dd-MM-yyyy_HH-mm-ss}.zip", codigoEmpresa, DateTime.Now);
                            zipFiles(arquivosSelecionados, Util.PastaLogs, uploadFileName, logResposta, out uploadFileName);

                            // The archive goes under "company/yyyy-MM-dd/app/" in the responses
                            // container. enviarArquivo keeps only the part after the last
                            // backslash as the blob file name.
                            string folderRemote = string.Format("{0}/{1}/{2}", codigoEmpresa, nomeArquivoDataPasta, tipoExecutavel);
                            string uploadedFileName;
                            enviarArquivo(uploadFileName, folderRemote, out uploadedFileName);
                            escreverArquivoResposta(logResposta, "Envio do arquivo compactado concluído: " + uploadedFileName);
                        }
                        else
                        {
                            escreverArquivoResposta(logResposta, "Nenhum arquivo foi enviado");
                        }
                    }
                    else
                    {
                        escreverArquivoResposta(logResposta, "Tipo de requisição desconhecida: " + ((CloudBlob)blobItem).Name);
                    }

                    escreverArquivoResposta(logResposta, "Processamento da requisição concluído: " + ((CloudBlob)blobItem).Name);
                    // The writer is closed before upload so the file holds every line and is not
                    // held open. The request blob is deleted before the upload, so if the upload
                    // then fails the request is not found again.
                    logResposta.Close();

                    blobItem.Delete();
                    Thread.Sleep(200);

                    string uploadedFile;
                    // Response files go under a folder named only by the company code.
                    enviarArquivo(arquivoResposta, codigoEmpresa.ToString(), out uploadedFile);
                    Util.GerarLog(tipoLog, "Processamento da requisição remota concluído, enviou arquivo de resposta: " + uploadedFile);
                }
            }
            catch (Exception ex)
            {
                dataHoraProximaConsultaRequisicoesRemotas = DateTime.Now.AddHours(1);
                if (logResposta != null)
                    logResposta.Close();
                Util.GerarLog(tipoLog, "ERRO na consulta de requisições remotas: " + Util.GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Adds every blob found under the prefix to the dictionary, keyed by the blob address, and
        /// leaves the dictionary null when no blob matches.
        /// </summary>
        private static void consultarBlobsPorPrefixo(CloudBlobContainer container, string prefixo, TiposLog tipoLog, ref Dictionary<string, IListBlobItem> blobsEncontrados)
        {
            IEnumerable<IListBlobItem> blobs = container.ListBlobs(prefixo);
            if (Util.IsNullOrEmpty(blobs))
            {
                Util.GerarLog(tipoLog, string.Format("Não foi encontrada nenhuma requisição (blob) com o prefixo '{0}'", prefixo));
                return;
            }
            if (blobsEncontrados == null)
            {
                blobsEncontrados = new Dictionary<string, IListBlobItem>();
            }
            int qtd = 0;
            foreach (IListBlobItem blobItem in blobs)
            {
                // Each blob address is unique, so several blobs under the same prefix are kept.
                blobsEncontrados[blobItem.Uri.AbsoluteUri] = blobItem;
                qtd++;
            }
            Util.GerarLog(tipoLog, string.Format("Requisições (blobs) encontradas com o prefixo '{0}': {1}", prefixo, qtd));
        }

        /// <summary>
        /// Prefixes each line with the time to the millisecond and flushes at once, so lines
        /// already written stay in the file even if the request later fails.
        /// </summary>
        private static void escreverArquivoResposta(StreamWriter log, string texto)
        {
            log.WriteLine(string.Format("{0:dd/MM/yyyy HH:mm:ss.fff}-{1}", DateTime.Now, texto));
            log.Flush();
        }

        /// <summary>
        /// Uploads a local file to the responses container, creating it if needed, as
        /// pastaBlob/filename, where '/' forms virtual folders. It always returns true; upload
        /// failures come out as exceptions.
        /// </summary>
        private static bool enviarArquivo(string nomeArquivo, string pastaBlob, out string caminhoCompletoArquivoEnviado)
        {
            string nomeArquivoParaEnviar = nomeArquivo;
            if (nomeArquivo.LastIndexOf('\\') != -1)
            {
                nomeArquivoParaEnviar = nomeArquivo.Substring(nomeArquivo.LastIndexOf('\\') + 1);
            }

            CloudBlobContainer container = obterContainer("respostas", true);

            caminhoCompletoArquivoEnviado = string.Format("{0}/{1}", pastaBlob, nomeArquivoParaEnviar);
            CloudBlockBlob blobItem = container.GetBlockBlobReference(caminhoCompletoArquivoEnviado);
            blobItem.UploadFromFile(nomeArquivo);
            return true;
        }

        /// <summary>
        /// Copies the chosen files into a fresh ToZip folder and zips them into a fresh ToUpdate
        /// folder, then removes ToZip. The archive stays in ToUpdate until the next call wipes both
        /// folders.
        /// </summary>
        private static bool zipFiles(List<string> filePaths, string pastaLogs, string uploadFileName, StreamWriter log, out string zippedFilePath)
        {
            string pastaTemporaria = Path.Combine(pastaLogs, "ToZip");
            string destinationDirectory = Path.Combine(pastaLogs, "ToUpdate");
            if (Directory.Exists(pastaTemporaria))
            {
                Directory.Delete(pastaTemporaria, true);
            }
            if (Directory.Exists(destinationDirectory))
            {
                Directory.Delete(destinationDirectory, true);
            }
            Directory.CreateDirectory(pastaTemporaria);
            Directory.CreateDirectory(destinationDirectory);

            foreach (string arquivo in filePaths)
            {
                // Files that vanished after listing are skipped. Copies keep only their file name,
                // so all of them sit flat in ToZip.
                if (File.Exists(arquivo))
                {
                    string nomeArq = arquivo;
                    if (arquivo.LastIndexOf('\\') != -1)
                    {
                        nomeArq = arquivo.Substring(arquivo.LastIndexOf('\\') + 1);
                    }
                    File.Copy(arquivo, Path.Combine(pastaTemporaria, nomeArq));
                }
            }
            escreverArquivoResposta(log, "Cópia dos arquivos concluída");

            zippedFilePath = Path.Combine(destinationDirectory, uploadFileName);
            // includeBaseDirectory false puts the files at the root of the archive rather than
            // inside a ToZip folder.
            System.IO.Compression.ZipFile.CreateFromDirectory(pastaTemporaria, zippedFilePath, System.IO.Compression.CompressionLevel.Optimal, false);
            escreverArquivoResposta(log, "Compactação dos arquivos concluída");

            Directory.Delete(pastaTemporaria, true);
            escreverArquivoResposta(log, "Deleção dos arquivos compactados concluída");

            return true;
        }
    }
}
