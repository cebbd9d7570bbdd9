/*
 * Builds HTML e-mails, queues them as Data.EnvioEmail rows and sends them over SMTP for the
 * point-of-sale applications. VerificarConfiguracaoEnvioEmail loads the SMTP settings into static
 * fields that enviarEmail reads later, so it has to succeed before anything is sent; it also
 * reports bad recipient addresses and purges old finished rows. The CriarTarefaEnvioEmail
 * overloads all end in one method that filters recipients, assembles the body, adds attachments,
 * stamps the originating application and terminal, and saves the row. EnviarProximosEmailsFila
 * sends one due row per call through comandarEnvioEmail, which records the result and schedules
 * retries. TratarEmailsPendentesAguardandoDocumentoFiscal releases rows that wait on the fiscal
 * document, and TratarEnvioEmailsCancelamentoVenda creates cancellation messages for the
 * recipients of earlier sale messages.
 */
using System;
using System.Net.Mail;
using Melnorel.RenlaZa.Data;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Ferramentas;
using System.IO;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public class EnvioEmail
    {
        #region Variáveis estáticas de cache

        /// <summary>
        /// Cache filled only by VerificarConfiguracaoEnvioEmail and read by enviarEmail on every
        /// send; until that check has run these hold their initial values.
        /// </summary>
        private static string servidorSmtp = null;
        /// <summary>
        /// Zero means no port was configured, and enviarEmail then keeps the SmtpClient default
        /// port.
        /// </summary>
        private static int portaSmtp = 0;
        private static string usuarioServidor = null;
        private static string senhaServidorEmail = null;
        private static string emailRemetente = null;
        private static string nomeRemetenteEmailsGerenciais = null;
        /// <summary>
        /// Starts as true and is overwritten from the profile or company parameter each time the
        /// configuration is read.
        /// </summary>
        private static bool habilitarConexaoSegura = true;

        #endregion
        #region Variáveis de controle estáticas

        /// <summary>
        /// Set after each saved task; when it is later than the last queue check,
        /// EnviarProximosEmailsFila skips its one-minute wait so the new message goes out on the
        /// next call.
        /// </summary>
        private static DateTime dataHoraUltimaCriacaoTarefaEnvioEmail = DateTime.MinValue;
        /// <summary>
        /// Time of the last queue query, used with the field above to throttle
        /// EnviarProximosEmailsFila to roughly one query per minute.
        /// </summary>
        private static DateTime dataHoraUltimaVerificacaoFilaEnvioEmails = DateTime.MinValue;
        /// <summary>
        /// Throttle for TratarEmailsPendentesAguardandoDocumentoFiscal, with the same one-minute
        /// rule as the queue but with no bypass for new tasks.
        /// </summary>
        private static DateTime dataHoraUltimaVerificacaoEmailsPendentesAguardandoDocumentoFiscal = DateTime.MinValue;

        #endregion

        /// <summary>
        /// Sends one queued row synchronously with the cached SMTP settings; any exception from the
        /// address parsing or the SMTP call reaches comandarEnvioEmail, which records it as a
        /// failed attempt.
        /// </summary>
        private static void enviarEmail(Data.EnvioEmail envioEmail)
        {

            // Display name of the sender, picked by fallback: the customer profile name (only for
            // customer mail), then the management sender name, then the company trade name, then
            // the company name.
            string nomeUsuarioFantasia = null;

            if (envioEmail.EmailParaCliente)
            {
                nomeUsuarioFantasia = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilNomeUsuarioEmailsCliente);
            }

            if (Util.IsNullOrTrimEmpty(nomeUsuarioFantasia))
            {
                nomeUsuarioFantasia = nomeRemetenteEmailsGerenciais;

                if (Util.IsNullOrTrimEmpty(nomeUsuarioFantasia))
                {
                    nomeUsuarioFantasia = Sistema.Empresa.Fantasia;

                    if (Util.IsNullOrTrimEmpty(nomeUsuarioFantasia))
                    {
                        nomeUsuarioFantasia = Sistema.Empresa.Nome;
                    }
                }
            }

            using (SmtpClient client = new SmtpClient())
            {
                client.Host = servidorSmtp;
                client.EnableSsl = habilitarConexaoSegura;
                // Credentials are always set from the cached user and password, which the
                // configuration check has already required to be non-blank.
                client.Credentials = new System.Net.NetworkCredential(usuarioServidor, senhaServidorEmail);
                // A non-positive port leaves the SmtpClient default in place.
                if (portaSmtp > 0)
                {
                    client.Port = portaSmtp;
                }

                using (MailMessage mail = new MailMessage())
                {
                    mail.From = new MailAddress(emailRemetente, nomeUsuarioFantasia);
                    if (!Util.IsNullOrTrimEmpty(envioEmail.Destinatarios))
                    {
                        // The normalized list is written back to the entity, so the row saved by
                        // comandarEnvioEmail afterwards holds only semicolons.
                        envioEmail.Destinatarios = envioEmail.Destinatarios.Replace(',', ';');
                        foreach (string destinatario in envioEmail.Destinatarios.Split(';'))
                        {
                            // The recipient list was filtered by validarListaEmails when the task was
                            // created, so each segment here is expected to be an address that passed
                            // Util.ValidarEmail.
                            mail.To.Add(new MailAddress(destinatario));
                        }
                    }

                    if (!Util.IsNullOrEmpty(envioEmail.Anexos))
                    {
                        foreach (AnexoEmail anexo in envioEmail.Anexos)
                        {
                            // Each stored byte array is wrapped in a new MemoryStream, and the stored file
                            // name becomes the attachment name.
                            mail.Attachments.Add(new Attachment(new MemoryStream(anexo.Arquivo), anexo.NomeArquivo));
                        }
                    }

                    mail.Subject = envioEmail.Titulo;
                    mail.Body = envioEmail.Mensagem;
                    // The body built by CriarTarefaEnvioEmail is already HTML, with its texts passed
                    // through Util.ConverterParaHTML.
                    mail.IsBodyHtml = true;
                    mail.Priority = MailPriority.Normal;
                    client.Send(mail);
                }
            }
        }

        /// <summary>
        /// Shortest overload: the message is sent through the queue, not requested for later by the
        /// user.
        /// </summary>
        internal static Data.EnvioEmail CriarTarefaEnvioEmail(bool emailParaCliente, string assuntoEmail, string tituloConteudoEmail,
                                                         bool incluirSubtituloDadosBasicosOperacao, string textoComumEmail,
                                                         string textoComprovanteImpresso, string destinatarios,
                                                         DateTime dataHoraOperacao, short numeroTerminal, int numeroDocumento,
                                                         FinalidadesEnvioEmail finalidade)
        {
            return CriarTarefaEnvioEmail(emailParaCliente, assuntoEmail, tituloConteudoEmail, incluirSubtituloDadosBasicosOperacao,
                textoComumEmail, textoComprovanteImpresso, destinatarios, dataHoraOperacao, numeroTerminal, numeroDocumento, finalidade, false);
        }

        /// <summary>
        /// Adds the user-requested flag and passes no PDF text or PDF file name.
        /// </summary>
        internal static Data.EnvioEmail CriarTarefaEnvioEmail(bool emailParaCliente, string assuntoEmail, string tituloConteudoEmail,
                                                         bool incluirSubtituloDadosBasicosOperacao, string textoComumEmail,
                                                         string textoComprovanteImpresso, string destinatarios,
                                                         DateTime dataHoraOperacao, short numeroTerminal, int numeroDocumento,
                                                         FinalidadesEnvioEmail finalidade, bool envioPosteriorSolicitadoPeloUsuario)
        {
            return CriarTarefaEnvioEmail(emailParaCliente, assuntoEmail, tituloConteudoEmail, incluirSubtituloDadosBasicosOperacao,
                textoComumEmail, textoComprovanteImpresso, destinatarios, dataHoraOperacao, numeroTerminal, numeroDocumento, null, null,
                finalidade, envioPosteriorSolicitadoPeloUsuario);
        }

        /// <summary>
        /// Passes a null sale, so no signature goes into the PDF and no sale is linked to the row.
        /// </summary>
        internal static Data.EnvioEmail CriarTarefaEnvioEmail(bool emailParaCliente, string assuntoEmail, string tituloConteudoEmail, 
                                                         bool incluirSubtituloDadosBasicosOperacao, string textoComumEmail,
                                                         string textoComprovanteImpresso, string destinatarios,
                                                         DateTime dataHoraOperacao, short numeroTerminal, int numeroDocumento,
                                                         string textoParaPDFAnexo, string nomeArquivoPDFAnexo, 
                                                         FinalidadesEnvioEmail finalidade, bool envioPosteriorSolicitadoPeloUsuario)
        {
            Data.Venda venda = null;

            return CriarTarefaEnvioEmail(emailParaCliente, assuntoEmail, tituloConteudoEmail, incluirSubtituloDadosBasicosOperacao,
                textoComumEmail, textoComprovanteImpresso, destinatarios, dataHoraOperacao, numeroTerminal, numeroDocumento,
                textoParaPDFAnexo, nomeArquivoPDFAnexo, venda, finalidade, envioPosteriorSolicitadoPeloUsuario);
        }

        /// <summary>
        /// Passes no file paths to attach.
        /// </summary>
        internal static Data.EnvioEmail CriarTarefaEnvioEmail(bool emailParaCliente, string assuntoEmail, string tituloConteudoEmail,
                                                         bool incluirSubtituloDadosBasicosOperacao, string textoComumEmail,
                                                         string textoComprovanteImpresso, string destinatarios,
                                                         DateTime dataHoraOperacao, short numeroTerminal, int numeroDocumento,
                                                         string textoParaPDFAnexo, string nomeArquivoPDFAnexo, Data.Venda venda,
                                                         FinalidadesEnvioEmail finalidade, bool envioPosteriorSolicitadoPeloUsuario)
        {
            return CriarTarefaEnvioEmail(emailParaCliente, assuntoEmail, tituloConteudoEmail, incluirSubtituloDadosBasicosOperacao,
                textoComumEmail, textoComprovanteImpresso, destinatarios, dataHoraOperacao, numeroTerminal, numeroDocumento,
                textoParaPDFAnexo, nomeArquivoPDFAnexo, venda, finalidade, envioPosteriorSolicitadoPeloUsuario, null);
        }

        /// <summary>
        /// Creates the row ready for the queue (ParaProcessar); callers that need another starting
        /// state, such as waiting for the fiscal document, use the last overload.
        /// </summary>
        internal static Data.EnvioEmail CriarTarefaEnvioEmail(bool emailParaCliente, string assuntoEmail, string tituloConteudoEmail,
                                                         bool incluirSubtituloDadosBasicosOperacao, string textoComumEmail,
                                                         string textoComprovanteImpresso, string destinatarios,
                                                         DateTime dataHoraOperacao, short numeroTerminal, int numeroDocumento,
                                                         string textoParaPDFAnexo, string nomeArquivoPDFAnexo, Data.Venda venda,
                                                         FinalidadesEnvioEmail finalidade, bool envioPosteriorSolicitadoPeloUsuario,
                                                         List<string> caminhosArquivosAnexos)
        {

            return CriarTarefaEnvioEmail(emailParaCliente, assuntoEmail, tituloConteudoEmail, incluirSubtituloDadosBasicosOperacao,
                textoComumEmail, textoComprovanteImpresso, destinatarios, dataHoraOperacao, numeroTerminal, numeroDocumento,
                textoParaPDFAnexo, nomeArquivoPDFAnexo, venda, finalidade, envioPosteriorSolicitadoPeloUsuario, caminhosArquivosAnexos,
                SituacoesEnvioEmail.ParaProcessar);
        }

        /// <summary>
        /// Returns null without saving when e-mail is not configured, when no valid recipient
        /// remains or when the running application is not one of the known ones; otherwise returns
        /// the saved row, already sent once if the user asked for a later send.
        /// </summary>
        internal static Data.EnvioEmail CriarTarefaEnvioEmail(bool emailParaCliente, string assuntoEmail, string tituloConteudoEmail,
                                                         bool incluirSubtituloDadosBasicosOperacao, string textoComumEmail,
                                                         string textoComprovanteImpresso, string destinatarios,
                                                         DateTime dataHoraOperacao, short numeroTerminal, int numeroDocumento,
                                                         string textoParaPDFAnexo, string nomeArquivoPDFAnexo, Data.Venda venda,
                                                         FinalidadesEnvioEmail finalidade, bool envioPosteriorSolicitadoPeloUsuario,
                                                         List<string> caminhosArquivosAnexos, SituacoesEnvioEmail situacaoEnvioEmail)
        {
            if (!Sistema.EnvioEmailConfigurado)
            {
                return null;
            }

            List<string> listaEmailsInvalidos;
            // Invalid addresses are dropped and logged here; the list of them is not used further
            // in this method.
            destinatarios = validarListaEmails(destinatarios, out listaEmailsInvalidos);

            // This covers both a null and an empty string from validarListaEmails, for example
            // when every address was invalid.
            if (Util.IsNullOrTrimEmpty(destinatarios))
            {
                return null;
            }

            string subtituloDadosOperacao = null;
            if (incluirSubtituloDadosBasicosOperacao)
            {
                // Company name on one line, then the timestamp as dd/MM/yyyy HH:mm:ss and the
                // terminal; for terminal 3 and document 1234 the second line ends with " - PDV: 3
                // - COO: 1234", or with "Doc" instead of "COO" when ComunicacaoECF.Console is set.
                // A document number of zero or less leaves that part out.
                subtituloDadosOperacao = string.Format("{0}\r\n{1:dd/MM/yyyy HH:mm:ss} - PDV: {2}", Sistema.Empresa.RazaoSocialOuNomeFantasia, dataHoraOperacao, numeroTerminal);
                if (numeroDocumento > 0) subtituloDadosOperacao += string.Format(" - {0}: {1}", ComunicacaoECF.Console ? "Doc" : "COO", numeroDocumento);
            }
            
            // Fixed footer added to every body.
            string textoFinal = "Enviado por Beltaro Posto Fácil ®\r\nO software do posto inteligente";

            // The texts are converted before any div markup is added, so only the texts go through
            // the conversion and the tags added below are kept as they are.
            tituloConteudoEmail = Util.ConverterParaHTML(tituloConteudoEmail);
            subtituloDadosOperacao = Util.ConverterParaHTML(subtituloDadosOperacao);
            textoComumEmail = Util.ConverterParaHTML(textoComumEmail);
            textoComprovanteImpresso = Util.ConverterParaHTML(textoComprovanteImpresso);
            textoFinal = Util.ConverterParaHTML(textoFinal);

            // Sections are added in a fixed order, and a <br> goes in front of a section only when
            // something already precedes it, so a missing title or subtitle leaves no blank line
            // at the top.
            string textoCompleto = string.Empty;

            if (!Util.IsNullOrTrimEmpty(tituloConteudoEmail))
            {
                textoCompleto += "<div style=\"font-family:Arial;\"><strong>" + tituloConteudoEmail + "</strong></div>";
            }

            if (!Util.IsNullOrTrimEmpty(subtituloDadosOperacao))
            {
                if (textoCompleto.Length > 0) textoCompleto += "<br>";
                textoCompleto += "<div style=\"font-family:Arial;\">" + subtituloDadosOperacao + "</div>";
            }

            if (!Util.IsNullOrTrimEmpty(textoComumEmail))
            {
                if (textoCompleto.Length > 0) textoCompleto += "<br>";
                textoCompleto += "<div style=\"font-family:Arial;\">" + textoComumEmail + "</div>";
                textoCompleto += "<br>";
            }

            if (!Util.IsNullOrTrimEmpty(textoComprovanteImpresso))
            {
                if (textoCompleto.Length > 0) textoCompleto += "<br>";
                // The printed receipt uses a monospaced font so that its column layout lines up as
                // it does on paper.
                textoCompleto += "<div style=\"font-family:Courier New;\">" + textoComprovanteImpresso + "</div>";
                textoCompleto += "<br>";
            }

            // The footer is always added, so the body is never empty even when every other text is
            // blank.
            textoCompleto += "<br>";
            textoCompleto += "<div style=\"font-family:Arial;\">" + textoFinal + "</div>";
            textoCompleto += "<br>";

            Data.EnvioEmail envioEmail = new Data.EnvioEmail();
            envioEmail.Finalidade = finalidade;
            envioEmail.EmailParaCliente = emailParaCliente;
            envioEmail.Mensagem = textoCompleto;
            envioEmail.Destinatarios = destinatarios;
            envioEmail.Titulo = assuntoEmail;
            // Stays 0 for the replicator and the task manager, which have no terminal number; only
            // the three terminal applications set it below.
            envioEmail.NumeroTerminalResponsavel = 0;
            envioEmail.Situacao = situacaoEnvioEmail;

            // The first flag that is true decides the owner; EnviarProximosEmailsFila and the
            // purge only select rows owned by PontoDeVenda for the current terminal.
            if (CacheDados.ExecutandoAplicativoPDV)
            {
                envioEmail.AplicativoResponsavel = AplicativosPostoFacil.PontoDeVenda;
                envioEmail.NumeroTerminalResponsavel = Sistema.NumeroTerminal;
            }
            else if (CacheDados.ExecutandoAplicativoPDA)
            {
                envioEmail.AplicativoResponsavel = AplicativosPostoFacil.PontoDeAbastecimento;
                envioEmail.NumeroTerminalResponsavel = Sistema.NumeroTerminal;
            }
            else if (CacheDados.ExecutandoAplicativoPOSWiFi)
            {
                envioEmail.AplicativoResponsavel = AplicativosPostoFacil.POSWiFi;
                envioEmail.NumeroTerminalResponsavel = Sistema.NumeroTerminal;
            }
            else if (CacheDados.ExecutandoAplicativoReplicador)
            {
                envioEmail.AplicativoResponsavel = AplicativosPostoFacil.Replicador;
            }
            else if (CacheDados.ExecutandoAplicativoGerenciadorTarefas)
            {
                envioEmail.AplicativoResponsavel = AplicativosPostoFacil.GerenciadorTarefas;
            }
            else
            {
                // Returns before saving, so no row is created.
                return null; //nunca deveria ocorrer
            }

            // The PDF is added only when its text is given and GerarPDF reports success; if
            // generation fails the task is still created, just without the PDF.
            if (!Util.IsNullOrTrimEmpty(textoParaPDFAnexo))
            {
                MemoryStream stream = null;

                // The customer signature comes from the sale when there is one, and the printer
                // column count is passed to GerarPDF with the text.
                if (GeracaoPDF.GerarPDF(textoParaPDFAnexo, venda?.assinaturaClienteSmartPos, nomeArquivoPDFAnexo, 
                                        ComunicacaoECF.ObterNumeroColunasImpressao(), ref stream))
                {
                    envioEmail.Anexos.Add(new AnexoEmail()
                    {
                        Email = envioEmail,
                        Arquivo = stream.ToArray(),
                        TipoAnexo = TiposAnexosEmail.ArquivoPDF,
                        NomeArquivo = nomeArquivoPDFAnexo
                    });
                }

            }

            // Files that do not exist are logged and skipped, and the task is still saved with
            // whatever attachments were found.
            if (!Util.IsNullOrEmpty(caminhosArquivosAnexos))
            {
                foreach (string caminhoArquivo in caminhosArquivosAnexos)
                {
                    if (File.Exists(caminhoArquivo))
                    {
                        // TipoAnexo is not set for these file attachments, unlike the generated
                        // PDF.
                        envioEmail.Anexos.Add(new AnexoEmail()
                        {
                            Email = envioEmail,
                            Arquivo = File.ReadAllBytes(caminhoArquivo),
                            NomeArquivo = Path.GetFileName(caminhoArquivo)
                        });
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Excecao, "Não foi encontrado o arquivo para anexar ao e-mail: " + caminhoArquivo);
                    }
                }
            }

            // A sale is linked only once it has a database Id; the cancellation handling and
            // RecuperarDadosBasicosUltimoEmailComprovanteVenda look up rows through this link.
            if (venda != null && venda.Id > 0)
            {
                envioEmail.Venda = venda;
            }


            // A user-requested later send gets a time five minutes ahead; a normal task is due at
            // once for the queue.
            if (envioPosteriorSolicitadoPeloUsuario)
            {
                envioEmail.DataHoraProximaTentativaEnvio = DateTime.Now.AddMinutes(5);
            }
            else
            {
                envioEmail.DataHoraProximaTentativaEnvio = DateTime.Now;
            }

            // Saved first so the row has an Id for the logs and so retries and the queue work from
            // the stored row.
            DAO.Salvar(envioEmail);
            // Lets the next EnviarProximosEmailsFila call skip its one-minute wait.
            dataHoraUltimaCriacaoTarefaEnvioEmail = DateTime.Now;

            Util.GerarLog(TiposLog.Excecao, string.Format("Criada a tarefa de envio de e-mail com o ID {0} do tipo {1}", envioEmail.Id, envioEmail.Finalidade.GetDescription()));

            // A user-requested send is tried right away, in this call, if it starts as
            // ParaProcessar; after a failure comandarEnvioEmail sets the retry time, and the queue
            // picks the row up from there.
            if (envioPosteriorSolicitadoPeloUsuario && envioEmail.Situacao == SituacoesEnvioEmail.ParaProcessar) 
                envioEmail = comandarEnvioEmail(envioEmail);

            return envioEmail;
        }

        private static string validarListaEmails(string emails, out List<string> listaEmailsInvalidos)
        {
            listaEmailsInvalidos = null;
            if (Util.IsNullOrTrimEmpty(emails)) return null;

            List<string> listaEmails = emails.Replace(',', ';').Split(';').ToList();

            // The parameter is reused as the output; it ends as an empty string, not null, when no
            // segment is valid.
            emails = string.Empty;

            // Every segment is tested, including an empty one left by a trailing separator;
            // duplicate valid addresses are kept as they are.
            foreach (string email in listaEmails)
            {
                if (Util.ValidarEmail(email))
                {
                    if (emails.Length > 0) emails += ";";
                    emails += email;
                }
                else
                {
                    // The invalid list stays null when every address is valid, and each invalid
                    // address is added only once, although it is logged once for each time it
                    // appears.
                    listaEmailsInvalidos = listaEmailsInvalidos ?? new List<string>();
                    if (!listaEmailsInvalidos.Contains(email)) listaEmailsInvalidos.Add(email);
                    Util.GerarLog(TiposLog.Excecao, "Destinatário de e-mail inválido: " + email);
                }
            }

            return emails;
        }


        /// <summary>
        /// Public entry point that runs the full configuration check, with all its side effects.
        /// </summary>
        public static bool VerificaConfigEmailSmartPos()
        {
            return VerificarConfiguracaoEnvioEmail();
        }
        /// <summary>
        /// Returns true only when the SMTP settings are complete and the sender address is valid.
        /// Along the way it fills the static cache used by enviarEmail, tells the user about
        /// problems, checks the configured recipient lists and purges old finished rows.
        /// </summary>
        internal static bool VerificarConfiguracaoEnvioEmail()
        {
            // Only the PDV and POSWiFi applications go past this point.
            if (!CacheDados.ExecutandoAplicativoPDV && !CacheDados.ExecutandoAplicativoPOSWiFi) return false; //só manda e-mail para estes aplicativos

            // The feature is on only when the profile value is exactly "s".
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilHabilitarEnvioEmail) != "s")
            {
                return false;
            }

            // A server set in the profile takes precedence, and all the other settings are then
            // read from the profile too; otherwise every setting comes from the company
            // parameters.
            servidorSmtp = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilServidorSMTP);
            if (Util.IsNullOrTrimEmpty(servidorSmtp))
            {
                servidorSmtp = Sistema.LerParametroEmpresa(ParametrosEmpresa.SMTPServer);
                if (Util.IsNullOrTrimEmpty(servidorSmtp))
                {
                    return false;
                }
                else
                {
                    portaSmtp = Util.ToInt32(Sistema.LerParametroEmpresa(ParametrosEmpresa.SMTPPort));
                    usuarioServidor = Sistema.LerParametroEmpresa(ParametrosEmpresa.SMTPUser);
                    // Any value that converts to a nonzero integer turns on the secure connection.
                    habilitarConexaoSegura = Util.ToInt32(Sistema.LerParametroEmpresa(ParametrosEmpresa.SMTPHabilitarTLS)) == 0 ? false : true;
                    nomeRemetenteEmailsGerenciais = Sistema.LerParametroEmpresa(ParametrosEmpresa.SMTPRemetenteEmailsGerenciais);
                    senhaServidorEmail = Sistema.LerParametroEmpresa(ParametrosEmpresa.SMTPPassword);
                    emailRemetente = Sistema.LerParametroEmpresa(ParametrosEmpresa.SMTPSender);

                    bool erroArquivoDllCrypto;
                    // The company-parameter password uses the PFWin decryption type, which is the
                    // only type that can report the missing-library error.
                    senhaServidorEmail = descriptografarSenha(senhaServidorEmail, TipoCriptografiaSenha.PFWin, out erroArquivoDllCrypto);
                    // On POSWiFi problems are written to the smart POS log instead of being shown
                    // in a dialog; the same rule holds for the messages below.
                    if (erroArquivoDllCrypto && !CacheDados.ExecutandoAplicativoPOSWiFi)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O arquivo \"DLLCrypto.dll\" não foi encontrado na pasta \"Bin\".", TiposMensagem.Erro);
                    else if (erroArquivoDllCrypto)
                        CacheDados.gravaLogSmartPos("O arquivo \"DLLCrypto.dll\" não foi encontrado na pasta \"Bin\".");

                    // A blank user, or a password that decrypted to empty, stops this branch here
                    // with its own message, so the general check below only sees this branch with
                    // both values present.
                    if (Util.IsNullOrTrimEmpty(usuarioServidor) || Util.IsNullOrTrimEmpty(senhaServidorEmail))
                    {
                        Util.GerarLog(TiposLog.Excecao, "Não foi possível descriptografar a senha ou e-mail configurada no PFWIN.");
                        string codigoUnicoGrupo = Perfil.ObterCodigoUnicoGrupo(GruposPerfil.ParametrosEnvioEmails);
                        if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("ATENÇÃO! Não foi possível usar os dados de acesso ao e-mail configurados no PFWin.\r\n\r\nPor favor, configure os dados no CFWin (grupo de parâmetros {0}).", codigoUnicoGrupo), TiposMensagem.Alerta);
                        else
                            CacheDados.gravaLogSmartPos("ATENÇÃO! Não foi possível usar os dados de acesso ao e-mail configurados no PFWin.\r\n\r\nPor favor, configure os dados no CFWin (grupo de parâmetros).");

                        return false;
                    }
                }
            }
            else
            {                
                // Profile branch: the password uses the Legado decryption, and TLS is on only when
                // the profile value, trimmed and lowercased, equals "s".
                portaSmtp = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilPortaSMTP));
                usuarioServidor = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilContaEnviarEmails);
                nomeRemetenteEmailsGerenciais = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilNomeUsuarioEmailsGerenciais);
                senhaServidorEmail = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilSenhaEnviarEmails);
                senhaServidorEmail = descriptografarSenha(senhaServidorEmail, TipoCriptografiaSenha.Legado);
                habilitarConexaoSegura = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilServidorSMTPHabilitarTLS).Trim().ToLower() == "s";
                emailRemetente = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilEmailRemetente);                
            }

            // For the profile branch this is the check that rejects a missing user or password.
            if (Util.IsNullOrTrimEmpty(usuarioServidor) || Util.IsNullOrTrimEmpty(senhaServidorEmail))
            {
                string codigoUnicoGrupo = Perfil.ObterCodigoUnicoGrupo(GruposPerfil.ParametrosEnvioEmails);
                if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("ATENÇÃO! As configurações de acesso ao servidor de e-mails estão incompletas, portanto o sistema não poderá enviar e-mails.\r\n\r\nRevise as configurações no CFWin (grupo de parâmetros {0}) ou no PFWin (Perfil da Empresa, aba E-mail).", codigoUnicoGrupo), TiposMensagem.Alerta);
                else
                    CacheDados.gravaLogSmartPos(string.Format("ATENÇÃO! As configurações de acesso ao servidor de e-mails estão incompletas, portanto o sistema não poderá enviar e-mails.\r\n\r\nRevise as configurações no CFWin (grupo de parâmetros) ou no PFWin (Perfil da Empresa, aba E-mail)."));
                return false;
            }

            // A user name that is not an e-mail address is only logged; the check goes on.
            if (!Util.ValidarEmail(usuarioServidor))
            {
                string codigoUnicoGrupo = Perfil.ObterCodigoUnicoGrupo(GruposPerfil.ParametrosEnvioEmails);
                Util.GerarLog(TiposLog.Excecao, string.Format("E-mail: O nome de usuário de acesso ao servidor de e-mails não é um endereço de e-mail válido ({1}). O sistema tentará enviar e-mails mesmo assim, mas se não funcionar revise as configurações no CFWin (grupo de parâmetros {0}) ou no PFWin (Perfil da Empresa, aba E-mail).", codigoUnicoGrupo, usuarioServidor));
           }

            // With no sender configured, the account user name is used as the From address.
            if (Util.IsNullOrTrimEmpty(emailRemetente))
                emailRemetente = usuarioServidor;

            // An invalid sender address ends the check with false after the warning.
            if (!Util.ValidarEmail(emailRemetente))
            {
                string codigoUnicoGrupo = Perfil.ObterCodigoUnicoGrupo(GruposPerfil.ParametrosEnvioEmails);
                if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("E-mail: O endereço de e-mail do remetente não é um endereço de e-mail válido ({1}). O sistema tentará enviar e-mails mesmo assim, mas se não funcionar revise as configurações no CFWin (grupo de parâmetros {0}) ou no PFWin (Perfil da Empresa, aba E-mail).", codigoUnicoGrupo, emailRemetente), TiposMensagem.Alerta);
                else
                    CacheDados.gravaLogSmartPos(string.Format("E-mail: O endereço de e-mail do remetente não é um endereço de e-mail válido. O sistema tentará enviar e-mails mesmo assim, mas se não funcionar revise as configurações no CFWin (grupo de parâmetros) ou no PFWin (Perfil da Empresa, aba E-mail)."));
               
                return false;
            }

            // Runs only when the configuration is complete, so the recipient warnings and the
            // purge happen only where sending is possible.
            validarParametrosEmailsDestinatarios();
            excluirEmailsEnviadosAntigos();

            return true;
        }

        /// <summary>
        /// Overload for callers that do not need the missing-library flag.
        /// </summary>
        private static string descriptografarSenha(string senhaCriptografada, TipoCriptografiaSenha tipoSenha)
        {
            bool erroArquivoDllCrypto;
            return descriptografarSenha(senhaCriptografada, tipoSenha, out erroArquivoDllCrypto);
        }

        /// <summary>
        /// Blank input returns an empty string without calling any decryption. A failing decryption
        /// is logged and also returns an empty string, which the caller then treats as a missing
        /// password.
        /// </summary>
        private static string descriptografarSenha(string senhaCriptografada, TipoCriptografiaSenha tipoSenha, out bool erroArquivoDllCrypto)
        {
            erroArquivoDllCrypto = false;

            if (Util.IsNullOrTrimEmpty(senhaCriptografada)) return string.Empty;

            try
            {
                switch (tipoSenha)
                {
                    case TipoCriptografiaSenha.Legado:
                        return Sistema.DescriptografarSenha(senhaCriptografada);
                    case TipoCriptografiaSenha.PFWin:
                        return Sistema.DescriptografarSenhaPFWin(senhaCriptografada, out erroArquivoDllCrypto);
                    // Unknown types fall back to the Legado decryption.
                    default:
                        return Sistema.DescriptografarSenha(senhaCriptografada);
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Excecao, string.Format("ERRO na descriptografia \"{0}\" da senha de acesso ao servidor de e-mail: {1}", tipoSenha.ToString(), Util.GetExceptionDetails(ex)));
                return string.Empty;
            }
        }

        /// <summary>
        /// Deletes at most 20 rows per call: rows owned by PontoDeVenda on this terminal, finished
        /// either as sent or as failed, with a completion time more than 30 days ago. A larger
        /// backlog is cleared over several configuration checks.
        /// </summary>
        private static void excluirEmailsEnviadosAntigos()
        {
            List<Data.EnvioEmail> emails = 
               Sistema.Sessao.QueryOver<Data.EnvioEmail>().Where(e => e.AplicativoResponsavelNumerico == (short)AplicativosPostoFacil.PontoDeVenda &&
                                                                     e.NumeroTerminalResponsavel == Sistema.NumeroTerminal &&
                                                                    (e.SituacaoNumerica == (short)SituacoesEnvioEmail.Processado || e.SituacaoNumerica == (short)SituacoesEnvioEmail.ErroProcessamento) &&
                                                                     e.DataHoraProcessamentoConcluido < DateTime.Now.AddDays(-30))
                              .Take(20).List().ToList();

            List<ComandoBD> comandosBD = new List<ComandoBD>();
            foreach (Data.EnvioEmail e in emails)
                comandosBD.Add(new ComandoBD(e, TipoComandoBD.Excluir));

            // All deletions of the batch run in one transaction.
            DAO.ExecutarComandosTransacionados(comandosBD);
        }

        /// <summary>
        /// Reads six recipient-list profiles, collects their invalid addresses and shows them in a
        /// single error dialog; the lists themselves are not changed.
        /// </summary>
        private static void validarParametrosEmailsDestinatarios()
        {
            List<PerfisLogicos> listaPerfis = new List<PerfisLogicos>();
            listaPerfis.Add(PerfisLogicos.PerfilEmailGerenciaisDevolucao);
            listaPerfis.Add(PerfisLogicos.PerfilEmailAutomaticoCancelamentoParaCliente);
            listaPerfis.Add(PerfisLogicos.PerfilEmailAutomaticoCancelamentoParaGerenciais);
            listaPerfis.Add(PerfisLogicos.PerfilEmailGerenciaisCancelamento);
            listaPerfis.Add(PerfisLogicos.PerfilEmailAuditoriaEmissaoNFCe);
            listaPerfis.Add(PerfisLogicos.PerfilEmailGerenciaisProgramaFidelidade);

            List<string> listaEmailsInvalidosTotal = new List<string>();
            foreach (PerfisLogicos perfil in listaPerfis)
            {
                List<string> listaEmailsInvalidos;
                validarListaEmails(LeituraPerfis.LerValorPerfilGenerico(perfil), out listaEmailsInvalidos);
                if (!Util.IsNullOrEmpty(listaEmailsInvalidos)) listaEmailsInvalidosTotal.AddRange(listaEmailsInvalidos);
            }

            if (!Util.IsNullOrEmpty(listaEmailsInvalidosTotal))
            {
                // The same bad address may appear in several profiles, so duplicates are removed
                // before the dialog is shown.
                listaEmailsInvalidosTotal = listaEmailsInvalidosTotal.Distinct().ToList();
                // Controls the plural endings in the message: one invalid address gives the
                // singular wording, two or more give the plural.
                bool plural = listaEmailsInvalidosTotal.Count > 1;
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("ATENÇÃO! O{0} endereço{0} de e-mail abaixo {1} inválido{0}.\r\nPor favor, revise os endereços configurados como destinatários no grupo de parâmetros {2}\r\n\r\n{3}", plural ? "s" : string.Empty, plural ? "são" : "é", Perfil.ObterCodigoUnicoGrupo(GruposPerfil.ParametrosEnvioEmailGerencial), string.Join("\r\n", listaEmailsInvalidosTotal)), TiposMensagem.Erro);
            }
        }

        /// <summary>
        /// Runs only in the PDV application and sends at most one due message per call.
        /// </summary>
        public static void EnviarProximosEmailsFila()
        {
            if (!CacheDados.ExecutandoAplicativoPDV) return; //manda só pelo PDV
            if (!Sistema.EnvioEmailConfigurado) return;

            bool deveVerificar = false;

            // A task created after the last check forces a check now, without waiting.
            if (dataHoraUltimaCriacaoTarefaEnvioEmail > dataHoraUltimaVerificacaoFilaEnvioEmails)
            {
                deveVerificar = true;
            }
            else
            {
                // Otherwise a check happens only when a full minute has passed. Example: 30
                // seconds since the last check means skip, 90 seconds means check. A negative gap,
                // for example after the clock moved back, also causes a check.
                double minutosDesdeUltimaVerificacao = DateTime.Now.Subtract(dataHoraUltimaVerificacaoFilaEnvioEmails).TotalMinutes;
                if (minutosDesdeUltimaVerificacao > 0 && minutosDesdeUltimaVerificacao < 1)
                {
                    deveVerificar = false;
                }
                else
                {
                    deveVerificar = true;
                }
            }

            if (!deveVerificar) return;

            // The timestamp is set before the query, so a failure in the query or the send still
            // blocks another try for a minute.
            dataHoraUltimaVerificacaoFilaEnvioEmails = DateTime.Now;
            // Picks the single row that has been due for longest, for this terminal and owned by
            // PontoDeVenda; rows waiting for the fiscal document or already finished are not
            // selected.
            List<Data.EnvioEmail> emailsEnviar = Sistema.Sessao.QueryOver<Data.EnvioEmail>().Where(e => e.AplicativoResponsavelNumerico == (short)AplicativosPostoFacil.PontoDeVenda && 
                                                                                                e.NumeroTerminalResponsavel == Sistema.NumeroTerminal &&
                                                                                                e.SituacaoNumerica == (short)SituacoesEnvioEmail.ParaProcessar && 
                                                                                                e.DataHoraProximaTentativaEnvio <= DateTime.Now)
                                                                                   .OrderBy(e => e.DataHoraProximaTentativaEnvio).Asc.Take(1).List().ToList();


            foreach (Data.EnvioEmail e in emailsEnviar)
            {
                comandarEnvioEmail(e);
            }
        }

        /// <summary>
        /// Makes one send attempt, records its result on the row and saves it. The same object is
        /// returned, so callers can see its new Situacao.
        /// </summary>
        private static Data.EnvioEmail comandarEnvioEmail(Data.EnvioEmail email)
        {
            

            Exception exception = null;
            try
            {
                // The counter goes up before the send, so it includes the current attempt even
                // when that attempt fails.
                email.QtdTentativasEnvio++;

                Util.GerarLog(TiposLog.Excecao, string.Format("Vai enviar o e-mail com ID {0} (tentativa {1})", email.Id, email.QtdTentativasEnvio));
                enviarEmail(email);
                email.Situacao = SituacoesEnvioEmail.Processado;
                email.DescricaoErro = null;
                email.DataHoraProcessamentoConcluido = DateTime.Now;
                Util.GerarLog(TiposLog.Excecao, string.Format("Enviou o e-mail com ID {0}!", email.Id));
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (exception != null)
            {
                // Only the first 500 characters of the error details are stored.
                email.DescricaoErro = Util.SubstringEx(Util.GetExceptionDetails(exception), 500);

                bool naoFazerMaisTentativas = false;
                // At 100 attempts the message is given up on without any other condition.
                if (email.QtdTentativasEnvio >= 100)
                {
                    naoFazerMaisTentativas = true;
                }
                else if (email.QtdTentativasEnvio > 20)
                {
                    // After 20 attempts the message is given up on only when some other message
                    // was sent successfully in the last three hours, meaning the server worked
                    // during that time. When no row matches, the null result becomes 0 and
                    // retrying goes on.
                    naoFazerMaisTentativas = Sistema.Sessao.QueryOver<Data.EnvioEmail>().Where(e => e.DataHoraProcessamentoConcluido >= DateTime.Now.AddHours(-3) && e.SituacaoNumerica == (short)SituacoesEnvioEmail.Processado)
                                                                                       .Select(e => e.Id).Take(1).SingleOrDefault<int?>().GetValueOrDefault() > 0;
                }

                if (naoFazerMaisTentativas)
                {
                    // A final failure also gets a completion time, which makes it eligible for the
                    // 30-day purge.
                    email.Situacao = SituacoesEnvioEmail.ErroProcessamento;
                    email.DataHoraProcessamentoConcluido = DateTime.Now;
                    Util.GerarLog(TiposLog.Excecao, string.Format("ERRO no envio do e-mail com ID {0} (tentativa {1}) - NÃO será feita nova tentativa de envio (limite de tentativas excedido): {2}", email.Id, email.QtdTentativasEnvio, Util.GetExceptionDetails(exception)));
                }
                else
                {
                    // Retry spacing grows with the attempt count: after attempt 1 wait 5 minutes,
                    // after 2 wait 10, after 3 wait 30, and from attempt 4 on wait 60 minutes each
                    // time.
                    if (email.QtdTentativasEnvio == 1)
                    {
                        email.DataHoraProximaTentativaEnvio = DateTime.Now.AddMinutes(5);
                    }
                    else if (email.QtdTentativasEnvio == 2)
                    {
                        email.DataHoraProximaTentativaEnvio = DateTime.Now.AddMinutes(10);
                    }
                    else if (email.QtdTentativasEnvio == 3)
                    {
                        email.DataHoraProximaTentativaEnvio = DateTime.Now.AddMinutes(30);
                    }
                    else
                    {
                        email.DataHoraProximaTentativaEnvio = DateTime.Now.AddMinutes(60);
                    }

                    Util.GerarLog(TiposLog.Excecao, string.Format("ERRO no envio do e-mail com ID {0} (tentativa {1}) - será feita nova tentativa aproximadamente às {2:HH:mm}: {3}", email.Id, email.QtdTentativasEnvio, email.DataHoraProximaTentativaEnvio, Util.GetExceptionDetails(exception)));
                }
            }

            // Saved on success and on failure, so the attempt count, error text and next retry
            // time are always stored.
            DAO.Salvar(email);

            return email;
        }

        /// <summary>
        /// Acts only when the sale was confirmed before it was cancelled. Earlier receipt
        /// recipients get a cancellation notice, earlier fiscal document recipients get a
        /// cancellation receipt, and the management cancellation list gets a copy for its addresses
        /// that are not already customer recipients.
        /// </summary>
        internal static void TratarEnvioEmailsCancelamentoVenda(Data.Venda venda, SituacoesVenda situacaoAntesCancelamento)
        {            
            if (!Sistema.EnvioEmailConfigurado) return;

            if (situacaoAntesCancelamento == SituacoesVenda.Confirmada)
            {
                string emailsGerencialCancelamento = string.Empty;
                string emailsClienteCancelamento = string.Empty;

                // Rows that ended in ErroProcessamento are left out, so addresses whose message
                // never went out get no cancellation notice.
                var lstEnvioEmail = Sistema.Sessao.QueryOver<Data.EnvioEmail>().Where(x => x.Venda == venda && x.SituacaoNumerica != (short)SituacoesEnvioEmail.ErroProcessamento).OrderBy(x => x.Id).Asc.List();
                if(lstEnvioEmail != null)
                {
                    foreach (Data.EnvioEmail envioEmail in lstEnvioEmail)
                    {
                        if (envioEmail.Finalidade == FinalidadesEnvioEmail.ComprovanteVenda)
                        {
                            if (emailsGerencialCancelamento.Length > 0) emailsGerencialCancelamento += ";";
                            emailsGerencialCancelamento += envioEmail.Destinatarios;                            
                        }
                        else if(envioEmail.Finalidade == FinalidadesEnvioEmail.NFCeAutorizada)
                        {
                            if (emailsClienteCancelamento.Length > 0) emailsClienteCancelamento += ";";
                            emailsClienteCancelamento += envioEmail.Destinatarios;
                        }
                    }
                }

                // Merged lists can repeat addresses, so they are split and de-duplicated before
                // the task is created; for example "a;b" plus "b" becomes "a;b;b" and then "a;b".
                // Each task goes through Venda.CriarTarefaEnvioEmailVenda, which receives the
                // recipients and the purpose.
                if (!Util.IsNullOrTrimEmpty(emailsGerencialCancelamento))
                {
                    List<string> listaEmails = emailsGerencialCancelamento.Replace(',', ';').Split(';').ToList();
                    listaEmails = listaEmails.Distinct().ToList();
                    emailsGerencialCancelamento = String.Join(";", listaEmails);

                    Venda.CriarTarefaEnvioEmailVenda(venda, null, emailsGerencialCancelamento, true, true, FinalidadesEnvioEmail.CancelamentoVenda);
                }

                if (!Util.IsNullOrTrimEmpty(emailsClienteCancelamento))
                {
                    List<string> listaEmails = emailsClienteCancelamento.Replace(',', ';').Split(';').ToList();
                    listaEmails = listaEmails.Distinct().ToList();
                    emailsClienteCancelamento = String.Join(";", listaEmails);


                    Venda.CriarTarefaEnvioEmailVenda(venda, null, emailsClienteCancelamento, true, false, FinalidadesEnvioEmail.ComprovanteCancelamentoVenda);
                }

                string emailsGerencialCancelamentoVenda = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilEmailGerenciaisCancelamento);
                if (!Util.IsNullOrTrimEmpty(emailsGerencialCancelamentoVenda))
                {
                    // Addresses already receiving the customer cancellation are removed from the
                    // management list; when there is no customer list, the profile value is used
                    // unchanged.
                    if (!Util.IsNullOrTrimEmpty(emailsClienteCancelamento))
                    {
                        List<string> listaEmails = emailsClienteCancelamento.Replace(',', ';').Split(';').ToList();
                        List<string> listaEmailsDevolucao = emailsGerencialCancelamentoVenda.Replace(',', ';').Split(';').ToList();
                        emailsGerencialCancelamentoVenda = string.Empty;

                        foreach (string emailDevolucao in listaEmailsDevolucao)
                        {
                            if (!listaEmails.Contains(emailDevolucao))
                            {
                                // The filtered management addresses are joined with ";" in this
                                // step.
                                if (emailsGerencialCancelamentoVenda.Length > 0) emailsGerencialCancelamentoVenda += ";";
                                emailsGerencialCancelamentoVenda += emailDevolucao;
                            }
                        }
                    }

                    if (!Util.IsNullOrTrimEmpty(emailsGerencialCancelamentoVenda))
                        Venda.CriarTarefaEnvioEmailVenda(venda, null, emailsGerencialCancelamentoVenda, true, false, FinalidadesEnvioEmail.ComprovanteDevolucaoParaGerencial);
                }

            }
        }

        /// <summary>
        /// Returns a partly filled, unsaved Data.EnvioEmail holding only the Id, situation,
        /// recipients, error text and completion time of the latest receipt row for the sale that
        /// did not end in ErroProcessamento, or null when there is none.
        /// </summary>
        public static Data.EnvioEmail RecuperarDadosBasicosUltimoEmailComprovanteVenda(Data.Venda venda)
        {
            // Only integers go into the SQL: the sale Id and the numeric values of the two enums.
            string sql = string.Format(@"
                select
                first 1
                ee.envio_email_id,
                ee.situacao,
                ee.destinatarios,
                ee.descricao_erro,
                ee.dh_processamento_concluido
                from envio_email ee
                where ee.venda_id = {0}
                and ee.finalidade = {1}
                and ee.situacao <> {2}
                order by ee.envio_email_id desc", venda.Id, (short)FinalidadesEnvioEmail.ComprovanteVenda, (short)SituacoesEnvioEmail.ErroProcessamento);

            var query = Sistema.Sessao.CreateSQLQuery(sql);
            object resultado = query.UniqueResult();

            if (resultado == null) return null;

            object[] listaColunas = resultado as object[];
            // Returns null when the result does not have the five expected columns.
            if (listaColunas == null || listaColunas.Length < 5) return null;

            Data.EnvioEmail envioEmail = new Data.EnvioEmail();
            // Each column is cast with "as", so a null value, or a value of another CLR type, ends
            // up as the type's default.
            envioEmail.Id = (listaColunas[0] as int?).GetValueOrDefault();
            envioEmail.SituacaoNumerica = (listaColunas[1] as short?).GetValueOrDefault();
            envioEmail.Destinatarios = (listaColunas[2] as string);
            envioEmail.DescricaoErro = (listaColunas[3] as string);
            envioEmail.DataHoraProcessamentoConcluido = (listaColunas[4] as DateTime?).GetValueOrDefault();

            return envioEmail;
        }

        /// <summary>
        /// Checks up to five rows waiting for fiscal authorization, at most once a minute, from
        /// every application and terminal. Autorized ones go to the send queue, denied ones are
        /// cancelled, and the rest are pushed back.
        /// </summary>
        public static void TratarEmailsPendentesAguardandoDocumentoFiscal()
        {
            bool deveVerificar = false;

            Util.GerarLog(TiposLog.Excecao, "Tratando emails pendentes que estão aguardando confirmação de autorização do documento fiscal");

            // Same throttle as the queue: skip when less than one minute has passed since the last
            // run, run when the gap is longer or negative.
            double minutosDesdeUltimaVerificacao = DateTime.Now.Subtract(dataHoraUltimaVerificacaoEmailsPendentesAguardandoDocumentoFiscal).TotalMinutes;
            if (minutosDesdeUltimaVerificacao > 0 && minutosDesdeUltimaVerificacao < 1)
            {
                deveVerificar = false;
                Util.GerarLog(TiposLog.Excecao, "Último tratamento foi realizado a menos de 1 minuto");
            }
            else
            {
                deveVerificar = true;
            }

            if (deveVerificar)
            {
                // Set before the query, so even a failed run blocks the next one for a minute.
                dataHoraUltimaVerificacaoEmailsPendentesAguardandoDocumentoFiscal = DateTime.Now;

                Util.GerarLog(TiposLog.Excecao, "Obtendo e-mails pendentes que estão aguardando confirmação de autorização do documento fiscal");
                // Oldest scheduled rows first, five at a time.
                IList<Data.EnvioEmail> emails = Sistema.Sessao.QueryOver<Data.EnvioEmail>().
                                                            Where(e => e.SituacaoNumerica == (short)SituacoesEnvioEmail.AguardandoConfirmacaoAutorizacaoDocumentoFiscal).
                                                            OrderBy(e => e.DataHoraProximaTentativaEnvio).Asc.Take(5).List();

                if (Util.IsNullOrEmpty(emails))
                {
                    Util.GerarLog(TiposLog.Excecao, "Nenhum e-mail encontrado");
                }
                else
                {
                    Util.GerarLog(TiposLog.Excecao, string.Format("Encontrou {0} e-mails", emails.Count));

                    List<object> envioEmailsAlterados = new List<object>();
                    foreach (Data.EnvioEmail envioEmail in emails)
                    {
                        // Each of these rows is expected to have a linked sale with a fiscal
                        // document, since its status decides what happens to the row.
                        Util.GerarLog(TiposLog.Excecao, string.Format("Situação NF-e Id {0} = {1}", envioEmail.Venda.NotaFiscal.Id, envioEmail.Venda.NotaFiscal.StatusPFWin.GetDescription()));

                        switch (envioEmail.Venda.NotaFiscal.StatusPFWin)
                        {
                            case StatusNfPfWin.Autorizada:
                                // Back in the normal queue; the stored retry time is not changed,
                                // and EnviarProximosEmailsFila sends the row once it is due.
                                envioEmail.Situacao = SituacoesEnvioEmail.ParaProcessar;
                                envioEmailsAlterados.Add(envioEmail);
                                break;
                            case StatusNfPfWin.DenegadaUsoIndevido:
                                // A denied fiscal document cancels the e-mail for good.
                                envioEmail.Situacao = SituacoesEnvioEmail.Cancelado;
                                envioEmailsAlterados.Add(envioEmail);
                                break;
                            default:
                                //mantém aguardando
                                envioEmail.DataHoraProximaTentativaEnvio = DateTime.Now.AddMinutes(Sistema.ModoDesenvolvimento ? 1 : 5);
                                envioEmailsAlterados.Add(envioEmail);
                                break;
                        }
                    }

                    // Every row fetched is changed in one of the three cases, so all of them are
                    // saved together.
                    if (!Util.IsNullOrEmpty(envioEmailsAlterados))
                        DAO.SalvarListaObjetos(envioEmailsAlterados);
                }
            }
        }
    }
}
