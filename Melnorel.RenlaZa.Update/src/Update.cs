/*
 * Drives the whole update run of the Windows point-of-sale module from one static class. Executar
 * checks write access to the Windows folder, then takes one of two paths: it only installs the
 * message broker, or it runs the full update. The full update finds or installs a local Firebird
 * server, connects, and migrates an old on-disk format by gbak backup and restore. It then applies
 * embedded SQL scripts and the NHibernate schema update, writes back fleet-product rows and flags
 * the certificate for renewal. Static fields carry the server helper, the install path, the cached
 * NHibernate configuration and the install flags between these steps, so the methods depend on the
 * order in which Executar calls them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using FluentNHibernate;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Mapping.Conventions;
using NHibernate;
using NHibernate.Context;
using NHibernate.Tool.hbm2ddl;
using Directory = System.IO.Directory;
using File = System.IO.File;
using Servico = Melnorel.RenlaZa.Data.Servico;
using Venda = Melnorel.RenlaZa.Data.Venda;

namespace Melnorel.RenlaZa
{
    public static class Update
    {
        #region [  INFORMACOES GERAIS  ]

        /// <summary>
        /// Caption passed to the error dialogs that this class shows for connection and update
        /// failures.
        /// </summary>
        static string tituloMensagens = "Módulo PDV Windows - Atualização";
        /// <summary>
        /// Path of a small file that holds the temporary name the database file received during
        /// migration. Executar sets it before any migration; it is written before the rename and
        /// deleted once the file is back. A run that dies in between can then be repaired by
        /// executarAtualizacao on the next start.
        /// </summary>
        static string controleArquivoBDRenomeado = null;

        #endregion

        #region [  DECLARAÇÕES  ]

        /// <summary>
        /// Built once by inicializarConexao and reused for every later session factory.
        /// desfazerConexao sets it to null, so the next connection rebuilds the mappings against a
        /// restarted server.
        /// </summary>
        static FluentConfiguration fluentCfg;
        /// <summary>
        /// NHibernate configuration handed to SchemaUpdate in atualizarBancoDados. After the first
        /// build, only its connection string is overwritten.
        /// </summary>
        static NHibernate.Cfg.Configuration nhibernateConfiguration;
        /// <summary>
        /// Version of the data assembly, written into the postscript placeholders by
        /// preencherNumeroVersaoBD.
        /// </summary>
        static System.Version versaoSistema;
        /// <summary>
        /// Folder of the entry assembly; Executar also makes it the working directory.
        /// </summary>
        static string pastaExecutavel                = null;
        /// <summary>
        /// Folder holding the Firebird, Erlang and RabbitMQ installers. It sits next to the
        /// installer executable when one is given, otherwise next to this program.
        /// </summary>
        static string pastaRequisitos                = null;

        /// <summary>
        /// Null or empty means no local Firebird server, and that value gates alias handling, the
        /// ODS migration and the service restarts. It is refreshed after every install.
        /// </summary>
        static string                firebirdInstallPath                = null;
        /// <summary>
        /// Aliases read from the server found at start. instalarFirebird replays them into a
        /// freshly installed server so databases stay reachable by name.
        /// </summary>
        static FirebirdAliases       aliasesExistentes                  = null;
        /// <summary>
        /// Helper over the local Firebird service. It is replaced with a new instance after an
        /// install so it reflects the new installation.
        /// </summary>
        static FirebirdUtil          firebirdUtil                       = null;

        /// <summary>
        /// True when atualizarBancoDados found no certificate in the database; Executar then skips
        /// the forced certificate renewal.
        /// </summary>
        static bool isInstalacaoNova = false;

        /// <summary>
        /// Set by the WebClient completion event and polled by the wait loop in baixarArquivo.
        /// </summary>
        static bool   downloadCompleted = false;
        /// <summary>
        /// Set when the user cancels the progress screen while a download is running, so
        /// baixarArquivo cancels the transfer instead of moving the file.
        /// </summary>
        static bool   downloadCanceled  = false;
        /// <summary>
        /// Set by the WebClient completion event when the transfer ended with an error or was
        /// cancelled, so baixarArquivo does not move the temporary file.
        /// </summary>
        static bool   downloadFalhou    = false;
        /// <summary>
        /// Last session factory built by inicializarConexao; it is closed before the next one is
        /// built.
        /// </summary>
        static ISessionFactory sessionFactoryAtual = null;
        /// <summary>
        /// Text collected by backup_restore_ServiceOutput. GravarLogAtualizacaoVersaoFirebird
        /// writes it to a log file only when it is not blank.
        /// </summary>
        static string textoLogAtualizacaoFirebird = string.Empty;
        /// <summary>
        /// Tells tratarAtualizacaoVersaoFirebird, on success, that the old server was removed, so
        /// the connection and the cached configuration must be rebuilt and the service restarted.
        /// </summary>
        static bool   desinstalouFirebirdVersaoAnterior = false;
        /// <summary>
        /// Set by instalarFirebird only when the 3.0.4.33054 build was installed. Executar then
        /// deletes the database control file and shows the restart notice. The flag also keeps
        /// tratarAtualizacaoVersaoFirebird from checking and replacing the server again.
        /// </summary>
        static bool   instalouFirebird = false;

        /// <summary>
        /// Carries the database path into VerificaVersaoBanco; only bancoDados is read there.
        /// </summary>
        struct Configuracoes
        {
            public string bancoDados;
        }

        /// <summary>
        /// Returns true only when the database file has ODS exactly 12.0. The ODS is read with
        /// gstat first; if that yields null, the user picks a server, and option 1 maps to ODS 12.0
        /// while option 2 maps to 11.2. Example: gstat reports 11.2, so the result is false and
        /// Executar installs 2.5.2. An ODS of 12.2 also gives false, because Equals compares both
        /// parts.
        /// </summary>
        private static bool VerificaVersaoBanco(ref Configuracoes configuracoes)
        {
            System.Version versaoOds = validarODSSemFirebird(configuracoes.bancoDados);
            if (versaoOds == null)
            {
                Util.GerarLog(TiposLog.UPDATE, "Identificação automática da versão ODS do banco de dados falhou. Será feita pergunta ao usuário.");

                RetornoComunicacaoUsuario retornoComunicacao =
                    CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Selecione um firebird",
                        new List<ItemListaOpcoes>
                        {
                            new ItemListaOpcoes(1, "Firebird 3.0"),
                            new ItemListaOpcoes(2, "Firebird 2.5")
                        },
                        true,
                        false,
                        $"Não foi possível identificar automaticamente a versão do Firebird.\nEscolha uma opção:");
                // Cancelling ends the process inside abortarProcesso, so the cast below is reached
                // only with a chosen item.
                if (retornoComunicacao.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                {
                    const string mensagemInstalacaoManual =
                        "ATENÇÃO! Não foi escolhida uma versão do Firebird para a instalação automática.\r\n" +
                        "Por favor, faça a instalação manualmente e em seguida execute novamente esta instalação/atualização.";
                    Util.GerarLog(TiposLog.UPDATE, mensagemInstalacaoManual);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemInstalacaoManual, TiposMensagem.Erro);
                    abortarProcesso();
                }

                versaoOds = (retornoComunicacao.Conteudo as ItemListaOpcoes).Id == 1 ? new System.Version(12, 0) : new System.Version(11, 2);
            }

            return versaoOds.Equals(new System.Version(12, 0));
        }

        #endregion

        #region [  EXECUÇÃO  ]

        /// <summary>
        /// Runs the update once per process. atualizacaoAutomatica suppresses every question that
        /// would install, uninstall or migrate Firebird. instalarRabbitMQ switches to a short path
        /// that only installs the message broker and exits. Failure paths end in abortarProcesso
        /// and success ends with Application.Current.Shutdown, so control never returns to a live
        /// application.
        /// </summary>
        public static void Executar(string executavelInstalador, bool instalarRabbitMQ, bool atualizacaoAutomatica)
        {
            // Location of the entry assembly, whose folder holds the control files and the
            // configurator used later.
            pastaExecutavel = new FileInfo(System.Reflection.Assembly.GetEntryAssembly().Location).DirectoryName;
            // Relative paths used later (RabbitMQ.ok, InstalacaoNova.ini, ConfigCFWin.exe) resolve
            // against the working directory, so it is pinned to the executable folder first.
            Directory.SetCurrentDirectory(pastaExecutavel); 

            // A given installer path moves the requirements folder next to it, e.g. an installer
            // in D:\Setup gives D:\Setup\Requisitos.
            if (!Util.IsNullOrTrimEmpty(executavelInstalador))
                pastaRequisitos = Path.Combine(Path.GetDirectoryName(executavelInstalador), "Requisitos");
            else
                pastaRequisitos = Path.Combine(pastaExecutavel, "Requisitos");

            Util.GerarLog(TiposLog.UPDATE, "Iniciando UpdateCFWin. Pasta de requisitos: " + pastaRequisitos);

            // Must be assigned before any question or message is shown, including those shown
            // inside the helper methods below.
            CacheDados.ComunicacaoUsuario = new UI.ComunicacaoUsuario();

            bool mehOk = true;
            try
            {
                // Writes and deletes a test file in the Windows folder. Any exception there is
                // treated as missing administrator rights, and the run stops after a warning.
                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\TesteCFWin.txt", "Teste de permissão de acesso - CFWin");
                File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\TesteCFWin.txt");
            }
            catch (Exception)
            {
                string mensagem = $"O {Util.ApplicationName} necessita de permissão de administrador do Windows.\r\nPor favor, execute o aplicativo como usuário Administrador.";
                Util.GerarLog(TiposLog.UPDATE, mensagem);
                MessageBox.Show(mensagem, Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                mehOk = false;
            }

            if (!mehOk)
            {
                abortarProcesso();
                return;
            }
            else if (instalarRabbitMQ)
            {
                // The marker in the executable folder is deleted first so a leftover one never
                // reports success. It is recreated only when verificarInstalacaoRabbitMQ returns
                // true, so its presence reflects this run's outcome alone.
                string rabbitOk = "RabbitMQ.ok";
                if (File.Exists(rabbitOk))
                    File.Delete(rabbitOk);
                if (verificarInstalacaoRabbitMQ())
                    File.WriteAllText(rabbitOk, "Arquivo de controle interno do sistema");
                Util.GerarLog(TiposLog.UPDATE, "Concluiu execução do UpdateCFWin (instalação do RabbitMQ)");
                abortarProcesso();
                return;
            }

            // Arquivo de controle de renomeação do BD
            controleArquivoBDRenomeado = Path.Combine(Util.PastaBancoDados, "NomeArqRenomeado.cfg");

            // Instalação Firebird.
            firebirdUtil      = new FirebirdUtil();
            firebirdInstallPath = firebirdUtil.InstallPath;

            // With no local server and an automatic run, nothing is installed, and the later steps
            // work with the database as found through the saved connection.
            if (Util.IsNullOrTrimEmpty(firebirdInstallPath))
            {
                Util.GerarLog(TiposLog.UPDATE, "Não encontrou nenhum Firebird instalado");

                if (atualizacaoAutomatica) 
                {
                    Util.GerarLog(TiposLog.UPDATE, "Não vai perguntar se o usuário deseja instalar o Firebird, pois trata-se de uma atualização automática de versão do Posto Fácil");
                }
                else
                {
                    // Declining leaves firebirdInstallPath empty, so the alias step is skipped and
                    // the migration later stops early for lack of a local server.
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja instalar o servidor de banco de dados Firebird?\r\n\r\n" +
                                                                               "Sem ele será necessário configurar outro computador como servidor de banco de dados.",
                        TiposMensagem.Pergunta))
                    {
                        Util.GerarLog(TiposLog.UPDATE, "Usuário optou por INSTALAR o Firebird nesta máquina");

                        Configuracoes configuracoes = new Configuracoes();

                        // Fixed default location of the database file checked before choosing
                        // which server build to install.
                        configuracoes.bancoDados = @"C:\CFWin\Data\CFWin.FDB";

                        // The 2.5.2 build is chosen only when the control file is absent, the
                        // database file exists and VerificaVersaoBanco returns false.
                        // Short-circuit evaluation means the ODS is probed only in that case. Any
                        // other combination, including a missing database on a new machine,
                        // installs 3.0.4.33054. Example: no control file and a file with ODS 11.2
                        // gives true, so 2.5.2.26540.
                        bool designer_versao_banco = !(File.Exists(@"C:\CFWin\Data\databaseControl.txt") || !File.Exists(configuracoes.bancoDados) || VerificaVersaoBanco(ref configuracoes));
                        System.Version version = designer_versao_banco ? new System.Version(2, 5, 2, 26540) : new System.Version(3, 0, 4, 33054);

                        // Passing true makes a missing installer abort the process instead of
                        // throwing, since no rollback exists at this point.
                        instalarFirebird(version, true);

                    }
                    else
                    {
                        Util.GerarLog(TiposLog.UPDATE, "Usuário optou por NÃO instalar o Firebird nesta máquina");
                    }
                }
            }
            else
            {
                Util.GerarLog(TiposLog.UPDATE, "Encontrou Firebird instalado na pasta: " + firebirdInstallPath);
                // An existing server whose service is stopped is started so the connection below
                // can succeed.
                if (!firebirdUtil.HasLocalServiceRunning)
                    firebirdUtil.StartLocalService();
            }

            if (!Util.IsNullOrTrimEmpty(firebirdInstallPath))
            {
                try
                {
                    // Snapshot of the current aliases. When no "cfwin" alias exists, one pointing
                    // at the default database file is added to the snapshot, so instalarFirebird
                    // can recreate it on a new server.
                    aliasesExistentes = firebirdUtil.GetAliases();

                    if (firebirdUtil.GetAlias("cfwin", false) == null)
                        aliasesExistentes.Add(new FirebirdAlias("cfwin", @"c:\cfwin\data\cfwin.fdb"));
                }
                catch (Exception ex)
                {
                    // Any failure reading aliases ends the run, because later steps resolve the
                    // database path through them.
                    Util.GerarLog(TiposLog.UPDATE, $"ERRO CAUSANDO A INTERRUPÇÃO DO SISTEMA (UPDATECFWIN): {Util.GetExceptionDetails(ex)}\r\nStackTrace:\r\n" + (ex.StackTrace != null ? ex.StackTrace : "NULL"));
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"Erro: {Util.GetExceptionDetails(ex)}", TiposMensagem.Erro, tituloMensagens);
                    abortarProcesso();
                    return;
                }
            }

            // Obtém a versão do sistema.
            versaoSistema = System.Reflection.Assembly.LoadFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Melnorel.RenlaZa.Data.dll")).GetName().Version;

            // Verifica se existe a biblioteca para o acesso ao Firebird.
            if (!FirebirdUtil.TryLoadClientLibrary())
            {
                // Without the Firebird client library no connection can be made, so the run stops
                // here.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Atenção! Não foi possível carregar a biblioteca de acesso ao Firebird (fbclient.dll).",
                                                                   TiposMensagem.Erro, tituloMensagens);

                abortarProcesso();
                return;
            }

            //Caso o arquivo InstalacaoNova.ini exista, deve ser aberto o configurador.
            if (File.Exists("InstalacaoNova.ini"))
            {
                // Config.ok is the configurator's success marker. It is deleted before the launch
                // so only a marker written by this launch counts.
                string arquivoOkConfig = Path.Combine(Util.PastaExecutavel, "Config.ok");

                // deleta o arquivo de sucesso do configurador caso exista.
                if (File.Exists(arquivoOkConfig))
                    File.Delete(arquivoOkConfig);


                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O sistema ainda não foi configurado e o banco de dados ainda não foi atualizado." +
                                                                   "\r\nO aplicativo configurador será aberto agora para que sejam feitas as configurações necessárias.",
                    TiposMensagem.Informacao);

                // Blocks until the configurator closes; its settings must exist before the
                // connection settings are read below.
                System.Diagnostics.Process processoConfigurador = System.Diagnostics.Process.Start("ConfigCFWin.exe");
                processoConfigurador.WaitForExit();

                //apos fechar o aplicativo configurador, caso o arquivo Config.ok nao exista ainda 
                //  é por que o aplicativo configurador foi fechado sem concluir corretamente. Nesse caso o instalador deve ser fechado.
                if (!File.Exists(arquivoOkConfig))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O sistema não pode continuar sem que as configurações sejam realizadas.", TiposMensagem.Erro);
                    abortarProcesso();
                    return;
                }
            }

            ConexaoBancoDados conexao = null;

            short almoxarifadoPadraoEmpresa, nivelPadraoProdutoEmpresa;
            int   metodoContagemEmpresa;

            // Reads the saved configuration, including the connection used by every later step.
            Configuracao.ObterConfiguracoesBasicasRenlaZa(out almoxarifadoPadraoEmpresa, out nivelPadraoProdutoEmpresa, out metodoContagemEmpresa, out conexao, out bool ativarNFCe, out bool habilitarIntegracao, out bool simplificarMenu, out bool exibirMenuFiscal);

            // Wrapped in a list because executarAtualizacao loops over connections; here the list
            // holds exactly one entry.
            var linhas = new List<ConexaoBancoDados> { conexao };

            Sistema.AbrirConexao(conexao);
            Sistema.DefinirConexaoBancoDados(conexao);
            Fiscal.CriarArquivoInformacoesAplicativo();
            Util.GerarLog(TiposLog.UPDATE, "Obteve informações do aplicativo");

            // Executa a atualização da estrutura do(s) banco(s) de dados.
            executarAtualizacao(linhas, atualizacaoAutomatica);

            // Writes the collected service output to a log file; nothing is written when the text
            // is blank.
            GravarLogAtualizacaoVersaoFirebird();

            // Removing the marker after a full pass keeps the configurator from opening again on
            // the next run.
            if (File.Exists("InstalacaoNova.ini"))
            {
                File.Delete("InstalacaoNova.ini");
            }

            // The control file is removed only when this run installed 3.0.4.33054. Its presence
            // is what steers the first-install choice above toward that build.
            if (instalouFirebird)
            {
                string controleFile = @"C:\CFWIN\DATA\databaseControl.txt";
                if (File.Exists(controleFile))
                    File.Delete(controleFile);
            }

            if (instalouFirebird)
            {
                string msg = $"O Firebird foi instalado/atualizado.{"\r\n"}Se houver algum erro na inicialização do sistema, por favor, reinicie a máquina para que a instalação seja concluída.{"\r\n"}Se o erro persisir, execute novamente este instalador.";
                Util.GerarLog(TiposLog.UPDATE, msg);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Informacao);
            }

            // isInstalacaoNova is true when the database had no certificate at update time, and
            // those databases skip the forced renewal.
            if (!isInstalacaoNova)
                forcaRenovacaoCertificado(conexao);

            Util.GerarLog(TiposLog.UPDATE, "Concluiu execução do UpdateCFWin (execução completa)");
            
            // Normal end of a full run.
            Application.Current.Shutdown();
        }

        #endregion

        /// <summary>
        /// Reads the ODS version from the database file header with gstat -h from the config
        /// folder, without using a running server. Returns null when the tool is missing, no "ODS
        /// version" line appears or anything throws. The finally block hides the status message in
        /// every case.
        /// </summary>
        private static System.Version validarODSSemFirebird(string caminhoBanco)
        {
            System.Version versaoOds = null;
            Util.GerarLog(TiposLog.UPDATE, "Iniciando a verificação da versão ODS do banco de dados sem utilizar o Firebird: " + caminhoBanco);

            // The status message stays visible for at least 1.5 s before the tool runs.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Detectando a versão do Firebird do banco de dados");
            System.Threading.Thread.Sleep(1500);

            try
            {
                string toolPath = Path.Combine(Util.PastaConfig, "Firebird", "gstat.exe");
                // Example: "…\Firebird\gstat.exe" -h "C:\CFWin\Data\CFWin.FDB". Both paths are
                // quoted so spaces survive cmd.exe.
                string comando = "\"" + toolPath + "\" -h \"" + caminhoBanco + "\"";

                Util.GerarLog(TiposLog.UPDATE, "Ferramenta: " + toolPath);
                Util.GerarLog(TiposLog.UPDATE, "Comando: " + comando);

                if (File.Exists(toolPath))
                {
                    var fileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(toolPath);
                    // Strips the "WI-V" prefix, e.g. "WI-V3.0.4.33054" becomes "3.0.4.33054". A
                    // value that Version cannot parse throws, and the method returns null.
                    var retorno = fileInfo.FileVersion.Replace("WI-V", string.Empty);

                    var fbVersion = new Version(retorno);
                    // Only the exact 3.0.4.33054 gstat enables the error-output fallback below.
                    var isFirebird30 = fbVersion.Equals(new Version(3, 0, 4, 33054));
                    
                    // The command runs through cmd.exe with all streams redirected, so its output
                    // can be read and no window appears.
                    var processoInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var processo = new System.Diagnostics.Process
                    {
                        StartInfo = processoInfo
                    })
                    {
                        processo.Start();

                        processo.StandardInput.WriteLine(comando);
                        processo.StandardInput.Flush();
                        // Closing standard input lets cmd.exe exit after the single command, so
                        // the ReadToEnd calls below can finish.
                        processo.StandardInput.Close();

                        var saida = processo.StandardOutput.ReadToEnd();
                        var erro = processo.StandardError.ReadToEnd();

                        Util.GerarLog(TiposLog.UPDATE, "Saída do comando: " + saida);
                        Util.GerarLog(TiposLog.UPDATE, "Erro do comando: " + erro);

                        processo.WaitForExit();

                        //gstat.exe do firebird 3 pode ter retornado mensagem de erro quando utilizado no firebird25 ODS-11.2.
                        if(isFirebird30 && !Util.IsNullOrEmpty(erro))
                        {
                            versaoOds = new Version(11, 2);
                        }                        
                        else
                        {
                            // Example: the line "\tODS version\t\t12.0" loses its tabs to become
                            // "ODS version12.0". Removing the label and trimming leaves "12.0",
                            // which gives Version(12, 0). A missing line gives null.
                            var lines = saida.Replace("\r\n", "\n").Replace("\t", string.Empty).Split('\n');

                            var ods = lines.FirstOrDefault(x => x.Contains("ODS version"))?.Replace("ODS version", string.Empty)?.Trim();

                            if (!Util.IsNullOrEmpty(ods))
                            {
                                versaoOds = new Version(ods);
                            }
                        }                        
                    }
                }
                else
                {
                    Util.GerarLog(TiposLog.UPDATE, "Ferramenta do \"gstat.exe\" não encontrada!");
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.UPDATE, "Problemas na validação ODS sem firebird. " + ex.Message);
            }
            finally
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }

            return versaoOds;
        }

        /// <summary>
        /// Sets ForcarRenovacao on the first certificate row. It reconnects through
        /// inicializarConexao. An ODS error, a missing row or any exception is only logged and
        /// never stops the run.
        /// </summary>
        static void forcaRenovacaoCertificado(ConexaoBancoDados conexao)
        {
            try
            {
                conexao = inicializarConexao(conexao, out bool erroVersaoODS);

                if (!erroVersaoODS)
                {
                    // Take(1) with SingleOrDefault returns the first row or null, so several
                    // certificates never cause an exception here.
                    var certificado = conexao.Sessao.QueryOver<Certificado>().Take(1).SingleOrDefault();

                    if (certificado == null)
                    {
                        Util.GerarLog(TiposLog.UPDATE, $"Certificado não encontrado no banco de dados. Ñão foi possível forçar renovação após atualização.");
                        return;
                    }

                    certificado.ForcarRenovacao = true;

                    conexao.Sessao.SaveOrUpdate(certificado);

                    // The session flushes only on commit and no transaction is opened here, so
                    // this explicit Flush is what writes the change.
                    conexao.Sessao.Flush();

                    conexao.DbConnection.Close();

                    Util.GerarLog(TiposLog.UPDATE, $"Sucesso ao salvar no banco de dados forçar renovação certificado beltaro.");
                }
                else
                {
                    Util.GerarLog(TiposLog.UPDATE, $"Problemas de ODS ao conectar no banco de dados para forçar renovação certificado beltaro.");
                    return;
                }              
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.UPDATE, $"Erro ao forçar renovação de certificado beltaro. " + ex.Message);
            }
        }

        #region [  RabbitMQ  ]

        /// <summary>
        /// Installs Erlang and then RabbitMQ silently when no "RabbitMQ" service exists. Returns
        /// true when the service was already there or both installers ran. Returns false when an
        /// installer is still missing after the download offer, or when any exception occurs.
        /// </summary>
        static bool verificarInstalacaoRabbitMQ()
        {
            try
            {
                if (Util.VerificarSeServicoEstaInstalado("RabbitMQ"))
                {
                    Util.GerarLog(TiposLog.UPDATE, "RabbitMQ já instalado");
                }
                else
                {
                    Util.GerarLog(TiposLog.UPDATE, "RabbitMQ será instalado agora");

                    // Example: on 64-bit Windows this is otp_win64_20.3.exe; on 32-bit it is
                    // otp_win32_20.3.exe.
                    string erlangFileName = $"otp_win{(Environment.Is64BitOperatingSystem ? "64" : "32")}_20.3.exe";
                    string erlangFile = Path.Combine(pastaRequisitos, erlangFileName);
                    if (!File.Exists(erlangFile))
                    {
                        var msg = $"Não foi encontrado o instalador de um componente (Erlang).\r\n\r\nDeseja tentar baixa-lo agora?";
                        bool deveBaixar = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msg, TiposMensagem.Pergunta);
                        Util.GerarLog(TiposLog.UPDATE, $"{msg} - Usuário respondeu {(deveBaixar ? "SIM" : "NÃO")}");
                        // A declined, failed or cancelled download leaves the file missing, which
                        // the check below turns into a false result.
                        if (deveBaixar) baixarArquivo($"https://erlang.org/download/{erlangFileName}", erlangFile);
                        if (!File.Exists(erlangFile))
                        {
                            msg = "ATENÇÃO! Não foi encontrado o instalador de um componente (Erlang).\r\nPor favor, restitua o arquivo e em seguida execute novamente esta atualização.";
                            Util.GerarLog(TiposLog.UPDATE, msg);
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Erro);
                            return false;
                        }
                    }

                    Util.GerarLog(TiposLog.UPDATE, $"Iniciando instalação do Erlang");

                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Instalando componentes");
                    using (System.Diagnostics.Process processoErlang = new System.Diagnostics.Process())
                    {
                        // "/S" runs the installer silently. WaitForExit keeps RabbitMQ from being
                        // installed before Erlang has finished.
                        processoErlang.StartInfo = new System.Diagnostics.ProcessStartInfo(erlangFile, "/S");
                        processoErlang.Start();
                        processoErlang.WaitForExit();
                    }

                    Util.GerarLog(TiposLog.UPDATE, $"Concluída a instalação do Erlang");                   

                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                    // The installer name follows the configured version, e.g. version V gives
                    // rabbitmq-server-V.exe in the requirements folder.
                    string version = RabbitMQConfig.VersaoRabbit;
                    var rabbitNomeArq = $"rabbitmq-server-{version}.exe";
                    string rabbitFile = Path.Combine(pastaRequisitos, rabbitNomeArq);
                    if (!File.Exists(rabbitFile))
                    {
                        var msg = $"Não foi encontrado o instalador de um componente (RabbitMQ).\r\n\r\nDeseja tentar baixa-lo agora?";
                        bool deveBaixar = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msg, TiposMensagem.Pergunta);
                        Util.GerarLog(TiposLog.UPDATE, $"{msg} - Usuário respondeu {(deveBaixar ? "SIM" : "NÃO")}");
                        if (deveBaixar) baixarArquivo($"https://dl.bintray.com/rabbitmq/all/rabbitmq-server/{version}/{rabbitNomeArq}", rabbitFile);
                        if (!File.Exists(rabbitFile))
                        {
                            msg = $"ATENÇÃO! Não foi encontrado o instalador de um componente (RabbitMQ).\r\nPor favor, restitua o arquivo e em seguida execute novamente esta instalação/atualização.";
                            Util.GerarLog(TiposLog.UPDATE, msg);
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Erro);
                            return false;
                        }
                    }

                    Util.GerarLog(TiposLog.UPDATE, $"Iniciando instalação do RabbitMQ");

                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Instalando componentes");
                    // Same silent install pattern as Erlang; the status message is hidden after
                    // the installer exits.
                    using (System.Diagnostics.Process processoRabbit = new System.Diagnostics.Process())
                    {
                        processoRabbit.StartInfo = new System.Diagnostics.ProcessStartInfo(rabbitFile, "/S");
                        processoRabbit.Start();
                        processoRabbit.WaitForExit();
                    }

                    Util.GerarLog(TiposLog.UPDATE, $"Concluída a instalação do RabbitMQ");

                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                }

                return true;
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.UPDATE, $"Erro na verificação/instalação do RabbitMQ: {Util.GetExceptionDetails(e)}");
                return false;
            }
        }

        /// <summary>
        /// Downloads url to destino through a temporary file, pumping UI events on this thread
        /// until the completion event fires or the user cancels the progress screen. Only a
        /// finished transfer replaces destino, so a cancelled one leaves no installer behind.
        /// </summary>
        static void baixarArquivo(string url, string destino)
        {
            Util.GerarLog(TiposLog.UPDATE, $"Iniciando download do arquivo: {url}");

            // Example: …\otp_win64_20.3.exe downloads to …\otp_win64_20.3.tmp.
            string destinoTemp = destino.Replace(".exe", ".tmp");

            // Creates the target folder so the download and the final move have somewhere to
            // write.
            Directory.CreateDirectory(Path.GetDirectoryName(destino));

            if (File.Exists(destinoTemp)) File.Delete(destinoTemp);

            // Reset because the flags are static and a second download can follow in the same run.
            downloadCompleted = false;
            downloadCanceled = false;
            downloadFalhou = false;

            System.Net.WebClient wc = new System.Net.WebClient();
            wc.DownloadProgressChanged += WebClient_DownloadProgressChanged;
            wc.DownloadFileCompleted += WebClient_DownloadFileCompleted;

            // true shows the progress window in a form the user can cancel; that cancellation is
            // what CacheDados.TelaStatusProcessamentoCancelada reports in the loop.
            UI.AguardarProgresso.Exibir(null, "Baixando componentes da instalação", true);
            wc.DownloadFileAsync(new Uri(url), destinoTemp);

            // DoEvents lets the WebClient events and the progress window run on this thread, and
            // the 100 ms sleep keeps the loop from spinning.
            while (!downloadCompleted)
            {
                if (CacheDados.TelaStatusProcessamentoCancelada)
                {
                    downloadCanceled = true;
                    break;
                }

                Util.DoEvents();
                System.Threading.Thread.Sleep(100);
            }

            if (downloadCanceled)
            {
                Util.GerarLog(TiposLog.UPDATE, $"Download cancelado pelo usuário");
                wc.CancelAsync();
                UI.AguardarProgresso.Ocultar();
            }
            else if (downloadFalhou)
            {
                Util.GerarLog(TiposLog.UPDATE, $"Download não concluído");
                UI.AguardarProgresso.Ocultar();
            }
            else if (downloadCompleted)
            {
                Util.GerarLog(TiposLog.UPDATE, $"Download concluído");
                UI.AguardarProgresso.Exibir(null, "Preparando instalação de componentes");
                // An older file at destino is removed first, because File.Move throws when the
                // target exists.
                if (File.Exists(destino)) File.Delete(destino);
                File.Move(destinoTemp, destino);
                UI.AguardarProgresso.Ocultar();
            }

            wc.DownloadProgressChanged -= WebClient_DownloadProgressChanged;
            wc.DownloadFileCompleted -= WebClient_DownloadFileCompleted;
            wc.Dispose();
        }

        /// <summary>
        /// Fires for completion, error and cancellation alike, so the wait loop ends in all three
        /// cases.
        /// </summary>
        static void WebClient_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            downloadFalhou = e.Error != null || e.Cancelled;
            downloadCompleted = true;
        }

        static void WebClient_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            // Forwards the 0–100 percentage to the progress window.
            UI.AguardarProgresso.AlterarProgresso(e.ProgressPercentage);
        }

        #endregion

        /// <summary>
        /// Requests application shutdown and then kills the process. Code after a call to this
        /// method never runs, so the returns that follow it in callers are never reached.
        /// </summary>
        private static void abortarProcesso()
        {
            Application.Current.Shutdown();
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// The log name carries the current day and time in day-month-year_hhmmss form, so each run
        /// gets its own file.
        /// </summary>
        public static void GravarLogAtualizacaoVersaoFirebird()
        {
            if (!Util.IsNullOrTrimEmpty(textoLogAtualizacaoFirebird))
                File.WriteAllText(Path.Combine(Util.PastaLogs, $"AtualizacaoFirebird_{DateTime.Now:dd-MM-yyyy_HHmmss}.log"), textoLogAtualizacaoFirebird);
        }

        /// <summary>
        /// Returns instalouFirebird, which is true only after instalarFirebird installed the
        /// 3.0.4.33054 build.
        /// </summary>
        public static bool VerificarSeInstalouFirebird25()
        {
            return instalouFirebird;
        }

        /// <summary>
        /// Brings the database to ODS 12.0 and the local server to at least 3.0.4. For an older ODS
        /// outside automatic runs, it asks the user, keeps a copy, renames the file, backs it up
        /// with gbak, replaces the server if needed, restores into the renamed path and moves the
        /// result back. Any exception rolls the file back from the copy and ends the process. On
        /// success it returns a connection, reopened when the server or file changed.
        /// </summary>
        private static ConexaoBancoDados tratarAtualizacaoVersaoFirebird(ConexaoBancoDados conexao, bool erroVersaoODS, bool atualizacaoAutomatica)
        {
            // The status message stays visible until a later call replaces or hides it.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando versão do gerenciador de banco de dados");

            string backupFolder = Path.Combine(Util.PastaBancoDados, "backup");
            // The backup name carries a timestamp, so earlier backups in the same folder are never
            // overwritten.
            string backupFile = Path.Combine(backupFolder, string.Format("cfwin_FB25_{0:yyyy-MM-dd_HHmmss}.fbk", DateTime.Now));
            string databaseOld = null;
            string database = null;
            string databaseCopy = null;
            bool backupRestore = false;
            Exception ex1 = null;
            // pergunta false means the user was already told about the failure, so the recovery
            // path logs a different line and skips its own error message.
            bool pergunta = true;
            try
            {
                // With an ODS error there is no connection, so the ODS check and backup are
                // skipped and only the server version check below runs.
                if (!erroVersaoODS)
                {
                    Util.GerarLog(TiposLog.UPDATE, "Vai verificar versão ODS do banco de dados");
                    // Verifica se a ODS do banco de dados é a versão mais nova.
                    Version dbVersion = obterVersaoODSBanco(ref conexao);
                    // A null version means both tries in obterVersaoODSBanco failed; throwing
                    // sends this into the recovery path with nothing yet changed on disk.
                    if (dbVersion == null)
                        throw new Exception("Não conseguiu obter a versão ODS do banco de dados!");
                    Util.GerarLog(TiposLog.UPDATE, "Obteve versão ODS: " + dbVersion.ToString());
                    // Example: ODS 11.2 is below 12.0 and triggers the migration, while 12.0 goes
                    // straight to the server check. Automatic runs never migrate.
                    if (dbVersion < new Version(12, 0) && !atualizacaoAutomatica) 
                    {
                        // ODS antigo, faz a atualização do Firebird (primeiro backup, depois restore)
                        // Verifica se o Firebird está instalado.
                        if (Util.IsNullOrTrimEmpty(firebirdInstallPath))
                        {
                            string mensagemErro = "ATENÇÃO! O Firebird precisa ser atualizado na máquina onde está o banco de dados!\r\n\r\nPor favor, antes de atualizar o sistema nesta máquina, atualize na máquina onde o banco de dados está localizado.";
                            Util.GerarLog(TiposLog.UPDATE, mensagemErro);
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, TiposMensagem.Aviso);
                            pergunta = false;
                            throw new Exception(mensagemErro);
                        }

                        string question = "ATENÇÃO! O banco de dados será atualizado e ficará indisponível por alguns minutos!\r\n\r\nSe deseja realmente executar essa atualização agora, por favor, peça para todos os usuários saírem do sistema, e depois clique em 'Sim'.\r\n\r\nAo clicar em 'Sim', se ainda houver algum usuário conectado, ele será desconectado forçadamente.";
                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(question, TiposMensagem.Aviso))
                        {
                            string log = "O usuário optou por atualizar o banco de dados mais tarde!";
                            Util.GerarLog(TiposLog.UPDATE, log);
                            // Declining returns the connection unchanged, and the schema update
                            // still runs against the old format.
                            return conexao;
                        }
                        else
                        {
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Fazendo backup do banco de dados");

                            // The alias maps the connection's database name to the physical file
                            // that is copied and renamed below.
                            FirebirdAlias alias = firebirdUtil.GetAlias(conexao.Banco, false);

                            if (alias == null)
                                throw new Exception($"Não encontrou o Alias do banco {conexao.Banco}");

                            //Se a conexão estiver aberta ela será derrubada. É necessário para fazer backup/restore
                            if (conexao != null && conexao.DbConnection != null && conexao.DbConnection.State == System.Data.ConnectionState.Open)
                                conexao.DbConnection.Close();

                            if (firebirdUtil.HasLocalServiceRunning)
                                firebirdUtil.StopLocalService();

                            Util.GerarLog(TiposLog.UPDATE, "Vai fazer cópia do banco de dados");
                            database = alias.FileName;

                            if (!Directory.Exists(backupFolder))
                                Directory.CreateDirectory(backupFolder);

                            // The safety copy goes to the backup folder with a timestamped .OLD
                            // name; rollback moves it back over the original path.
                            databaseOld = Path.Combine(backupFolder,
                                                       $"{conexao.Banco}_BKP_{DateTime.Now:yyyy-MM-dd_HHmmss}.OLD");

                            File.Copy(database, databaseOld);
                            Util.GerarLog(TiposLog.UPDATE, "Fez cópia do banco de dados: " + databaseOld);

                            // The renamed file stays in the data folder under a timestamped .fdb
                            // name, e.g. <banco>_<timestamp>.fdb.
                            databaseCopy = Path.Combine(Util.PastaBancoDados, $"{conexao.Banco}_{DateTime.Now:yyyy-MM-dd_HHmmss}.fdb");
                            // The control file is written before the rename, so a crash right
                            // after the rename still lets executarAtualizacao move the file back
                            // on the next run.
                            File.WriteAllText(controleArquivoBDRenomeado, databaseCopy);

                            // Renaming frees the alias path. The restore later creates the
                            // new-format file under this temporary name and moves it to the
                            // original path.
                            File.Move(database, databaseCopy);
                            Util.GerarLog(TiposLog.UPDATE, "Renomeou banco de dados para: " + databaseCopy);

                            // The service is started again after the file work, before gbak runs.
                            if (!firebirdUtil.HasLocalServiceRunning)
                                firebirdUtil.StartLocalService();

                            Util.GerarLog(TiposLog.UPDATE, $"Vai fazer backup do banco de dados (ODS {dbVersion})");
                            // Before any reinstall, the backup always uses gbak from the bin
                            // subfolder of the current installation.
                            string gbak = Path.Combine(firebirdInstallPath, "bin", "gbak.exe");

                            if (!File.Exists(gbak))
                            {
                                string mensagemErro = "Não foi encontrado o aplicativo GBAK.exe, portanto não será possível fazer a migração do banco de dados!\r\n\r\nRefaça a instalação do Firebird e tente novamente!";

                                Util.GerarLog(TiposLog.UPDATE, mensagemErro);
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, TiposMensagem.Erro);
                                pergunta = false;
                                throw new Exception(mensagemErro);
                            }

                            // Executa o GBAK.EXE para fazer BACKUP.
                            //   -G -B -V -USER sysdba -PASSWORD masterkey C:\CFWIN\DATA\CFWIN.FDB C:\CFWIN\DATA\CFWIN_YYYY-MM-DD_hhmmss.FBK

                            string logFileNameB = Path.Combine(Util.PastaLogs, $"Backup_{DateTime.Now:yyyy-MM-dd_HHmmss}.log");
                            // -b backs up, -g skips garbage collection, -v logs each step and -y
                            // sends that log to logFileNameB. verificaSeHouveErroMigracaoFirebird
                            // scans that log afterwards.
                            string arguments = $"-USER \"{conexao.Usuario}\" -PASSWORD \"{conexao.Senha}\" -G -B -V \"{databaseCopy}\" \"{backupFile}\" -y \"{logFileNameB}\"";
                            System.Diagnostics.Process process = new System.Diagnostics.Process();

                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.RedirectStandardOutput = true;
                            process.StartInfo.CreateNoWindow = true;

                            process.StartInfo.FileName = gbak;
                            process.StartInfo.Arguments = arguments;

                            process.Start();
                            // Standard output is drained before WaitForExit, so a full pipe cannot
                            // block gbak.
                            string output = process.StandardOutput.ReadToEnd();
                            process.WaitForExit();

                            // Throws when the log has an error line, which starts rollback before
                            // the backup is relied on.
                            verificaSeHouveErroMigracaoFirebird(logFileNameB, database, databaseOld);

                            // From here on the restore below must run, and any failure rolls back
                            // to the .OLD copy.
                            backupRestore = true;
                            Util.GerarLog(TiposLog.UPDATE, "Terminou backup do banco de dados: " + backupFile);
                        }
                    }
                }

                // Also reached on the path without migration; with no local server and no backup
                // there is nothing more to check.
                if (!backupRestore && Util.IsNullOrTrimEmpty(firebirdInstallPath))
                {
                    Util.GerarLog(TiposLog.UPDATE, "Não existe Firebird instalado nessa máquina! Abortando atualização da ODS do banco de dados!");
                    return conexao;
                }

                // Verifica versão e independentemente de ter backup/restore, atualiza o firebird instalado.
                if (!instalouFirebird)
                {
                    // Skipped once instalarFirebird has installed 3.0.4.33054 in this run, so the
                    // server is checked and replaced at most once.
                    Util.GerarLog(TiposLog.UPDATE, "Vai verificar versão do Firebird instalado");
                    // Stays "0.0.0" when the ODS error prevented a connection, and the comparison
                    // below treats that as older than 3.0.4.
                    var versaoFirebird = "0.0.0";

                    if (!erroVersaoODS && conexao != null)
                    {
                        bool precisaFecharConexao = false;
                        // When the connection was closed for the backup, a temporary one opens on
                        // the renamed file and is closed again after the query.
                        if (conexao.DbConnection == null || conexao.DbConnection.State == System.Data.ConnectionState.Closed)
                        {
                            conexao.DbConnection = new FbConnection(string.Format("Server={0};Port={1};User={2};Password={3};Database={4}",
                                                                                        conexao.Servidor,
                                                                                        conexao.Porta,
                                                                                        conexao.Usuario,
                                                                                        conexao.Senha,
                                                                                        databaseCopy));
                            conexao.DbConnection.Open();
                            precisaFecharConexao = true;
                        }

                        System.Data.IDbCommand comando = conexao.DbConnection.CreateCommand();
                        // Asks the running server for its engine version string, e.g. "2.5.9" or
                        // "3.0.4".
                        comando.CommandText = @"SELECT rdb$get_context('SYSTEM', 'ENGINE_VERSION') from rdb$database";

                        System.Data.IDataReader dataReader = comando.ExecuteReader();
                        dataReader.Read();
                        versaoFirebird = dataReader.GetString(0);
                        dataReader.Close();
                        if (precisaFecharConexao)
                            conexao.DbConnection.Close();
                    }

                    Util.GerarLog(TiposLog.UPDATE, "Verificou versão do Firebird instalado: " + versaoFirebird);
                    var versaoInstalada = new Version(versaoFirebird);

                    // Example: "2.5.9" is below 3.0.4, so the old server is uninstalled and
                    // 3.0.4.33054 installed. "3.0.4" or "3.0.5" is not, so nothing changes.
                    // Automatic runs never replace the server.
                    if (new Version("3.0.4") > versaoInstalada && !atualizacaoAutomatica)
                    {
                        Util.GerarLog(TiposLog.UPDATE, "Vai desinstalar Firebird");

                        // Necessita desinstalar o Firebird atual para depois fazer a atualização.
                        System.IO.DirectoryInfo dirFb = new DirectoryInfo(firebirdInstallPath);
                        // The uninstaller is found by the unins*.exe pattern in the install
                        // folder, and the first match is used.
                        var arquivos = dirFb.GetFiles("unins*.exe");

                        if (arquivos.Length > 0)
                        {
                            //Se a conexão estiver aberta ela será derrubada. É necessário para fazer a desinstalação caso o serviço possa acessar o banco.
                            if (conexao != null && conexao.DbConnection != null && conexao.DbConnection.State == System.Data.ConnectionState.Open)
                                conexao.DbConnection.Close();

                            if (firebirdUtil.HasLocalServiceRunning)
                                firebirdUtil.StopLocalService();

                            string fullNameDesistalador = arquivos[0].FullName;
                            string arg = $"/VERYSILENT /NORESTART /SUPPRESSMSGBOXES";
                            Util.GerarLog(TiposLog.UPDATE, $"Executando comando: {fullNameDesistalador} {arg}");
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Desinstalando versão antiga do gerenciador de banco de dados");
                            // Runs the uninstaller without prompts or reboot and waits for it, so
                            // the new install does not overlap the removal.
                            System.Diagnostics.Process.Start(fullNameDesistalador, arg).WaitForExit();
                            desinstalouFirebirdVersaoAnterior = true;

                            Util.GerarLog(TiposLog.UPDATE, "Terminou desinstalação");

                            // pergunta is lowered around the install so a failure inside
                            // instalarFirebird, which shows its own message, does not get a second
                            // one. Passing false makes a missing installer throw instead of
                            // aborting, so rollback still runs.
                            pergunta = false;
                            instalarFirebird(new System.Version(3, 0, 4, 33054), false);
                            pergunta = true;
                        }
                        else
                        {
                            string mensagemErro = "ATENÇÃO! Não foi encontrado o desinstalador da versão anterior do Firebird.\r\nPor favor, faça a desinstalação manualmente e em seguida execute novamente esta instalação/atualização.";
                            Util.GerarLog(TiposLog.UPDATE, mensagemErro);
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, TiposMensagem.Erro);
                            pergunta = false;
                            throw new Exception(mensagemErro);
                        }
                    }
                }

                // The restore runs only when this call made a backup; declined or skipped
                // migrations leave the file untouched.
                if (backupRestore)
                {
                    Util.GerarLog(TiposLog.UPDATE, "Vai restaurar banco de dados");
                    // executa o restore apenas se o backup tiver sido feito.
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Restaurando banco de dados");

                    // If this run installed no new server, a running service is stopped here and
                    // started again just below, so the restore starts on a restarted service.
                    // After an install, the service is left as instalarFirebird started it.
                    if (!instalouFirebird && firebirdUtil.HasLocalServiceRunning)
                    {
                        if (conexao != null && conexao.DbConnection != null && conexao.DbConnection.State == System.Data.ConnectionState.Open)
                            conexao.DbConnection.Close();
                        firebirdUtil.StopLocalService();
                    }

                    if (!firebirdUtil.HasLocalServiceRunning)
                        firebirdUtil.StartLocalService();

                    // A path containing "Firebird_3_0" means gbak.exe sits in the root folder,
                    // otherwise in bin. The path is read after a possible reinstall, so the new
                    // installation's tool is used.
                    string gbak = firebirdInstallPath.Contains("Firebird_3_0") ? Path.Combine(firebirdInstallPath, "gbak.exe") : Path.Combine(firebirdInstallPath, "bin", "gbak.exe");

                    if (!File.Exists(gbak))
                    {
                        string mensagemErro = "Não foi encontrado o aplicativo GBAK.exe, portanto não será possível fazer a migração do banco de dados!\r\n\r\nRefaça a instalação do Firebird e tente novamente!";

                        Util.GerarLog(TiposLog.UPDATE, mensagemErro);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, TiposMensagem.Erro);
                        pergunta = false;
                        throw new Exception(mensagemErro);
                    }

                    // Clears the target name so gbak -c can create the database there; the
                    // original content survives in the .OLD copy and the backup file.
                    if (File.Exists(databaseCopy))
                        File.Delete(databaseCopy);

                    // Executa o GBAK.EXE para fazer o RESTORE do BD.
                    // gbak -user sysdba -password masterkey -c -v -P 8192 "C:\CFWIN\DATA\CFWIN_15-01-2019_094420.fbk" "C:\CFWIN\DATA\CFWIN.FDB"
                    string logFileNameR = Path.Combine(Util.PastaLogs, $"Restore_{DateTime.Now:yyyy-MM-dd_HHmmss}.log");
                    // -c creates a new database from backupFile with 8192-byte pages, and -v with
                    // -y logs to logFileNameR. The restored file lands at the renamed path and is
                    // moved over the original name below.
                    string arguments = $"-user \"{conexao.Usuario}\" -password \"{conexao.Senha}\" -c -v -P 8192 \"{backupFile}\" \"{databaseCopy}\" -y \"{logFileNameR}\"";
                    System.Diagnostics.Process restoreProcess = new System.Diagnostics.Process();
                    restoreProcess.StartInfo.CreateNoWindow = true;
                    restoreProcess.StartInfo.UseShellExecute = false;
                    restoreProcess.StartInfo.RedirectStandardOutput = true;

                    restoreProcess.StartInfo.FileName = gbak;
                    restoreProcess.StartInfo.Arguments = arguments;

                    restoreProcess.Start();
                    restoreProcess.WaitForExit();

                    // Checks the restore log the same way; an error line rolls back to the saved
                    // copy.
                    verificaSeHouveErroMigracaoFirebird(logFileNameR, database, databaseOld, true);

                    Util.GerarLog(TiposLog.UPDATE, "Terminou restauração do banco de dados");
                    // A short pause after gbak exits, before the restored file is moved.
                    System.Threading.Thread.Sleep(500);

                    // The control file is deleted only after the restored file is back at its
                    // original path, so a crash before this move can still be repaired.
                    File.Move(databaseCopy, database);
                    if (File.Exists(controleArquivoBDRenomeado))
                    {
                        File.Delete(controleArquivoBDRenomeado);
                    }
                    Util.GerarLog(TiposLog.UPDATE, "Renomeou arquivo do banco de dados para o nome original: " + database);
                }

                Util.GerarLog(TiposLog.UPDATE, "Concluiu atualização da versão do Firebird!");
            }
            catch (Exception ex)
            {
                // The exception is kept so that rollback and the user message run after the try
                // block has ended.
                ex1 = ex;
            }

            if (ex1 != null)
            {
                // Desfaz a operação para deixar o sistema no estado anterior. Isso evitará erros maiores.
                if (pergunta)
                    Util.GerarLog(TiposLog.UPDATE, "Ocorreu um erro durante o processo de atualização do Firebird e da ODS do banco: " + Util.GetExceptionDetails(ex1));
                else
                    Util.GerarLog(TiposLog.UPDATE, "O processo de atualização não foi concluído: " + Util.GetExceptionDetails(ex1));

                //Desfaz o que tiver sido feito nos BD a fim de reverter a atualização. Isso evita erros de atualização futuros.

                if (!Util.IsNullOrTrimEmpty(databaseOld) && File.Exists(databaseOld))
                {
                    // The service is stopped so the file can be moved back without the server
                    // holding it.
                    if (firebirdUtil.HasLocalServiceRunning)
                        firebirdUtil.StopLocalService();

                    File.Move(databaseOld, database);
                    Util.GerarLog(TiposLog.UPDATE, "Recuperou o arquivo: " + database);

                    if (!Util.IsNullOrTrimEmpty(databaseCopy) && File.Exists(databaseCopy))
                    {
                        if (!Directory.Exists(backupFolder))
                            Directory.CreateDirectory(backupFolder);

                        var bd = Path.Combine(backupFolder, $"BKP_Banco_ERRO_{DateTime.Now:yyyy-MM-dd_HHmmss}.fdb");
                        File.Move(databaseCopy, bd);
                        Util.GerarLog(TiposLog.UPDATE, "Moveu o arquivo: " + bd);
                    }

                    // Removing the control file keeps the next run from moving the failed file
                    // back over the recovered one.
                    if (File.Exists(controleArquivoBDRenomeado))
                    {
                        File.Delete(controleArquivoBDRenomeado);
                        Util.GerarLog(TiposLog.UPDATE, "Excluiu controle do arquivo renomeado");
                    }

                    // Starts the service again only where a local service exists and is stopped.
                    if (firebirdUtil.HasLocalService && !firebirdUtil.HasLocalServiceRunning)
                        firebirdUtil.StartLocalService();
                }
                Util.GerarLog(TiposLog.UPDATE, "Fim do tratamento de recuperação do banco de dados após erro!");

                if (pergunta)
                {
                    string mensagemErro = "ATENÇÃO! Houve um erro durante a atualização, e o banco de dados original foi recuperado pelo sistema.\r\n\r\nPor favor, reinicie a máquina para que as instalações e configurações sejam concluídas, e depois execute novamente o instalador.";
                    Util.GerarLog(TiposLog.UPDATE, mensagemErro);

                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, TiposMensagem.Erro);
                }

                // Ends the process, so callers never see the null return.
                abortarProcesso();
                return null;
            }
            else
            {
                // After an uninstall or a restore, the old connection and cached NHibernate
                // configuration are dropped and the service restarted, so the next connection uses
                // the new server and file.
                if (desinstalouFirebirdVersaoAnterior || backupRestore)
                {
                    conexao = desfazerConexao(conexao);
                    if (firebirdUtil.HasLocalService)
                    {
                        if (firebirdUtil.HasLocalServiceRunning)
                            firebirdUtil.StopLocalService();
                        firebirdUtil.StartLocalService();
                        Util.GerarLog(TiposLog.UPDATE, "Reiniciou serviço do Firebird");
                    }
                }

                // Reopens a closed connection and builds a new session on it.
                if (conexao != null && (conexao.DbConnection == null || conexao.DbConnection.State == System.Data.ConnectionState.Closed))
                    conexao = inicializarConexao(conexao);

                if (backupRestore)
                {
                    // Verifica novamente a versão ODS do banco de dados.
                    Util.GerarLog(TiposLog.UPDATE, "Vai verificar versão ODS do banco de dados após backup/restore");
                    // The second ODS reading is only logged; a null result does not fail the run.
                    Version dbVersion = obterVersaoODSBanco(ref conexao);
                    if (dbVersion != null)
                        Util.GerarLog(TiposLog.UPDATE, "Obteve versão ODS: " + dbVersion.ToString());
                    else
                        Util.GerarLog(TiposLog.UPDATE, "Não conseguiu obter a versão ODS do banco de dados!");
                }
                Util.GerarLog(TiposLog.UPDATE, "Terminou verificação da versão do Firebird e da ODS do banco de dados");

                return conexao;
            }
        }

        /// <summary>
        /// Scans a gbak log line by line. The first line containing "error" in any letter case is
        /// shown to the user with the log path, and then an exception is thrown, which sends
        /// tratarAtualizacaoVersaoFirebird into rollback. A missing log file counts as success.
        /// </summary>
        static void verificaSeHouveErroMigracaoFirebird(string logFileName, string database, string databaseCopy, bool isRestore = false)
        {
            if (File.Exists(logFileName))
            {
                foreach (string linha in File.ReadAllLines(logFileName))
                {
                    if (linha.ToLower().Contains("error"))
                    {
                        var mensagem = $"O processo de migração do banco de dados será revertido.\n" +
                                       $"\nErro: {linha}\n" +
                                       $"\nPara obter mais detalhes, consulte o log: {logFileName}";

                        //Para evitar problemas depois, já mostra ao usuário pra avisar que o processo será desfeito.
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Erro);
                        throw new Exception($"Ocorreu erro na migração do banco de dados e todo processo foi desfeito. Para mais detalhes verifique o log: {logFileName}");
                    }
                }
            }
        }

        /// <summary>
        /// Reads the ODS major and minor version through the open connection, trying twice. Before
        /// the second try, a local service is restarted after a 2 s pause and the connection is
        /// rebuilt, which is why it is passed by ref. Returns null if both tries fail. Example:
        /// OdsVersion 11 and OdsMinorVersion 2 give Version(11, 2).
        /// </summary>
        private static Version obterVersaoODSBanco(ref ConexaoBancoDados conexao)
        {
            FbDatabaseInfo databaseInfo;
            Version versaoOds = null;

            // With the condition tentativa <= 1, the loop makes exactly two passes at most: tries
            // 1 and 2.
            int tentativa = 0;
            bool sucesso = false;
            do
            {
                sucesso = false;
                tentativa++;
                try
                {
                    if (tentativa > 1)
                    {
                        if (firebirdUtil.HasLocalService)
                        {
                            if (conexao.DbConnection.State != System.Data.ConnectionState.Closed)
                                conexao.DbConnection.Close();
                            if (firebirdUtil.HasLocalServiceRunning)
                                firebirdUtil.StopLocalService();
                            System.Threading.Thread.Sleep(2000);
                            firebirdUtil.StartLocalService();
                            conexao = inicializarConexao(conexao);
                        }
                    }

                    databaseInfo = new FbDatabaseInfo(conexao.DbConnection as FbConnection);
                    versaoOds    = new Version(databaseInfo.GetOdsVersion(), databaseInfo.GetOdsMinorVersion());
                    sucesso      = true;
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.UPDATE, $"ERRO ao tentar obter a versão ODS do banco de dados (tentativa {tentativa}): {Util.GetExceptionDetails(ex)}");
                }
            } while (!sucesso && tentativa <= 1);

            return versaoOds;
        }

        /// <summary>
        /// Appends each service message, or "NULL" when it has none, as one line of the text later
        /// written by GravarLogAtualizacaoVersaoFirebird.
        /// </summary>
        static void backup_restore_ServiceOutput(object sender, FirebirdSql.Data.Services.ServiceOutputEventArgs e)
        {
            textoLogAtualizacaoFirebird += $"{e.Message ?? "NULL"}\r\n";
        }

        /// <summary>
        /// Installs the given Firebird build silently from the requirements folder, stopping any
        /// running service first. A missing installer aborts the process when
        /// abortarProcessoEmCasoErro is true, otherwise it throws for the caller's rollback.
        /// Afterwards it refreshes the helper and the install path, and for 3.0.4.33054 copies
        /// configuration and UDF files and sets instalouFirebird. It then replays the saved aliases
        /// and starts the service.
        /// </summary>
        static bool instalarFirebird(System.Version version, bool abortarProcessoEmCasoErro)
        {
            // Instala a nova versão.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Instalando nova versão do gerenciador de banco de dados");
            Util.GerarLog(TiposLog.UPDATE, "Vai instalar Firebird " + version.ToString());
            // instala o novo Firebird.
            // se o banco tem ODS 12.0 deve ser instalado o Firebird 3.0.

            if (firebirdUtil.HasLocalServiceRunning)
                firebirdUtil.StopLocalService();

            // Example: version 3.0.4.33054 on 64-bit Windows gives Firebird-3.0.4.33054_0_x64.exe;
            // on 32-bit the suffix is x86.
            var arquivoInstalacao = Path.Combine(pastaRequisitos,
                                                 $"Firebird-{version.ToString()}_0_" + (Environment.Is64BitOperatingSystem ? "x64" : "x86") + ".exe");

            // True only for the exact 3.0.4.33054 build; it selects the extra switches, the file
            // copies and the setting of instalouFirebird.
            bool firebirdPadraoXuxa = version.Equals(new Version(3, 0, 4, 33054));

            if (!File.Exists(arquivoInstalacao))
            {
                string mensagemErro = $"ATENÇÃO! Não foi encontrado o instalador da versão {version.ToString()} do Firebird ({arquivoInstalacao}).\r\nPor favor, faça a instalação manualmente e em seguida execute novamente esta instalação/atualização.";
                Util.GerarLog(TiposLog.UPDATE, mensagemErro);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, TiposMensagem.Erro);
                if (abortarProcessoEmCasoErro)
                {
                    abortarProcesso();
                    return false;
                }
                throw new Exception(mensagemErro);
            }

            // Silent install with no icons and no reboot; /force lets it run over an existing
            // installation.
            string argumentos = "/noicons /force /verysilent /norestart";
            // The extra switches for 3.0.4.33054 merge tasks that copy the client library and
            // enable legacy client authentication, and they set the administrator password and
            // legacy authentication support.
            string argumentosFb30 = firebirdPadraoXuxa ? "/suppressmsgboxes /mergetasks=\"CopyFbClientAsGds32Task,EnableLegacyClientAuth,CopyFbClientToSysTask\" /sysdbapassword=\"masterkey\" /supportlegacyclientauth" : string.Empty;
            Util.GerarLog(TiposLog.UPDATE, "Executando comando: " + arquivoInstalacao + " " + argumentos + " " + argumentosFb30);

            // Waits for the installer, so the install path read below belongs to the new
            // installation.
            System.Diagnostics.Process.Start(arquivoInstalacao, argumentos + " " + argumentosFb30).WaitForExit();

            Util.GerarLog(TiposLog.UPDATE, "Terminou instalação");

            // Pooled connections belong to the old server process, so all pools are cleared.
            FbConnection.ClearAllPools();
            instalouFirebird = true;
            // A new helper reads the install path afresh; the UDF and configuration copies below
            // depend on it.
            firebirdUtil = new FirebirdUtil();
            firebirdInstallPath = firebirdUtil.InstallPath;

            if (firebirdPadraoXuxa)
            {
                var pastaFb = Util.PastaConfig + @"\Firebird";
                var pastaUdfFb = firebirdInstallPath + @"\UDF";

                var firebirdConfNew = @"firebird.conf";
                var audflNew = @"audfl.dll";
                var interUdfNew = @"inter_udf.dll";
                var databasesConfNew = @"databases.conf";

                // Overwrites firebird.conf and two UDF libraries in the new installation with the
                // copies shipped in the config folder.
                File.Copy(Path.Combine(pastaFb, firebirdConfNew), Path.Combine(firebirdInstallPath, firebirdConfNew), true);
                File.Copy(Path.Combine(pastaFb, audflNew), Path.Combine(pastaUdfFb, audflNew), true);
                File.Copy(Path.Combine(pastaFb, interUdfNew), Path.Combine(pastaUdfFb, interUdfNew), true);

                var databasesConf = Path.Combine(firebirdInstallPath, databasesConfNew);
                // An existing databases.conf is emptied unless it contains "pfwin" in any letter
                // case, in which case it is left as is.
                if (File.Exists(databasesConf))
                {
                    var text = File.ReadAllText(databasesConf);
                    if (!text.ToLower().Contains("pfwin"))
                    {
                        File.WriteAllText(databasesConf, string.Empty);
                    }
                }
            }
            else
            {
                // Other builds leave instalouFirebird false, so the server check in
                // tratarAtualizacaoVersaoFirebird still runs and Executar shows no restart notice.
                instalouFirebird = false;
            }

            if (aliasesExistentes != null)
            {
                try
                {
                    // Reestabelece os aliases anteriores.
                    foreach (FirebirdAlias alias in aliasesExistentes)
                    {
                        // Aliases already defined on the new server keep their new definition, and
                        // only missing names are added. Failures are logged and do not stop the
                        // install.
                        if (firebirdUtil.GetAlias(alias.Name, false) == null)
                            firebirdUtil.GetAliases().Add(alias);
                    }
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.UPDATE, $"ERRO ao tentar transportar os aliases antigos para a nova versão do Firebird: {Util.GetExceptionDetails(ex)}");
                }
            }

            // The service must be running before callers reconnect or run gbak.
            if (!firebirdUtil.HasLocalServiceRunning)
                firebirdUtil.StartLocalService();

            return true;
        }

        /// <summary>
        /// Returns the list unchanged; executarAtualizacao treats a null or empty result as no
        /// selection.
        /// </summary>
        public static List<ConexaoBancoDados> SelecionarBancoDados(List<ConexaoBancoDados> listaConexoes)
        {
            return listaConexoes;
        }

        /// <summary>
        /// For each connection: repairs a file left renamed by an interrupted migration, connects,
        /// and runs tratarAtualizacaoVersaoFirebird. It then reconnects if needed and applies
        /// atualizarBancoDados. A connection that fails for a reason other than ODS is skipped
        /// after its error message.
        /// </summary>
        private static void executarAtualizacao(List<ConexaoBancoDados> listaConexoes, bool atualizacaoAutomatica)
        {
            List<ConexaoBancoDados> conexoesSelecionadas = SelecionarBancoDados(listaConexoes);

            if (conexoesSelecionadas != null && conexoesSelecionadas.Count > 0)
            {
                foreach (ConexaoBancoDados conexao in conexoesSelecionadas)
                {
                    if (!Util.IsNullOrTrimEmpty(firebirdInstallPath))
                    {
                        // A missing alias throws out of the update, because the physical file
                        // cannot be located for recovery or migration.
                        FirebirdAlias alias = firebirdUtil.GetAlias(conexao.Banco, false);

                        if (alias == null)
                            throw new Exception($"Não encontrou o Alias do banco {conexao.Banco}");

                        string database = alias.FileName;
                        // Crash recovery: when the alias path has no file but the control file
                        // exists, the path stored in it is moved back and the control file
                        // removed.
                        if (!File.Exists(database) && File.Exists(controleArquivoBDRenomeado))
                        {

                            string databaseCFW = File.ReadAllText(controleArquivoBDRenomeado);
                            File.Move(databaseCFW, database);
                            File.Delete(controleArquivoBDRenomeado);

                        }

                    }
                    bool erroVersaoODS;
                    ConexaoBancoDados tempConexao = inicializarConexao(conexao, out erroVersaoODS);

                    // Null without an ODS error means inicializarConexao already showed its
                    // message. An ODS error continues with a null connection so the server upgrade
                    // can still run.
                    if (tempConexao == null && !erroVersaoODS)
                        continue;

                    tempConexao = tratarAtualizacaoVersaoFirebird(tempConexao, erroVersaoODS, atualizacaoAutomatica);

                    // After a migration, or when it was skipped, the connection may be null or
                    // closed. The service is started if needed, and a fresh connection is opened
                    // from the original settings.
                    if (tempConexao == null || tempConexao.DbConnection == null || tempConexao.DbConnection.State == System.Data.ConnectionState.Closed)
                    {
                        if (!Util.IsNullOrTrimEmpty(firebirdInstallPath) && !firebirdUtil.HasLocalServiceRunning)
                            firebirdUtil.StartLocalService();

                        tempConexao = inicializarConexao(conexao, out erroVersaoODS);
                    }

                    // Fixed to 2, so the switch always applies the database update.
                    int resultado = 2;

                    switch (resultado)
                    {
                        case 1: //Selecionar outro banco de dados.
                            executarAtualizacao(listaConexoes, atualizacaoAutomatica);
                            break;
                        case 2: //Atualizar banco de dados.
                            atualizarBancoDados(tempConexao);
                            break;
                        case 3:
                            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar a atualização?", TiposMensagem.Pergunta))
                            {
                                return;
                            }
                            break;
                    }
                }
            }
            else if (conexoesSelecionadas != null && conexoesSelecionadas.Count == 0)
            {
                // An empty selection shows a warning and calls the method again with the same
                // list.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Atenção! Nenhum banco de dados foi selecionado para atualização.", TiposMensagem.Aviso);
                executarAtualizacao(listaConexoes, atualizacaoAutomatica);
            }
            else if (conexoesSelecionadas == null)
            {
                // A null selection asks whether to cancel; answering no starts the selection
                // again.
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar a atualização?", TiposMensagem.Pergunta))
                    executarAtualizacao(listaConexoes, atualizacaoAutomatica);
            }
        }

        /// <summary>
        /// Closes and drops the connection and clears both cached NHibernate configurations and the
        /// driver pools, so the next inicializarConexao builds everything anew.
        /// </summary>
        private static ConexaoBancoDados desfazerConexao(ConexaoBancoDados conexao)
        {
            if (conexao != null && conexao.DbConnection != null && conexao.DbConnection.State != System.Data.ConnectionState.Closed)
                conexao.DbConnection.Close();

            if (conexao != null)
                conexao.DbConnection = null;
            fluentCfg = null;
            nhibernateConfiguration = null;

            FbConnection.ClearAllPools();
            return conexao;
        }

        /// <summary>
        /// Same as the overload below, with the ODS flag thrown away.
        /// </summary>
        private static ConexaoBancoDados inicializarConexao(ConexaoBancoDados conexao)
        {
            return inicializarConexao(conexao, out bool erroVersaoODS);
        }
        /// <summary>
        /// Opens the Firebird connection if it is missing or closed, builds the mappings once, then
        /// builds a new session factory and a session bound to that connection with
        /// FlushMode.Commit. Returns null on failure. When the Firebird error mentions "on-disk
        /// structure", it sets erroVersaoODS and shows no message, since the caller then handles
        /// the old format.
        /// </summary>
        private static ConexaoBancoDados inicializarConexao(ConexaoBancoDados conexao, out bool erroVersaoODS)
        {
            erroVersaoODS = false;
            try
            {
                if (conexao.DbConnection == null || conexao.DbConnection.State == System.Data.ConnectionState.Closed)
                {
                    conexao.DbConnection = new FbConnection(conexao.ObterStringConexaoFirebird());
                    conexao.DbConnection.Open();
                }

                if (fluentCfg == null)
                {
                    UI.AguardarProgresso.Exibir(null, "Aguarde...", "Carregando a estrutura do banco de dados");

                    // Called only on the first build, before the mappings are loaded.
                    Util.VerificarExistenciaArquivosNecessariosFirebird();

                    // The query substitutions turn true/false literals in HQL into 1 and 0;
                    // mappings and conventions come from the data assembly.
                    fluentCfg = Fluently.Configure()
                                        .Database(new FirebirdConfiguration()
                                                                       .QuerySubstitutions("true 1, false 0, True 1, False 0")
                                                                       .ConnectionString(conexao.ObterStringConexaoFirebird()))
                                        .Mappings(x => x.FluentMappings.AddFromAssemblyOf<Venda>().Conventions.AddFromAssemblyOf<ForeignKey>());
                }

                UI.AguardarProgresso.Exibir(null, "Aguarde...", "Conectando ao banco de dados");

                // Only the first call builds the configuration. Later calls update its connection
                // string so SchemaUpdate targets the current database.
                if (nhibernateConfiguration == null)
                    nhibernateConfiguration = fluentCfg.BuildConfiguration();
                else
                    nhibernateConfiguration.SetProperty("connection.connection_string", conexao.ObterStringConexaoFirebird());

                // A new factory is built on every call from fluentCfg. The session uses the
                // already open DbConnection instead of opening its own, so closing that connection
                // also cuts off the session.
                if (sessionFactoryAtual != null)
                {
                    if (conexao.Sessao != null && conexao.Sessao.SessionFactory == sessionFactoryAtual)
                        conexao.Sessao.Dispose();
                    sessionFactoryAtual.Close();
                    sessionFactoryAtual = null;
                }
                ISessionFactory sessionFactory = fluentCfg.BuildSessionFactory();
                sessionFactoryAtual            = sessionFactory;
                conexao.Sessao                 = sessionFactory.OpenSession(conexao.DbConnection);
                // With Commit, changes reach the database only on a transaction commit or an
                // explicit Flush.
                conexao.Sessao.FlushMode       = FlushMode.Commit;

                UI.AguardarProgresso.Ocultar();
                return conexao;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.UPDATE, $"ERRO ao tentar inicializar a conexão: {Util.GetExceptionDetails(ex)}");

                // Se ocorrer o erro de incompatibilidade, provavelmente o arquivo do banco não tem a ODS mais nova.
                if (ex is FbException && Util.GetExceptionDetails(ex).ToLower().Contains("on-disk structure"))
                {
                    // The error text is compared in lower case, e.g. a message containing
                    // "unsupported on-disk structure" sets the flag.
                    erroVersaoODS = true;
                    return null;
                }

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                    $"Atenção! Ocorreu um erro ao estabelecer a conexão com o banco de dados '{(conexao != null ? conexao.Apelido : "NULO")}' ({ex.Message})." +
                    $"\r\n\r\nPor favor, certifique-se de que ele exista e seja realmente um banco do {Util.ModuloName}.",
                    TiposMensagem.Erro, tituloMensagens);

                return null;
            }
        }

        /// <summary>
        /// Applies the structure and script updates to one database in a fixed order: certificate
        /// check, snapshot of the fleet tables, prescript, NHibernate SchemaUpdate, then
        /// procedures, triggers and postscript. It then registers a certificate when none exists
        /// and writes back the snapshot. Errors in the prescript or schema step skip the later
        /// scripts and are reported at the end.
        /// </summary>
        private static void atualizarBancoDados(ConexaoBancoDados conexao)
        {
            // A null connection here means every reconnect in executarAtualizacao failed.
            if (conexao == null)
                throw new Exception("Conexão nula na atualização do banco de dados!");

            bool incluirCertificado = false;

            // Verifica se o certificado existe no BD.
            int tentativa = 0;
            // The certificate check gets two tries; the second runs after the connection is
            // dropped, the service restarted and the connection rebuilt. The last exception is
            // rethrown.
            Exception exc = null;
            do
            {
                tentativa++;
                exc = null;
                if (tentativa > 1)
                {
                    conexao = desfazerConexao(conexao);
                    System.Threading.Thread.Sleep(1000);
                    if (firebirdUtil.HasLocalService)
                    {
                        if (firebirdUtil.HasLocalServiceRunning)
                            firebirdUtil.StopLocalService();
                        firebirdUtil.StartLocalService();
                        Util.GerarLog(TiposLog.UPDATE, "Reiniciou serviço do Firebird");
                    }
                    System.Threading.Thread.Sleep(1000);
                    conexao = inicializarConexao(conexao);
                    Util.GerarLog(TiposLog.UPDATE, "Reiniciou conexão");
                }
                try
                {
                    incluirCertificado = !Melnorel.RenlaZa.Business.Sistema.VerificarExistenciaCertificadoBD(conexao, true);
                    // A missing certificate marks a new installation, which later skips the forced
                    // renewal.
                    isInstalacaoNova   = incluirCertificado;
                }
                catch (Exception ex)
                {
                    exc = ex;
                    Util.GerarLog(TiposLog.UPDATE, $"ERRO ao obter a versão do BD (tentativa {tentativa}): {Util.GetExceptionDetails(exc)}");
                }
            } while (exc != null && tentativa < 2);


            if (exc != null)
                throw exc;

            UI.AguardarProgresso.Exibir(null, "Aguarde...", "Atualizando a estrutura do banco de dados");

            // Compares the mapped model with the live database through the shared NHibernate
            // configuration.
            SchemaUpdate schemaUpdate = new SchemaUpdate(nhibernateConfiguration);

            List<string> listaSql = new List<string>();
            // Prints each generated DDL statement to the console, ending it with ";".
            Action<string> action = (x) => { Console.WriteLine(x + ";"); };

            Sistema.AtivarRegistroInformacoes();
            // The fleet tables are read before any script or schema change so their rows can be
            // written back afterwards. A failed read yields null and skips that write.
            var registrosTabelaProdutoFrota = RecuperaRegistrosTabelaProdutoFrota(conexao);
            var registroMapeamentoFrota = recuperarMapeamentoProdutoFrotaTEF(conexao);
            var numeroErros = 0;

            // The prescript runs before the structure change; any failure skips SchemaUpdate.
            numeroErros = executarScripts(conexao.DbConnection, true);
            if (numeroErros == 0)
            {
                // true applies the changes to the database. Each failure is collected in
                // Exceptions, whose count becomes the error total.
                schemaUpdate.Execute(action, true);
                numeroErros = schemaUpdate.Exceptions.Count;
            }

            // Preferi fazer esse esquema de loop ao invés de inserir esses scripts no finally.
            if (numeroErros == 0)
            {
                // The scripts that follow the structure change get up to two runs; a failed first
                // run restarts the service and rebuilds the connection before the second.
                tentativa = 0;
                do
                {
                    if (numeroErros > 0)
                    {
                        Util.GerarLog(TiposLog.UPDATE, $"Ocorreu um erro na atualização do banco de dados, vai tentar novamente");
                        conexao.DbConnection.Close();
                        firebirdUtil.StopLocalService();
                        FbConnection.ClearAllPools();
                        firebirdUtil.StartLocalService();
                        inicializarConexao(conexao);
                    }
                    tentativa++;
                    numeroErros = executarScripts(conexao.DbConnection, false);
                } while (numeroErros > 0 && tentativa < 2);
            }

            // A database without a certificate must get one through the Liberacao dialog before
            // its fleet rows are written back. Declining, or a dialog that does not return true,
            // returns early and leaves them unwritten.
            if (incluirCertificado)
            {
                UI.AguardarProgresso.Ocultar();

                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(tituloMensagens,
                                                                          $"Atenção! O banco de dados {conexao.Apelido} não possui um certificado válido.\r\n\r\nDeseja selecionar um certificado agora para prosseguir com a atualização?",
                                                                          TiposMensagem.Pergunta, true))
                {
                    // The dialog works on conexao.Sessao, which uses this connection, so the
                    // connection must be open first.
                    if (!conexao.DbConnection.State.Equals(System.Data.ConnectionState.Open))
                        conexao.DbConnection.Open();

                    UI.Liberacao liberacao = new UI.Liberacao(false, conexao.Sessao);

                    if (!(liberacao.ShowDialog() ?? false))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"Atenção! Não foi possível realizar a atualização do registro. Não será possível prosseguir com a atualização do banco de dados {conexao.Apelido}.", TiposMensagem.Erro, tituloMensagens);
                        return;
                    }
                                        
                    // Once registration succeeds, the control file is deleted.
                    string controleFile = @"C:\CFWin\Data\databaseControl.txt";
                    if (File.Exists(controleFile))
                        File.Delete(controleFile);
                }
                else
                    return;

                UI.AguardarProgresso.Exibir(null, "Aguarde...", "Atualizando registros do banco de dados");
            }

            // The snapshot rows go back only after all structure changes and scripts have run.
            AtualizaRegistrosProdutoFrota(conexao, registrosTabelaProdutoFrota);
            atualizarMapeamentoProdutoFrotaTEF(conexao, registroMapeamentoFrota);

            // caso exista erros exibe para o usuário.
            if (numeroErros > 0)
            {
                // Only SchemaUpdate exceptions are logged again here; script errors were logged
                // when they happened.
                foreach (Exception ex in schemaUpdate.Exceptions)
                    Util.GerarLog(TiposLog.UPDATE, Util.GetExceptionDetails(ex));

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                    $"Atenção! Ocorreram erros durante a atualização do banco de dados '{conexao.Apelido}' verifique o log para maiores informações.",
                    TiposMensagem.Erro, tituloMensagens);
            }
            conexao.DbConnection.Close();
            UI.AguardarProgresso.Ocultar();
        }
        /// <summary>
        /// Grava novamente na tabela PRODUTO_FROTA_TEF os registros recuperados antes da atualização da estrutura do banco de dados.
        /// </summary>
        /// <param name="conexao">Objeto de conexão com o banco de dados.</param>
        /// <param name="maps">Registros de produto frota TEF.</param>
        static void AtualizaRegistrosProdutoFrota(ConexaoBancoDados conexao, List<ProdutoFrotaTEF> maps)
        {
            // A null or empty snapshot means nothing is written back.
            if (maps == null || maps.Count == 0) return;
            String script = null;
            try
            {
                if (conexao.DbConnection.State == System.Data.ConnectionState.Closed)
                    conexao.DbConnection.Open();
                FbBatchExecution fbBatchExecution = new FbBatchExecution((FbConnection)conexao.DbConnection);

                foreach (var map in maps)
                {
                    // Columns are added only for positive values and a non-null description, and
                    // quotes in the description are doubled. Example: Id 7, CodigoRede 3, Ramo 0,
                    // Tipo 2, CodigoProdutoRede 15 and Descricao "Diesel" give
                    // (PRODUTO_FROTA_TEF_ID, CODIGO_REDE, TIPO, CODIGO_PRODUTO_REDE, DESCRICAO)
                    // VALUES(7, 3, 2, 15, 'Diesel').
                    String columns = "PRODUTO_FROTA_TEF_ID";
                    String values = $"{map.Id}";
                    if (map.CodigoRede > 0) { columns += ", CODIGO_REDE"; values += $", {map.CodigoRede}"; }
                    if (map.Ramo > 0) { columns += ", RAMO"; values += $", {map.Ramo}"; }
                    if (map.Tipo > 0) { columns += ", TIPO"; values += $", {map.Tipo}"; }
                    if (map.CodigoProdutoRede > 0) { columns += ", CODIGO_PRODUTO_REDE"; values += $", {map.CodigoProdutoRede}"; }
                    if (map.Descricao != null) { columns += ", DESCRICAO"; values += ", '" + map.Descricao.Replace("'", "''") + "'"; }

                    // MATCHING on the network and network-product codes updates the row with that
                    // pair or inserts a new one.
                    script += "UPDATE OR INSERT INTO PRODUTO_FROTA_TEF(" +
                              columns +
                              ")VALUES(" + values + ") " +
                              "MATCHING(CODIGO_REDE, CODIGO_PRODUTO_REDE);\n";
                }

                Util.GerarLog(TiposLog.UPDATE, "Scripts PRODUTO_FROTA_TEF: " + script);
                // All statements run as one batch, and any failure is only logged.
                FbScript fbScript = new FbScript(script);
                fbScript.Parse();
                fbBatchExecution.AppendSqlStatements(fbScript);
                fbBatchExecution.Execute();
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.UPDATE, "Problemas para atualizar tabela \"PRODUTO_FROTA_TEF\". Erro: " + Util.GetExceptionDetails(e));
            }
        }

        /// <summary>
        /// Recupera os registros da tabela PRODUTO_FROTA_TEF antes da atualização da estrutura do banco de dados.
        /// </summary>
        /// <param name="conexao">Objeto de conexão com o banco de dados.</param>
        private static List<ProdutoFrotaTEF> RecuperaRegistrosTabelaProdutoFrota(ConexaoBancoDados conexao)
        {
            try
            {
                if (conexao.DbConnection.State == System.Data.ConnectionState.Closed)
                    conexao.DbConnection.Open();

                // Reads every row. NULL values arrive as DBNull, whose text is empty, so they
                // become 0 or "" below.
                FbCommand fbCommand = new FbCommand("SELECT " +
                                                "PRODUTO_FROTA_TEF_ID, " +
                                                "CODIGO_REDE, " +
                                                "CODIGO_PRODUTO_REDE, " +
                                                "DESCRICAO, " +
                                                "RAMO, " +
                                                "TIPO " +
                                                "FROM PRODUTO_FROTA_TEF", (FbConnection)conexao.DbConnection);

                using (System.Data.IDataReader dr = fbCommand.ExecuteReader())
                {
                    var lista = new List<ProdutoFrotaTEF>();
                    while (dr.Read())
                    {
                        var p = new ProdutoFrotaTEF();
                        for (int i = 0; i < dr.FieldCount; i++)
                            switch (dr.GetName(i))
                            {
                                case "PRODUTO_FROTA_TEF_ID":
                                    if (Util.IsNullOrEmpty(dr.GetValue(i).ToString())) { p.Id = 0; break; }
                                    // The casts expect INTEGER columns; any other type throws, and
                                    // the whole read then returns null.
                                    p.Id = (int)dr.GetValue(i);
                                    break;
                                case "CODIGO_REDE":
                                    if (Util.IsNullOrEmpty(dr.GetValue(i).ToString())) { p.CodigoRede = 0; break; }
                                    p.CodigoRede = (int)dr.GetValue(i);
                                    break;
                                case "CODIGO_PRODUTO_REDE":
                                    if (Util.IsNullOrEmpty(dr.GetValue(i).ToString())) { p.CodigoProdutoRede = 0; break; }
                                    p.CodigoProdutoRede = (int)dr.GetValue(i);
                                    break;
                                case "DESCRICAO":
                                    if (Util.IsNullOrEmpty(dr.GetValue(i).ToString())) { p.Descricao = ""; break; }
                                    p.Descricao = (string)dr.GetValue(i);
                                    break;
                                case "RAMO":
                                    if (Util.IsNullOrEmpty(dr.GetValue(i).ToString())) { p.Ramo = 0; break; }
                                    p.Ramo = (int)dr.GetValue(i);
                                    break;
                                case "TIPO":
                                    if (Util.IsNullOrEmpty(dr.GetValue(i).ToString())) { p.Tipo = 0; break; }
                                    p.Tipo = (int)dr.GetValue(i);
                                    break;
                                default:
                                    break;
                            }
                        lista.Add(p);
                    }
                    return lista;
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.UPDATE, Util.GetExceptionDetails(ex));
                return null;
            }
        }

        /// <summary>
        /// Grava novamente na tabela PRODUTO_FROTA_TEF_MAP os mapeamentos recuperados antes da atualização da estrutura do banco de dados.
        /// </summary>
        /// <param name="conexao">Objeto de conexão com o banco de dados.</param>
        /// <param name="maps">Mapeamentos de produtos.</param>
        static void atualizarMapeamentoProdutoFrotaTEF(ConexaoBancoDados conexao, List<ProdutoFrotaTEFMapeamento> maps)
        {
            if (maps == null || maps.Count == 0) return;
            String script = null;
            try
            {
                if (conexao.DbConnection.State == System.Data.ConnectionState.Closed)
                    conexao.DbConnection.Open();
                // Same batch pattern as AtualizaRegistrosProdutoFrota, for the mapping table.
                FbBatchExecution fbBatchExecution = new FbBatchExecution((FbConnection)conexao.DbConnection);

                foreach (var map in maps)
                {
                    // Columns are added only for a positive ANP code and present references.
                    // Without MATCHING, UPDATE OR INSERT matches on the primary key. Example: Id
                    // 4, CodigoANP 0 and ProdutoFrotaTEF Id 7 give (PRODUTO_FROTA_TEF_MAP_ID,
                    // PRODUTO_FROTA_TEF_ID) VALUES(4, 7).
                    String columns = "PRODUTO_FROTA_TEF_MAP_ID";
                    String values = $"{map.Id}";
                    if (map.CodigoANP > 0) { columns += ", CODIGO_ANP"; values += $", {map.CodigoANP}"; }
                    if (map.ProdutoFrotaTEF != null) { columns += ", PRODUTO_FROTA_TEF_ID"; values += $", {map.ProdutoFrotaTEF.Id}"; }
                    if (map.ProdutoNivel1 != null) { columns += ", PRODUTO_NIVEL1_ID"; values += $", {map.ProdutoNivel1.Id}"; }
                    if (map.Servico != null) { columns += ", SERVICO_ID"; values += $", {map.Servico.Id}"; }

                    script += "UPDATE OR INSERT INTO PRODUTO_FROTA_TEF_MAP(" + columns + ")VALUES(" + values + ");\n";
                }

                Util.GerarLog(TiposLog.UPDATE, "Scripts PRODUTO_FROTA_TEF_MAP: " + script);
                FbScript fbScript = new FbScript(script);
                fbScript.Parse();
                fbBatchExecution.AppendSqlStatements(fbScript);
                fbBatchExecution.Execute();
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.UPDATE, "Problemas para atualizar tabela \"PRODUTO_FROTA_TEF_MAP\". Erro: " + Util.GetExceptionDetails(e));
            }
        }

        /// <summary>
        /// Recupera os mapeamentos da tabela PRODUTO_FROTA_TEF_MAP antes da atualização da estrutura do banco de dados.
        /// </summary>
        /// <param name="conexao">Objeto de conexão com o banco de dados.</param>
        private static List<ProdutoFrotaTEFMapeamento> recuperarMapeamentoProdutoFrotaTEF(ConexaoBancoDados conexao)
        {
            try
            {
                if (conexao.DbConnection.State == System.Data.ConnectionState.Closed)
                    conexao.DbConnection.Open();

                FbCommand fbCommand = new FbCommand("SELECT " +
                                                "PRODUTO_FROTA_TEF_MAP_ID, " +
                                                "CODIGO_ANP, " +
                                                "PRODUTO_FROTA_TEF_ID, " +
                                                "PRODUTO_NIVEL1_ID, " +
                                                "SERVICO_ID " +
                                                "FROM PRODUTO_FROTA_TEF_MAP", (FbConnection)conexao.DbConnection);

                using (System.Data.IDataReader dr = fbCommand.ExecuteReader())
                {
                    var lista = new List<ProdutoFrotaTEFMapeamento>();
                    while (dr.Read())
                    {
                        var m = new ProdutoFrotaTEFMapeamento();
                        for (int i = 0; i < dr.FieldCount; i++)
                            switch (dr.GetName(i))
                            {
                                case "PRODUTO_FROTA_TEF_MAP_ID":
                                    // The id is read without the null test used for the other
                                    // columns; a NULL id throws, and the method then returns null.
                                    m.Id = (int)dr.GetValue(i);
                                    break;
                                case "CODIGO_ANP":
                                    // CODIGO_ANP is cast to a 64-bit value. The references below
                                    // become objects carrying only the id, which is all the
                                    // write-back statements use.
                                    if (!Util.IsNullOrEmpty(dr.GetValue(i).ToString())) m.CodigoANP = (long)dr.GetValue(i);
                                    break;
                                case "PRODUTO_FROTA_TEF_ID":
                                    if (!Util.IsNullOrEmpty(dr.GetValue(i).ToString())) m.ProdutoFrotaTEF = new ProdutoFrotaTEF() { Id = (int)dr.GetValue(i) };
                                    break;
                                case "PRODUTO_NIVEL1_ID":
                                    if (!Util.IsNullOrEmpty(dr.GetValue(i).ToString())) m.ProdutoNivel1 = new ProdutoNivel1() { Id = (int)dr.GetValue(i) };
                                    break;
                                case "SERVICO_ID":
                                    if (!Util.IsNullOrEmpty(dr.GetValue(i).ToString())) m.Servico = new Servico() { Id = (int)dr.GetValue(i) };
                                    break;
                                default:
                                    break;
                            }
                        lista.Add(m);
                    }
                    return lista;
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.UPDATE, Util.GetExceptionDetails(ex));
                return null;
            }
        }

        /// <summary>
        /// Runs embedded SQL scripts on the open connection and returns how many scripts failed.
        /// With true, only the prescript runs; with false, procedures, triggers and postscript run
        /// in that order. Each script is parsed into statements and run as one batch, so a failure
        /// counts once for the whole script. A missing resource is skipped without counting.
        /// </summary>
        private static int executarScripts(System.Data.IDbConnection connection, bool antesDeAtualizarEstruturaBanco)
        {
            int errors = 0;
            if (antesDeAtualizarEstruturaBanco)
            {
                // Returns null when no resource has this exact name; the script is then skipped.
                Stream resourceFile =
                    typeof(Update).Assembly.
                             GetManifestResourceStream("Melnorel.RenlaZa.Scripts.prescript.sql");

                if (resourceFile != null)
                {
                    using (StreamReader reader = new StreamReader(resourceFile))
                    {
                        string sqlProcedures = reader.ReadToEnd();

                        try
                        {
                            FbScript fbScript = new FbScript(sqlProcedures);
                            fbScript.Parse();
                            // An empty script parses to no statements and runs nothing.
                            if (fbScript.Results.Count > 0)
                            {
                                FbBatchExecution fbBatchExecution = new FbBatchExecution((FbConnection)connection);

                                // Adiciona as linhas do script.
                                fbBatchExecution.AppendSqlStatements(fbScript);

                                fbBatchExecution.Execute();
                            }
                        }
                        catch (Exception e)
                        {
                            errors++;
                            Util.GerarLog(TiposLog.UPDATE, Util.GetExceptionDetails(e));
                        }

                        reader.Close();
                    }
                }
            }
            else
            {
                // Procedures run first, and then the triggers.
                Stream resourceFile =
                    typeof(Update).Assembly.
                             GetManifestResourceStream("Melnorel.RenlaZa.Scripts.procedures.sql");

                if (resourceFile != null)
                {
                    using (StreamReader reader = new StreamReader(resourceFile))
                    {
                        string sqlProcedures = reader.ReadToEnd();

                        try
                        {
                            FbScript fbScript = new FbScript(sqlProcedures);
                            fbScript.Parse();
                            if (fbScript.Results.Count > 0)
                            {
                                FbBatchExecution fbBatchExecution = new FbBatchExecution((FbConnection)connection);

                                // Adiciona as linhas do script.
                                fbBatchExecution.AppendSqlStatements(fbScript);

                                fbBatchExecution.Execute();
                            }
                        }
                        catch (Exception e)
                        {
                            errors++;
                            Util.GerarLog(TiposLog.UPDATE, Util.GetExceptionDetails(e));
                        }

                        reader.Close();
                    }
                }

                resourceFile =
                    typeof(Update).Assembly.
                             GetManifestResourceStream("Melnorel.RenlaZa.Scripts.triggers.sql");

                if (resourceFile != null)
                {
                    using (StreamReader reader = new StreamReader(resourceFile))
                    {
                        string sqlTriggers = reader.ReadToEnd();

                        try
                        {
                            FbScript fbScript = new FbScript(sqlTriggers);
                            fbScript.Parse();
                            if (fbScript.Results.Count > 0)
                            {
                                FbBatchExecution fbBatchExecution = new FbBatchExecution((FbConnection)connection);

                                // Adiciona as linhas do script.
                                fbBatchExecution.AppendSqlStatements(fbScript);

                                fbBatchExecution.Execute();
                            }
                        }
                        catch (Exception e)
                        {
                            errors++;
                            Util.GerarLog(TiposLog.UPDATE, Util.GetExceptionDetails(e));
                        }

                        reader.Close();
                    }
                }

                // The postscript runs last, after its version placeholders are filled.
                resourceFile =
                    typeof(Update).Assembly.GetManifestResourceStream("Melnorel.RenlaZa.Scripts." + "postscript" + ".sql");

                if (resourceFile != null)
                {
                    using (StreamReader reader = new StreamReader(resourceFile))
                    {
                        string sqlProcedures = reader.ReadToEnd();

                        // The placeholders are replaced before parsing, so the statements carry
                        // literal values.
                        sqlProcedures = preencherNumeroVersaoBD(sqlProcedures);

                        try
                        {
                            FbScript fbScript = new FbScript(sqlProcedures);
                            fbScript.Parse();
                            if (fbScript.Results.Count > 0)
                            {
                                FbBatchExecution fbBatchExecution = new FbBatchExecution((FbConnection)connection);

                                // Adiciona as linhas do script.
                                fbBatchExecution.AppendSqlStatements(fbScript);

                                fbBatchExecution.Execute();
                            }
                        }
                        catch (Exception e)
                        {
                            errors++;
                            Util.GerarLog(TiposLog.UPDATE, Util.GetExceptionDetails(e));
                        }

                        reader.Close();
                    }
                }
            }

            return errors;
        }

        private static string preencherNumeroVersaoBD(string postscripts)
        {
            return postscripts.Replace("{VersaoBD}", versaoSistema.ToString(4)).Replace("{IdInfoVersaoBD}", 46.ToString());
        }
    }
}
