/*
 * Turns outgoing e-mails into persisted queue records and later delivers them over SMTP, retrying
 * after failures. Every CriarTarefaEnvioEmail overload passes its arguments on to the longest one,
 * which checks the recipients, builds the HTML body, adds attachments, records the running
 * application and terminal, schedules the first attempt and saves the record.
 * VerificarConfiguracaoEnvioEmail loads the SMTP settings into static fields that enviarEmail
 * later reads, so it must succeed before any message can be sent. EnviarProximosEmailsFila polls
 * this terminal's queue at most once a minute and hands one due record to comandarEnvioEmail.
 * comandarEnvioEmail sends it and records either success or a delayed retry. Sale cancellation
 * handling and a raw SQL lookup of a sale's latest receipt e-mail complete the file.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Gaveta;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public class EnvioEmail
    {
        #region VARIÁVEIS PRIVADAS DE CONFIGURAÇÕES DE ENVIO DE E-MAILS

        /// <summary>
        /// SMTP settings shared by the whole process; only VerificarConfiguracaoEnvioEmail assigns
        /// them, and enviarEmail reads them, so they stay null or zero until that method has run.
        /// </summary>
        static string servidorSmtp = null;
        /// <summary>
        /// Zero or a negative value means no port is set on the SmtpClient, which then keeps its
        /// default port.
        /// </summary>
        static int portaSmtp = 0;
        static string usuarioServidor = null;
        static string senhaServidorEmail = null;
        /// <summary>
        /// Sender display name used when no customer-facing name applies; it comes from the same
        /// settings source as the server.
        /// </summary>
        static string nomeRemetenteEmailsGerenciais = null;

        #endregion

        #region ENVIO DE E-MAIL

        /// <summary>
        /// Builds one MailMessage from a queue record and sends it synchronously; any exception
        /// from address parsing or from the SMTP call escapes to comandarEnvioEmail, which turns it
        /// into a retry or a final error.
        /// </summary>
        static void enviarEmail(Data.EnvioEmail envioEmail)
        {
            // The sender display name falls back step by step: the customer-facing profile name
            // (only for customer e-mails), then the managerial name, then the trade name, then the
            // company name. For example, a non-customer e-mail with no managerial name set shows
            // the company's trade name.
            var nomeRemetente = (string)null;
            if (envioEmail.EmailParaCliente)
            {
                nomeRemetente = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NomeRemetenteEmailsParaCliente);
            }
            if (nomeRemetente.IsNullOrTrimEmpty())
            {
                nomeRemetente = nomeRemetenteEmailsGerenciais;
                if (nomeRemetente.IsNullOrTrimEmpty())
                {
                    nomeRemetente = Sistema.Empresa.Fantasia;
                    if (nomeRemetente.IsNullOrTrimEmpty())
                    {
                        nomeRemetente = Sistema.Empresa.Nome;
                    }
                }
            }
            // Both objects are disposed after the send, and disposing the message also releases
            // the MemoryStreams that back the attachments.
            using (System.Net.Mail.SmtpClient envioSMTP = new System.Net.Mail.SmtpClient())
            using (var msg = new System.Net.Mail.MailMessage())
            {
                envioSMTP.Host = servidorSmtp;
                // SSL is always requested, whatever port is configured.
                envioSMTP.EnableSsl = true;
                envioSMTP.Credentials = new System.Net.NetworkCredential(usuarioServidor, senhaServidorEmail);
                if (portaSmtp > 0)
                {
                    envioSMTP.Port = portaSmtp;
                }
                // The From address is always the SMTP login user; VerificarConfiguracaoEnvioEmail
                // refuses to enable sending unless that user is a valid e-mail address.
                msg.From = new System.Net.Mail.MailAddress(usuarioServidor, nomeRemetente);
                if (!envioEmail.Destinatarios.IsNullOrTrimEmpty())
                {
                    envioEmail.Destinatarios = envioEmail.Destinatarios.Replace(',', ';');
                    foreach (string email in envioEmail.Destinatarios.Split(';'))
                    {
                        msg.To.Add(new System.Net.Mail.MailAddress(email));
                    }
                }
                // Attachments were already turned into bytes when the task was created, so sending
                // needs no file access.
                if (!envioEmail.Anexos.IsNullOrEmpty())
                {
                    foreach (AnexoEmail anexoEmail in envioEmail.Anexos)
                    {
                        msg.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(anexoEmail.Arquivo), anexoEmail.NomeArquivo));
                    }
                }
                msg.Subject = envioEmail.Titulo;
                msg.Body = envioEmail.Mensagem;
                // The body is always treated as HTML because CriarTarefaEnvioEmail has already
                // converted each part to HTML.
                msg.IsBodyHtml = true;
                msg.Priority = System.Net.Mail.MailPriority.Normal;
                envioSMTP.Send(msg);
            }
        }

        #endregion

        #region CRIAÇÃO DE TAREFAS DE ENVIO DE E-MAIL

        /// <summary>
        /// Cria a tarefa de envio de e-mail.<br />
        /// NÃO faz COMMIT na transação atual.
        /// </summary>
        /// <returns>A tarefa de envio de e-mail criada (o e-mail será enviado pelo nosso processo de envio/retentativas); nulo se NÃO conseguiu criar a tarefa de envio (significa que o e-mail NÃO será enviado).</returns>
        internal static Data.EnvioEmail CriarTarefaEnvioEmail(bool emailParaCliente, string assuntoEmail, string tituloConteudoEmail, bool incluirSubtituloDadosBasicosOperacao, string textoComumEmail, string textoComprovanteImpresso, string destinatarios, DateTime dataHoraOperacao, short numeroTerminal, int numeroDocumento, FinalidadesEnvioEmail finalidade)
        {
            // With envioPosteriorSolicitadoPeloUsuario set to false, the first attempt is due at
            // once and is left to the queue poller. No attempt is made inline.
            return CriarTarefaEnvioEmail(emailParaCliente, assuntoEmail, tituloConteudoEmail, incluirSubtituloDadosBasicosOperacao, textoComumEmail, textoComprovanteImpresso, destinatarios, dataHoraOperacao, numeroTerminal, numeroDocumento, finalidade, false);
        }

        /// <summary>
        /// Cria a tarefa de envio de e-mail.<br />
        /// NÃO faz COMMIT na transação atual.
        /// </summary>
        /// <returns>A tarefa de envio de e-mail criada (o e-mail será enviado pelo nosso processo de envio/retentativas); nulo se NÃO conseguiu criar a tarefa de envio (significa que o e-mail NÃO será enviado).</returns>
        internal static Data.EnvioEmail CriarTarefaEnvioEmail(bool emailParaCliente, string assuntoEmail, string tituloConteudoEmail, bool incluirSubtituloDadosBasicosOperacao, string textoComumEmail, string textoComprovanteImpresso, string destinatarios, DateTime dataHoraOperacao, short numeroTerminal, int numeroDocumento, FinalidadesEnvioEmail finalidade, bool envioPosteriorSolicitadoPeloUsuario)
        {
            // No PDF text or file name is passed, so the longest overload skips PDF generation.
            return CriarTarefaEnvioEmail(emailParaCliente, assuntoEmail, tituloConteudoEmail, incluirSubtituloDadosBasicosOperacao, textoComumEmail, textoComprovanteImpresso, destinatarios, dataHoraOperacao, numeroTerminal, numeroDocumento,
                                        (string)null, (string)null, finalidade, envioPosteriorSolicitadoPeloUsuario);
        }

        /// <summary>
        /// Cria a tarefa de envio de e-mail.<br />
        /// NÃO faz COMMIT na transação atual.
        /// </summary>
        /// <returns>A tarefa de envio de e-mail criada (o e-mail será enviado pelo nosso processo de envio/retentativas); nulo se NÃO conseguiu criar a tarefa de envio (significa que o e-mail NÃO será enviado).</returns>
        internal static Data.EnvioEmail CriarTarefaEnvioEmail(bool emailParaCliente, string assuntoEmail, string tituloConteudoEmail, bool incluirSubtituloDadosBasicosOperacao, string textoComumEmail, string textoComprovanteImpresso, string destinatarios, DateTime dataHoraOperacao, short numeroTerminal, int numeroDocumento, string textoParaPDFAnexo, string nomeArquivoPDFAnexo, FinalidadesEnvioEmail finalidade, bool envioPosteriorSolicitadoPeloUsuario)
        {
            Data.Venda venda = null;
            // No sale is passed, so the created record is not linked to any sale.
            return CriarTarefaEnvioEmail(emailParaCliente, assuntoEmail, tituloConteudoEmail, incluirSubtituloDadosBasicosOperacao, textoComumEmail, textoComprovanteImpresso, destinatarios, dataHoraOperacao, numeroTerminal, numeroDocumento,
                                        textoParaPDFAnexo, nomeArquivoPDFAnexo, venda, finalidade, envioPosteriorSolicitadoPeloUsuario);
        }

        /// <summary>
        /// Cria a tarefa de envio de e-mail.<br />
        /// NÃO faz COMMIT na transação atual.
        /// </summary>
        /// <returns>A tarefa de envio de e-mail criada (o e-mail será enviado pelo nosso processo de envio/retentativas); nulo se NÃO conseguiu criar a tarefa de envio (significa que o e-mail NÃO será enviado).</returns>
        internal static Data.EnvioEmail CriarTarefaEnvioEmail(bool emailParaCliente, string assuntoEmail, string tituloConteudoEmail, bool incluirSubtituloDadosBasicosOperacao, string textoComumEmail, string textoComprovanteImpresso, string destinatarios, DateTime dataHoraOperacao, short numeroTerminal, int numeroDocumento, string textoParaPDFAnexo, string nomeArquivoPDFAnexo, Data.Venda venda, FinalidadesEnvioEmail finalidade, bool envioPosteriorSolicitadoPeloUsuario)
        {
            // No file paths are passed, so only a generated PDF can become an attachment.
            return CriarTarefaEnvioEmail(emailParaCliente, assuntoEmail, tituloConteudoEmail, incluirSubtituloDadosBasicosOperacao, textoComumEmail, textoComprovanteImpresso, destinatarios, dataHoraOperacao, numeroTerminal, numeroDocumento,
                                        textoParaPDFAnexo, nomeArquivoPDFAnexo, venda, finalidade, envioPosteriorSolicitadoPeloUsuario, null);
        }

        /// <summary>
        /// Cria a tarefa de envio de e-mail.<br />
        /// NÃO faz COMMIT na transação atual.
        /// </summary>
        /// <returns>A tarefa de envio de e-mail criada (o e-mail será enviado pelo nosso processo de envio/retentativas); nulo se NÃO conseguiu criar a tarefa de envio (significa que o e-mail NÃO será enviado).</returns>
        internal static Data.EnvioEmail CriarTarefaEnvioEmail(bool emailParaCliente, string assuntoEmail, string tituloConteudoEmail, bool incluirSubtituloDadosBasicosOperacao, string textoComumEmail, string textoComprovanteImpresso, string destinatarios, DateTime dataHoraOperacao, short numeroTerminal, int numeroDocumento, string textoParaPDFAnexo, string nomeArquivoPDFAnexo, Data.Venda venda, FinalidadesEnvioEmail finalidade, bool envioPosteriorSolicitadoPeloUsuario, List<string> caminhosArquivosAnexos)
        {
            // Returns null before creating anything when e-mail sending is not configured, and
            // callers treat null as "will not be sent".
            if (!Sistema.EnvioEmailConfigurado)
            {
                return null;
            }
            destinatarios = validarListaEmails(destinatarios, out List<string> listaEmailsInvalidos);
            if (destinatarios.IsNullOrTrimEmpty())
            {
                return null;
            }
            string subtituloConteudoEmail = null;
            if (incluirSubtituloDadosBasicosOperacao)
            {
                // The subtitle has two lines. The first is the company name, and the second holds
                // the operation's date and time and the terminal number, for example "dd/MM/yyyy
                // HH:mm:ss - PDV: 3".
                subtituloConteudoEmail = String.Format("{0}\r\n{1:dd/MM/yyyy HH:mm:ss} - PDV: {2}", Sistema.Empresa.RazaoSocialOuNomeFantasia, dataHoraOperacao, numeroTerminal);
                if (numeroDocumento > 0)
                {
                    // The document number is added only when it is positive, and its label depends
                    // on ComunicacaoECF.Console.
                    subtituloConteudoEmail += String.Format(" - {0}: {1}", ComunicacaoECF.Console ? "Doc" : "COO", numeroDocumento);
                }
            }
            string rodape = "Enviado por Beltaro Posto Fácil ®\r\nO software do posto inteligente";
            //Prepara o conteúdo do e-mail
            tituloConteudoEmail = Util.ConverterParaHTML(tituloConteudoEmail);
            subtituloConteudoEmail = Util.ConverterParaHTML(subtituloConteudoEmail);
            textoComumEmail = Util.ConverterParaHTML(textoComumEmail);
            textoComprovanteImpresso = Util.ConverterParaHTML(textoComprovanteImpresso);
            rodape = Util.ConverterParaHTML(rodape);
            // Sections are added in a fixed order: title, subtitle, common text, printed receipt.
            // A "<br>" goes before a section only when some earlier section was added. The common
            // text and the receipt each add one more break after themselves. The footer is always
            // added, so the body is never empty.
            var mensagemEmX = String.Empty;
            if (!tituloConteudoEmail.IsNullOrTrimEmpty())
            {
                mensagemEmX += "<div style=\"font-family:Arial;\"><strong>" + tituloConteudoEmail + "</strong></div>";
            }
            if (!subtituloConteudoEmail.IsNullOrTrimEmpty())
            {
                if (mensagemEmX.Length > 0) { mensagemEmX += "<br>"; }
                mensagemEmX += "<div style=\"font-family:Arial;\">" + subtituloConteudoEmail + "</div>";
            }
            if (!textoComumEmail.IsNullOrTrimEmpty())
            {
                if (mensagemEmX.Length > 0) { mensagemEmX += "<br>"; }
                mensagemEmX += "<div style=\"font-family:Arial;\">" + textoComumEmail + "</div>";
                mensagemEmX += "<br>";
            }
            if (!textoComprovanteImpresso.IsNullOrTrimEmpty())
            {
                if (mensagemEmX.Length > 0) { mensagemEmX += "<br>"; }
                // The receipt uses a monospaced font so that its columns, laid out for the
                // printer, line up in the mail client.
                mensagemEmX += "<div style=\"font-family:Courier New;\">" + textoComprovanteImpresso + "</div>";
                mensagemEmX += "<br>";
            }
            mensagemEmX += "<br>";
            mensagemEmX += "<div style=\"font-family:Arial;\">" + rodape + "</div>";
            mensagemEmX += "<br>";
            //Cria a tarefa
            var envioEmail = new Data.EnvioEmail();
            envioEmail.Finalidade = finalidade;
            envioEmail.EmailParaCliente = emailParaCliente;
            envioEmail.Mensagem = mensagemEmX;
            envioEmail.Destinatarios = destinatarios;
            envioEmail.Titulo = assuntoEmail;
            envioEmail.NumeroTerminalResponsavel = 0;
            envioEmail.Situacao = SituacoesEnvioEmail.EnvioPendente;
            // Application detection decides which process owns the record. If none of the four
            // applications is running, the method returns null before saving, so nothing is
            // stored. EnviarProximosEmailsFila only picks records owned by the PDV for the current
            // terminal.
            if (CacheDados.ExecutandoAplicativoPDV)
            {
                envioEmail.AplicativoResponsavel = AplicativosPostoFacil.PDV;
                envioEmail.NumeroTerminalResponsavel = Sistema.NumeroTerminal;
            }
            else if (CacheDados.ExecutandoAplicativoPDA)
            {
                envioEmail.AplicativoResponsavel = AplicativosPostoFacil.PDA;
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
                return null;
            }
            // A PDF is attached only if text was given and the generator reports success. Its
            // width is the printer's column count, and its bytes are copied out of the stream with
            // ToArray.
            if (!textoParaPDFAnexo.IsNullOrTrimEmpty() && Ferramentas.GeracaoPDF.GerarPDF(textoParaPDFAnexo, nomeArquivoPDFAnexo, ComunicacaoECF.ObterNumeroColunasImpressao(), out MemoryStream outputStream))
            {
                envioEmail.Anexos.Add(new AnexoEmail()
                {
                    Email = envioEmail,
                    Arquivo = outputStream.ToArray(),
                    TipoAnexo = TiposAnexosEmail.Pdf,
                    NomeArquivo = nomeArquivoPDFAnexo
                });
            }
            // Files are read into memory now, so later changes to them do not affect the e-mail. A
            // missing path is logged and skipped, while a read error on an existing file is not
            // caught here.
            if (!caminhosArquivosAnexos.IsNullOrEmpty())
            {
                foreach (string caminhoArquivoAnexo in caminhosArquivosAnexos)
                {
                    if (System.IO.File.Exists(caminhoArquivoAnexo))
                    {
                        envioEmail.Anexos.Add(new AnexoEmail()
                        {
                            Email = envioEmail,
                            Arquivo = System.IO.File.ReadAllBytes(caminhoArquivoAnexo),
                            NomeArquivo = System.IO.Path.GetFileName(caminhoArquivoAnexo)
                        });
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.EnvioEmail, "Não foi encontrado o arquivo para anexar ao e-mail: " + caminhoArquivoAnexo);
                    }
                }
            }
            // Only a sale that has already been saved (Id > 0) is linked. The cancellation
            // handling and RecuperarDadosBasicosUltimoEmailComprovanteVenda find records through
            // this link.
            if (venda != null && venda.Id > 0)
            {
                envioEmail.Venda = venda;
            }
            if (envioPosteriorSolicitadoPeloUsuario)
            {//Aguarda 5 minutos até fazer a 1ª tentativa de envio
                envioEmail.DataHoraProximaTentativaEnvio = DateTime.Now.AddMinutes(5);
            }
            else
            {//Tenta enviar o quanto antes
                envioEmail.DataHoraProximaTentativaEnvio = DateTime.Now;
            }
            // The record joins the current session's transaction; per the summary, no commit is
            // made here.
            DAO.Salvar(envioEmail);
            // Setting this timestamp makes the next EnviarProximosEmailsFila call skip its
            // one-minute wait and check the queue right away.
            dataHoraUltimaCriacaoTarefaEnvioEmail = DateTime.Now;
            Util.GerarLog(TiposLog.EnvioEmail, String.Format("Criada a tarefa de envio de e-mail com o ID {0} do tipo {1}", envioEmail.Id, envioEmail.Finalidade.GetDescription()));
            // When the flag is set, one attempt is also made inline. The returned record then
            // shows its outcome: success, a new retry time, or a final error.
            if (envioPosteriorSolicitadoPeloUsuario)
            {
                envioEmail = comandarEnvioEmail(envioEmail);
            }
            return envioEmail;
        }

        static string validarListaEmails(string emails, out List<string> listaEmailsInvalidos)
        {
            listaEmailsInvalidos = null;
            if (emails.IsNullOrTrimEmpty())
            {
                return null;
            }
            List<string> emailsX = emails.Replace(',', ';').Split(';').ToList();
            emails = String.Empty;
            foreach (string email in emailsX)
            {
                if (email.ValidarEmail())
                {
                    if (emails.Length > 0)
                    {
                        emails += ";";
                    }
                    emails += email;
                }
                else
                {
                    listaEmailsInvalidos = listaEmailsInvalidos ?? new List<string>();
                    if (!listaEmailsInvalidos.Contains(email))
                    {
                        listaEmailsInvalidos.Add(email);
                    }
                    Util.GerarLog(TiposLog.EnvioEmail, "Destinatário de e-mail inválido: " + email);
                }
            }
            return emails;
        }

        #endregion

        #region PROCESSO DE ENVIO DE E-MAIL

        /// <summary>
        /// A ser chamado apenas a partir do ambiente PDV.
        /// </summary>
        internal static bool VerificarConfiguracaoEnvioEmail()
        {
            //Na prática, só esse ambiente itá acessa esse método, portanto o teste é desnecessário
            if (!CacheDados.ExecutandoAplicativoPDV)
            {
                return false;
            }
            // Sending is enabled only when the activation profile equals the exact lowercase
            // string "s".
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ATIVAR_ENVIO_EMAIL) != "s")
            {
                return false;
            }
            //Parâmetros do perfil
            servidorSmtp = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ServidorSmtp);
            // A server name in the profile makes every setting come from the profile; otherwise
            // every setting comes from the company parameters. The two sources are never mixed.
            if (servidorSmtp.IsNullOrTrimEmpty())
            {
                servidorSmtp = Sistema.LerParametroEmpresa(58);
                if (servidorSmtp.IsNullOrTrimEmpty())
                {
                    // No server in either source disables sending without showing any message.
                    return false;
                }
                portaSmtp = Sistema.LerParametroEmpresa(64).ToInt32();
                usuarioServidor = Sistema.LerParametroEmpresa(59);
                nomeRemetenteEmailsGerenciais = Sistema.LerParametroEmpresa(177);
                senhaServidorEmail = Sistema.LerParametroEmpresa(60);
                // A password that cannot be decrypted becomes empty, which triggers the
                // incomplete-settings message below.
                senhaServidorEmail = descriptografarSenha(senhaServidorEmail);
            }
            else
            {
                portaSmtp = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PortaSmtp).ToInt32();
                usuarioServidor = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsuarioSmtp);
                nomeRemetenteEmailsGerenciais = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NomeRemetenteEmailsGerenciais);
                senhaServidorEmail = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SenhaSmtp);
                senhaServidorEmail = descriptografarSenha(senhaServidorEmail);
            }
            // Both the user and the password are required; an empty one shows a critical message
            // and leaves sending disabled.
            if (usuarioServidor.IsNullOrTrimEmpty() || senhaServidorEmail.IsNullOrTrimEmpty())
            {
                string grupoPerfilReferencia = Perfil.ObterCodigoUnicoGrupo(GruposPerfil.EMAIL);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("ATENÇÃO! As configurações de acesso ao servidor de e-mails estão incompletas, portanto o sistema não poderá enviar e-mails.\r\n\r\nRevise as configurações no CFWin (grupo de parâmetros {0}) ou no PFWin (Perfil da Empresa, aba E-mail).", grupoPerfilReferencia), TiposMensagem.Critica);
                return false;
            }
            else if (!usuarioServidor.ValidarEmail())
            {
                string grupoPerfilReferencia = Perfil.ObterCodigoUnicoGrupo(GruposPerfil.EMAIL);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("ATENÇÃO! O nome de usuário de acesso ao servidor de e-mails não é um endereço de e-mail válido ({1}).\r\n\r\nRevise as configurações no CFWin (grupo de parâmetros {0}) ou no PFWin (Perfil da Empresa, aba E-mail).", grupoPerfilReferencia, usuarioServidor), TiposMensagem.Critica);
                return false;
            }
            // Recipient warnings and the cleanup of old records run only after the settings are
            // accepted, and neither changes the return value.
            validarParametrosEmailsDestinatarios();
            excluirEmailsEnviadosAntigos();
            return true;
        }

        /// <summary>
        /// Decrypts the stored password. Empty input, or any exception during decryption, gives an
        /// empty string, which makes the caller report incomplete settings. Exceptions are logged
        /// rather than thrown.
        /// </summary>
        static string descriptografarSenha(string senhaCriptografada)
        {
            if (senhaCriptografada.IsNullOrTrimEmpty())
            {
                return String.Empty;
            }
            try
            {
                return Sistema.DescriptografarSenha(senhaCriptografada);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.EnvioEmail, "ERRO na descriptografia da senha de acesso ao servidor de e-mail: " + Util.GetExceptionDetails(ex));
                return String.Empty;
            }
        }

        /// <summary>
        /// Excluir EnvioEmail que foram enviados há mais de 30 dias. 
        /// Obs.: Evitar que a tabela tenha muitos registros prontos para excluir, isso deixa mais lento o SQL iselect.
        /// </summary>
        private static void excluirEmailsEnviadosAntigos()
        {
            // Selects finished records, successful or failed, that this PDV terminal owns and that
            // finished more than 30 days ago. At most 20 are taken per call, so a large backlog
            // shrinks over several calls.
            IList<Data.EnvioEmail> lista = Sistema.Sessao.QueryOver<Data.EnvioEmail>()
                .Where(e => e.AplicativoResponsavelNumerico == (short)AplicativosPostoFacil.PDV
                            && e.NumeroTerminalResponsavel == Sistema.NumeroTerminal
                            && (e.SituacaoNumerica == (short)SituacoesEnvioEmail.FinalizadoComSucesso || e.SituacaoNumerica == (short)SituacoesEnvioEmail.FinalizadoComErro)
                            && e.DataHoraProcessamentoConcluido < DateTime.Now.AddDays(-30)).Take(20).List();
            List<ComandoBD> listaExclusoes = new List<ComandoBD>();
            foreach (Data.EnvioEmail envioEmail in lista)
            {
                listaExclusoes.Add(new ComandoBD(envioEmail, TipoComandoBD.Excluir));
            }
            // All deletions run in one transactional batch; when nothing matched, the command list
            // is empty.
            DAO.ExecutarComandosTransacionados(listaExclusoes);
        }

        /// <summary>
        /// Valida endereços de emails que serão utilizados como destinatários, apresentando mensagem em caso de endereços inválidos.
        /// </summary>
        static void validarParametrosEmailsDestinatarios()
        {
            // The six recipient profiles listed here are checked; profiles that are empty produce
            // no warnings.
            List<PerfisLogicos> perfisDestinatarios = new List<PerfisLogicos>();
            perfisDestinatarios.Add(PerfisLogicos.DestinatariosEmailNotificacoesSistema);
            perfisDestinatarios.Add(PerfisLogicos.DestinatariosEmailSugestoesPerfil);
            perfisDestinatarios.Add(PerfisLogicos.DestinatariosEmailCriticas);
            perfisDestinatarios.Add(PerfisLogicos.DestinatariosEmailCancelamentoVenda);
            perfisDestinatarios.Add(PerfisLogicos.DestinatariosEmailRelatoriosVendas);
            perfisDestinatarios.Add(PerfisLogicos.DestinatariosEmailSugestoesPDV);
            List<string> lista = new List<string>();
            foreach (PerfisLogicos perfilDestinatario in perfisDestinatarios)
            {
                // Only the invalid-address list is used here; the cleaned string is thrown away
                // and the profiles themselves are not changed.
                validarListaEmails(LeituraPerfis.LerValorPerfilGenerico(perfilDestinatario), out List<string> avisoEmailIncorreto);
                if (!avisoEmailIncorreto.IsNullOrEmpty())
                {
                    lista.AddRange(avisoEmailIncorreto);
                }
            }
            if (!lista.IsNullOrEmpty())
            {
                // An address that is invalid in several profiles is listed once.
                lista = lista.Distinct().ToList();
                // cor chooses singular or plural wording: one address gives "O endereço ... é
                // inválido", two or more give "Os endereços ... são inválidos". The addresses
                // follow, one per line.
                var cor = lista.Count > 1;
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("ATENÇÃO! O{0} endereço{0} de e-mail abaixo {1} inválido{0}.\r\nPor favor, revise os endereços configurados como destinatários no grupo de parâmetros {2}\r\n\r\n" ,
                                        cor ? "s": string.Empty ,
                                        cor ? "são" : "é",
                                        Perfil.ObterCodigoUnicoGrupo(GruposPerfil.EMAILS_DESTINATARIOS)) + string.Join("\r\n", lista),
                                        TiposMensagem.Aviso);
            }
        }


        /// <summary>
        /// Together these two timestamps throttle the queue polling. Both start at MinValue, so the
        /// first poll always checks the queue.
        /// </summary>
        static DateTime dataHoraUltimaCriacaoTarefaEnvioEmail = DateTime.MinValue;
        static DateTime dataHoraUltimaVerificacaoFilaEnvioEmails = DateTime.MinValue;

        /// <summary>
        /// A ser chamado apenas a partir do ambiente PDV.
        /// </summary>
        public static void EnviarProximosEmailsFila()
        {
            // Only the PDV polls; every other application returns at once.
            if (!CacheDados.ExecutandoAplicativoPDV)
            {
                return;
            }
            if (!Sistema.EnvioEmailConfigurado)
            {
                return;
            }
            bool verificarEmails = false;
            //Foram criados novos e-mails na fila de envio depois da última verificação da fila
            if (dataHoraUltimaCriacaoTarefaEnvioEmail > dataHoraUltimaVerificacaoFilaEnvioEmails)
            {
                verificarEmails = true;
            }
            else
            {
                double minutosDesdeAultimaVerificacaoFilaEnvioEmails = DateTime.Now.Subtract(dataHoraUltimaVerificacaoFilaEnvioEmails).TotalMinutes;
                // Only a gap strictly between 0 and 1 minute skips the check. For example, 30
                // seconds skips and 90 seconds checks. A negative gap, as after the clock is set
                // back, also checks.
                if (minutosDesdeAultimaVerificacaoFilaEnvioEmails > 0 && minutosDesdeAultimaVerificacaoFilaEnvioEmails < 1)
                {
                    //Menos de 1 minuto desde a última verificação
                    verificarEmails = false;
                }
                else
                {
                    //Mais de 1 minutos desde a última verificação
                    verificarEmails = true;
                }
            }
            if (!verificarEmails)
            {
                return;
            }
            // The timestamp is set before the query and the send, so the next check waits a minute
            // even if this one fails or finds nothing.
            dataHoraUltimaVerificacaoFilaEnvioEmails = DateTime.Now;
            // Takes only pending records owned by this PDV terminal whose retry time has arrived,
            // ordered by that time, and at most one per call. Each poll sends no more than one
            // e-mail.
            List<Data.EnvioEmail> emailsProcessar = Sistema.Sessao.QueryOver<Data.EnvioEmail>()
                                                        .Where(e => e.AplicativoResponsavelNumerico == (short)AplicativosPostoFacil.PDV
                                                                    && e.NumeroTerminalResponsavel == Sistema.NumeroTerminal
                                                                    && e.SituacaoNumerica == (short)SituacoesEnvioEmail.EnvioPendente
                                                                    && e.DataHoraProximaTentativaEnvio <= DateTime.Now)
                                                        .OrderBy(e => e.DataHoraProximaTentativaEnvio).Asc //Colocado o mais antigo para enviar primeiro
                                                        .Take(1).List().ToList();
            foreach (Data.EnvioEmail envioEmail in emailsProcessar)
            {
                comandarEnvioEmail(envioEmail);
            }
        }

        /// <summary>
        /// Makes one send attempt and always saves the record afterwards, whether the attempt
        /// worked or not. The attempt counter goes up before sending, so the first failure is
        /// recorded with a count of 1.
        /// </summary>
        static Data.EnvioEmail comandarEnvioEmail(Data.EnvioEmail email)
        {
            Exception exCapturada = null;
            try
            {
                email.QtdTentativasEnvio++;
                Util.GerarLog(TiposLog.EnvioEmail, String.Format("Vai enviar o e-mail com ID {0} (tentativa {1})", email.Id, email.QtdTentativasEnvio));
                enviarEmail(email);
                email.Situacao = SituacoesEnvioEmail.FinalizadoComSucesso;
                email.DescricaoErro = null;
                email.DataHoraProcessamentoConcluido = DateTime.Now;
                Util.GerarLog(TiposLog.EnvioEmail, String.Format("Enviou o e-mail com ID {0}!", email.Id));
            }
            catch (Exception ex)
            {
                // Any exception is kept, and it is handled below, outside the try block.
                exCapturada = ex;
            }
            if (exCapturada != null)
            {
                // The stored error text is cut to 500 characters, while the log entries below keep
                // the full details.
                email.DescricaoErro = Util.SubstringEx(Util.GetExceptionDetails(exCapturada), 500);
                bool excedeuTentativas = false;
                // The record gives up for good at 100 attempts. From the 21st attempt it also
                // gives up if any record in the table, from any terminal, finished successfully in
                // the last 3 hours. In that case the failure is final while other messages are
                // getting through.
                if (email.QtdTentativasEnvio >= 100)
                {
                    excedeuTentativas = true;
                }
                else if (email.QtdTentativasEnvio > 20)
                {
                    // When no success row exists, SingleOrDefault gives null, GetValueOrDefault
                    // turns it into 0, and the flag ends up false.
                    var maiorQueUmaHoraEmErro = Sistema.Sessao.QueryOver<Data.EnvioEmail>()
                                                             .Where(e=> e.DataHoraProcessamentoConcluido >= DateTime.Now.AddHours(-3) && e.SituacaoNumerica == (short)SituacoesEnvioEmail.FinalizadoComSucesso)
                                                             .Select(e => e.Id).Take(1).SingleOrDefault<int?>().GetValueOrDefault() > 0;
                    if (maiorQueUmaHoraEmErro)
                        excedeuTentativas = true;
                }
                if (excedeuTentativas)
                {
                    email.Situacao = SituacoesEnvioEmail.FinalizadoComErro;
                    email.DataHoraProcessamentoConcluido = DateTime.Now;
                    Util.GerarLog(TiposLog.EnvioEmail, String.Format("ERRO no envio do e-mail com ID {0} (tentativa {1}) - NÃO será feita nova tentativa de envio (limite de tentativas excedido): {2}", email.Id, email.QtdTentativasEnvio, Util.GetExceptionDetails(exCapturada)));
                }
                else
                {
                    // The retry delay grows with the attempt count: 5 minutes after the first
                    // failure, 10 after the second, 30 after the third, then 60 each time. For
                    // example, the 4th through 20th failures each wait an hour.
                    if (email.QtdTentativasEnvio == 1)
                        email.DataHoraProximaTentativaEnvio = System.DateTime.Now.AddMinutes(5);
                    else if (email.QtdTentativasEnvio == 2)
                        email.DataHoraProximaTentativaEnvio = System.DateTime.Now.AddMinutes(10);
                    else if (email.QtdTentativasEnvio == 3)
                        email.DataHoraProximaTentativaEnvio = System.DateTime.Now.AddMinutes(30);
                    else
                        email.DataHoraProximaTentativaEnvio = System.DateTime.Now.AddMinutes(60);
                    Util.GerarLog(TiposLog.EnvioEmail, String.Format("ERRO no envio do e-mail com ID {0} (tentativa {1}) - será feita nova tentativa aproximadamente às {2:HH:mm}: {3}", email.Id, email.QtdTentativasEnvio, email.DataHoraProximaTentativaEnvio, Util.GetExceptionDetails(exCapturada)));
                }
            }
            // The saved record holds the attempt count, the status, the error text and any
            // normalised recipients.
            DAO.Salvar(email);
            return email;
        }

        #endregion

        #region CANCELAMENTO DE VENDA E E-MAIL

        /// <summary>
        /// Chama rotinas para tratar envio de e-mails (cancelar envios pendentes, anexar e-mail de cancelamento de venda e-mail de gestores)
        /// </summary>
        internal static void TratarEnvioEmailsCancelamentoVenda(Data.Venda venda, SituacoesVenda situacaoAntesCancelamento)
        {
            // Does nothing unless e-mail sending is configured, and acts only when the sale was in
            // the ImpressoCupom state before cancellation.
            if (!Sistema.EnvioEmailConfigurado)
            {
                return;
            }
            if (situacaoAntesCancelamento == SituacoesVenda.ImpressoCupom)
            {
                string emailsCancelamentoNaoFiscal = string.Empty;
                string emailsCancelamentoFiscal = string.Empty;
                // Loads every e-mail record linked to the sale except those finished with an
                // error, so both pending and already-sent ones count as notified recipients.
                var listaNaoEnviada = Sistema.Sessao.QueryOver<Data.EnvioEmail>().Where(x => x.Venda == venda && x.SituacaoNumerica != (short)SituacoesEnvioEmail.FinalizadoComErro).OrderBy(x=>x.Id).Asc.List();
                if (listaNaoEnviada != null)
                {
                    foreach (var naoEnviado in listaNaoEnviada)
                    {
                        // Receipt e-mails feed emailsCancelamentoNaoFiscal and concluded-sale
                        // notifications feed emailsCancelamentoFiscal; records with any other
                        // purpose are ignored.
                        if (naoEnviado.Finalidade == FinalidadesEnvioEmail.EnvioEmailComprovanteNaoFiscal)
                        {
                            if (emailsCancelamentoNaoFiscal.Length > 0)
                            {
                                emailsCancelamentoNaoFiscal += ";";
                            }
                            emailsCancelamentoNaoFiscal += naoEnviado.Destinatarios;
                        }
                        else if (naoEnviado.Finalidade == FinalidadesEnvioEmail.NotificacaoVendaConcluidaNaoFiscal)
                        {
                            if (emailsCancelamentoFiscal.Length > 0)
                            {
                                emailsCancelamentoFiscal += ";";
                            }
                            emailsCancelamentoFiscal += naoEnviado.Destinatarios;
                        }
                    }
                }
                if (!emailsCancelamentoNaoFiscal.IsNullOrTrimEmpty())
                {
                    // Repeated addresses are removed by exact string match, so "a;b;a" becomes
                    // "a;b". The result creates one cancellation task for all of them.
                    List<string> emailsNaoFiscalsTemporarios = emailsCancelamentoNaoFiscal.Replace(',', ';').Split(';').ToList();
                    emailsNaoFiscalsTemporarios = emailsNaoFiscalsTemporarios.Distinct().ToList();
                    emailsCancelamentoNaoFiscal = string.Join(";", emailsNaoFiscalsTemporarios);
                    Venda.CriarTarefaEnvioEmailVenda(venda, null, emailsCancelamentoNaoFiscal, true, true, FinalidadesEnvioEmail.NotificacaoCancelamentoVendaNaoConcluidaFiscal, false);
                }
                if (!emailsCancelamentoFiscal.IsNullOrTrimEmpty())
                {
                    List<string> emailsFiscalsTemporarios = emailsCancelamentoFiscal.Replace(',', ';').Split(';').ToList();
                    emailsFiscalsTemporarios = emailsFiscalsTemporarios.Distinct().ToList();
                    emailsCancelamentoFiscal = string.Join(";", emailsFiscalsTemporarios);
                    Venda.CriarTarefaEnvioEmailVenda(venda, null, emailsCancelamentoFiscal, true, false, FinalidadesEnvioEmail.NotificacaoCancelamentoVendaNaoConcluidaNaoFiscal, false);
                }
                //Envia e-mail para os gestores do posto
                string emailsGestoresPosto = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DestinatariosEmailCancelamentoVenda);
                if (!emailsGestoresPosto.IsNullOrTrimEmpty())
                {
                    // Managers who already appear in emailsCancelamentoFiscal are removed, using
                    // exact string matches. For example, managers "g@x;m@x" and that list "m@x"
                    // leave only "g@x".
                    if (!emailsCancelamentoFiscal.IsNullOrTrimEmpty())
                    {
                        //Verifica se foi enviado e-mail de venda não fiscal cancelada para gestores e exclui da lista, se já enviou
                        List<string> emailsTemporarios = emailsCancelamentoFiscal.Replace(',', ';').Split(';').ToList();
                        List<string> emailsGestoresPostoTemporarios = emailsGestoresPosto.Replace(',', ';').Split(';').ToList();
                        emailsGestoresPosto = string.Empty;
                        foreach (var email in emailsGestoresPostoTemporarios)
                        {
                            if (!emailsTemporarios.Contains(email))
                            {
                                if (emailsGestoresPosto.Length > 0)
                                {
                                    emailsGestoresPosto += ";";
                                }
                                emailsGestoresPosto += email;
                            }
                        }
                    }
                    // A task is created only if at least one manager remains after the filter.
                    if (!emailsGestoresPosto.IsNullOrTrimEmpty())
                    {
                        Venda.CriarTarefaEnvioEmailVenda(venda, null, emailsGestoresPosto, true, false, FinalidadesEnvioEmail.NotificacaoCancelamentoVendaDestinatariosGestores, false);
                    }
                }
            }
        }

        /// <summary>
        /// Recupera do banco de dados alguns dados do último registro de e-mail do comprovante da venda. Retorna nulo se não houver registro.
        /// </summary>
        /// <param name="venda">Venda para recuperar o e-mail.</param>
        /// <returns>Retorna nulo se não houver registro.</returns>
        public static Data.EnvioEmail RecuperarDadosBasicosUltimoEmailComprovanteVenda(Data.Venda venda)
        {
            // Finds the newest receipt e-mail record for the sale, the one with the highest id,
            // skipping records that finished with an error. The query uses the first-row syntax of
            // the underlying database.
            string sql = $@"
                select
                first 1
                ee.envio_email_id,
                ee.situacao,
                ee.destinatarios,
                ee.descricao_erro,
                ee.dh_processamento_concluido
                from envio_email ee
                where ee.venda_id = {venda.Id}
                and ee.finalidade = {(short)FinalidadesEnvioEmail.EnvioEmailComprovanteNaoFiscal}
                and ee.situacao <> {(short)SituacoesEnvioEmail.FinalizadoComErro}
                order by ee.envio_email_id desc";
            // UniqueResult returns a multi-column row as an object array, or null when no row
            // matches.
            object ultimosDadosEmail = Sistema.Sessao.CreateSQLQuery(sql).UniqueResult();
            if (ultimosDadosEmail == null)
            {
                return null;
            }
            // A result that is not an array with at least five columns is treated the same as no
            // record.
            if (!(ultimosDadosEmail is object[] linha) || linha.Length < 5)
            {
                return null;
            }
            // Returns a new, unsaved record with only five fields filled. The as casts turn
            // unexpected types into defaults: 0 for the id and status, null for the strings, and
            // DateTime.MinValue for the date.
            return new Data.EnvioEmail()
            {
                Id = (linha[0] as int?).GetValueOrDefault(),
                SituacaoNumerica = (linha[1] as short?).GetValueOrDefault(),
                Destinatarios = linha[2] as string,
                DescricaoErro = linha[3] as string,
                DataHoraProcessamentoConcluido = (linha[4] as DateTime?).GetValueOrDefault()
            };
        }

        #endregion
    }
}
