/*
 * Decides whether and where to e-mail a sale's receipt and its electronic invoice (NF-e), then
 * turns that decision into queued e-mail tasks. EnviarEmailComprovanteVenda checks configuration,
 * sale type and document type, and collects the customer's saved receipt addresses. It reads
 * profile settings, asks the operator for addresses until they validate, gets the receipt text for
 * the document type, and calls CriarTarefaEnvioEmailVenda once for each destination. The overloads
 * all end in the nine-argument version, which writes the subject and body, appends details from
 * montarTextoDadosVendaParaEnvioEmail and hands everything to EnvioEmail.CriarTarefaEnvioEmail. On
 * the POS Wi-Fi app no dialogs are shown: addresses are used as found and messages go to
 * gravaLogSmartPos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.SAT;
using NHibernate.Hql.Ast.ANTLR.Util;
using Venda = Melnorel.RenlaZa.Data.Venda;

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        /// <summary>
        /// Returns null when no task is created. When both a receipt task and an NF-e task are
        /// created, the NF-e task is returned because it is assigned last.
        /// envioPosteriorSolicitadoPeloUsuario marks a manual resend. It skips the settings checks,
        /// always shows the address prompt, and forces the NF-e e-mail when the sale has one.
        /// </summary>
        public static Data.EnvioEmail EnviarEmailComprovanteVenda(Data.Venda venda, string textoComprovanteVenda, bool imprimiuComprovanteVenda,
            bool envioPosteriorSolicitadoPeloUsuario, string caminhoArquivoXMLDocumentoFiscal)
        {
            if (!Business.Sistema.EnvioEmailConfigurado)
                return null;

            // Sales that are not PDV sales and have no IdVendaSmart, and all prescription-origin
            // sales, only go on when running as the POS Wi-Fi app.
            if ((venda.TipoVenda != TiposVenda.VendaPdv && Util.IsNullOrTrimEmpty(venda.IdVendaSmart)) || venda.TipoOrigemVenda == TiposOrigemVenda.Prescricao)
                if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                    return null;

            // Stays null unless a receipt or NF-e task is actually created below.
            Data.EnvioEmail envioEmail = null;

            bool enviarNFe = true;
            bool tenhoNotaNFe = contemNotaFiscalEletronica(venda);

            // verifica se contém NF-e
            if (!tenhoNotaNFe)
                enviarNFe = false;

            // Only fiscal receipts (NFC-e, nota fiscal, CF-e SAT), sales holding an NF-e, or any
            // sale on the POS Wi-Fi app can produce an e-mail.
            if ((venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NotaFiscalConsumidor || venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NotaFiscal || venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT || tenhoNotaNFe || CacheDados.ExecutandoAplicativoPOSWiFi))
            {
                bool enviarEmail = false;

                // Holds the saved addresses flagged for receipts. Later it is replaced by whatever
                // the operator types, so it may hold invalid entries while re-prompting.
                List<string> listaEnderecosEmail = new List<string>();
                if (venda.Cliente != null && !Util.IsNullOrEmpty(venda.Cliente.Emails))
                {
                    foreach (Email email in venda.Cliente.Emails)
                    {
                        if (email.EmailUsadoParaEnvioCupomFiscal)
                            listaEnderecosEmail.Add(email.EnderecoEmail);

                        // verifica se cliente tem NF-e ignorando o envio automatico
                        // se ele tiver pra nfe, envia apenas o cupom
                        if (email.EmailUsadoParaEnvioNFe && !envioPosteriorSolicitadoPeloUsuario)
                            enviarNFe = false;
                    }
                }

                // With no saved receipt address on an automatic send, the profile decides. Under
                // the national standard it is the flag "s". Otherwise the value 0 means always
                // send, 1 means send only if nothing was printed, and any other value means never.
                if (Util.IsNullOrEmpty(listaEnderecosEmail) && !envioPosteriorSolicitadoPeloUsuario)
                {
                    if (Sistema.VersaoClientePadraoNacional)//versão 4.0 Lógica
                    {
                        enviarEmail = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ENVIAR_COMPROVANTE_EMAIL_VERSAO_BASICA) == "s";
                    }
                    else
                    {
                        int enviarComprovanteEmail = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ENVIAR_COMPROVANTE_EMAIL));

                        if (enviarComprovanteEmail == 0)
                            enviarEmail = true;
                        else if (enviarComprovanteEmail == 1)
                            enviarEmail = !imprimiuComprovanteVenda;
                    }
                }
                else
                {
                    // A saved receipt address or a manual request is enough to send the receipt.
                    enviarEmail = true;
                }

                // The NF-e e-mail survives only if the sale has an NF-e and no saved NF-e address
                // suppressed it. An automatic send then also needs the profile flag, compared
                // without regard to case.
                if (enviarNFe)
                {
                    // Verifica se é solicitação manual de envio
                    if (envioPosteriorSolicitadoPeloUsuario)
                        enviarNFe = true;
                    else 
                        enviarNFe = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ENVIAR_AUTOMATICO_NFE_EMAIL).ToUpper() == "S";
                }

                if (enviarEmail || enviarNFe)
                {
                    // The walk-in customer's address is appended after the saved ones, so it
                    // pre-fills the prompt too.
                    if (venda.ClienteAvulso != null && !Util.IsNullOrTrimEmpty(venda.ClienteAvulso.Email))
                        listaEnderecosEmail.Add(venda.ClienteAvulso.Email);

                    string enderecosEmail = null;
                    bool repergunta = false;

                    // Se for NF-e a mensagem ao cliente é sobre NF-e
                    bool emailNFe = false;
                    // The first prompt is about the NF-e when the sale itself is an NF-e or only
                    // the NF-e is going out. Otherwise it asks for the receipt address first and
                    // may ask for the NF-e address afterwards.
                    if (enviarNFe && (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NotaFiscalEletronica || !enviarEmail))
                        emailNFe = true;

                    string enderecosEmailCupom = null;
                    string enderecosEmailNFe = null;
                    string msgInformarEmail = null;

                    // Loops until the entry validates or the operator cancels. Each pass pre-fills
                    // the prompt with the current list joined by ";", so a rejected entry is shown
                    // again for correction.
                    do
                    {
                        enderecosEmail = string.Join(";", listaEnderecosEmail);

                        RetornoComunicacaoUsuario retorno;
                        // The prompt appears on a re-ask, with no known address, on a manual
                        // request, or when an NF-e is to go out, but never on the POS Wi-Fi app.
                        // In every other case the known addresses are accepted as if the operator
                        // confirmed them.
                        if (((repergunta || Util.IsNullOrEmpty(listaEnderecosEmail)) || envioPosteriorSolicitadoPeloUsuario  
                            || enviarNFe) && !CacheDados.ExecutandoAplicativoPOSWiFi)
                        {
                            string dsDestino = "do comprovante da venda";
                            if (emailNFe)
                                dsDestino = "da nota fiscal eletrônica";

                            retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico
                                (string.Format("Envio {0}", dsDestino), string.Format("Informe o e-mail do cliente para envio {0}", dsDestino),
                                7, 40, true, false, enderecosEmail,
                                1, false, false, null, false, true);
                        }
                        else
                        {
                            retorno = new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.OK, enderecosEmail);
                        }

                        // Cleared before each answer is processed, so the loop ends unless an
                        // invalid address or a second NF-e prompt sets it again.
                        repergunta = false;

                        if (retorno != null && retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
                        {
                            listaEnderecosEmail = (retorno.Conteudo as string).Replace(",", ";").ToLower().Split(';').ToList();
                            enderecosEmail = string.Empty;
                            List<string> listaErro = new List<string>();

                            foreach (string endereco in listaEnderecosEmail)
                            {
                                // Para não ultrapassar qtd caracteres (FinalidadesEnvioEmail.VendaComNotaFiscalEletronica par NFE tem 150)
                                if (((enderecosEmail.Length > 0 ? enderecosEmail + ";" : string.Empty) + endereco).Length > 150)
                                    continue;

                                // Line breaks typed in the multi-line prompt are stripped before
                                // validation and joining.
                                var enderecoTratado = endereco.TrimEnd('\r', '\n');
                                if (Util.ValidarEmail(enderecoTratado))
                                {
                                    if (!Util.IsNullOrTrimEmpty(enderecosEmail))
                                        enderecosEmail += ";";

                                    enderecosEmail += enderecoTratado;
                                }
                                else
                                {
                                    listaErro.Add(enderecoTratado);
                                }
                            }

                            // Any invalid address rejects the whole entry. The loop re-asks, except
                            // on the POS Wi-Fi app, and none of this pass's addresses are stored.
                            if (!Util.IsNullOrEmpty(listaErro))
                            {
                                bool plural = listaErro.Count > 1;
                                // Builds singular or plural wording from the count, then lists
                                // each invalid address on its own line.
                                msgInformarEmail = string.Format("O{0} e-mail{0} abaixo {1} inválido{0}\r\n\r\n", plural ? "s" : string.Empty, plural ? "são" : "é") +
                                                         string.Join("\r\n", listaErro);
                                if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msgInformarEmail, TiposMensagem.Informacao);
                                else
                                    CacheDados.gravaLogSmartPos(msgInformarEmail);
                                repergunta = !CacheDados.ExecutandoAplicativoPOSWiFi;
                            }
                            else
                            {
                                // A valid entry goes to the destination the current prompt was
                                // about.
                                if (emailNFe)
                                    enderecosEmailNFe = enderecosEmail;
                                else
                                    enderecosEmailCupom = enderecosEmail;

                                // Validar se vai usar o mesmo endereco no e-mail da NF-e tambem
                                if (enviarNFe && !emailNFe)
                                {
                                    // If the operator declines reuse, emailNFe flips to true and
                                    // the loop asks again with NF-e wording. The next valid entry
                                    // fills enderecosEmailNFe while the receipt addresses already
                                    // stored are kept. On the POS Wi-Fi app no question is asked
                                    // and this branch always takes the else path.
                                    if(!CacheDados.ExecutandoAplicativoPOSWiFi && CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja enviar Nota Fiscal Eletrônica para o mesmo endereço de e-mail?", TiposMensagem.Pergunta))
                                        enderecosEmailNFe = enderecosEmailCupom;
                                    else
                                    {
                                        // Novamente pergunta o email
                                        repergunta = true;
                                        emailNFe = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Cancelling leaves any destination chosen on an earlier pass
                            // untouched. A receipt address accepted before a declined NF-e prompt
                            // is still used.
                            enderecosEmail = null;
                        }
                    }
                    while (repergunta);

                    if (!Util.IsNullOrTrimEmpty(enderecosEmailCupom))
                    {
                        if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Preparando comprovante para envio por e-mail");

                        // Receipt text depends on the document type. NFC-e text is regenerated
                        // only when the caller passed none.
                        if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NotaFiscalConsumidor)
                        {
                            if (Util.IsNullOrTrimEmpty(textoComprovanteVenda))
                            {
                                string mensagemErro;
                                if (NFCe.SolicitarRegeracaoTextoDanfe(venda, Data.Enum.ModelosImpressaoDanfeNFCe.MensagemEmail, out mensagemErro))
                                {
                                    textoComprovanteVenda = NFCe.ObterTextoDanfeNFCe();
                                }
                                else
                                {
                                    // Para não ocorrer o envio automatico incorretamente
                                    textoComprovanteVenda = null;
                                    // On failure the text stays null, so no receipt task is
                                    // created below.
                                    msgInformarEmail = "Não foi possível obter o comprovante" + (mensagemErro.Length > 0 ? "\r\n\r\nDetalhes:\r\n" + mensagemErro : string.Empty);
                                    if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msgInformarEmail, TiposMensagem.Erro);
                                    else
                                        CacheDados.gravaLogSmartPos(msgInformarEmail);
                                }
                            }
                        }
                        else if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT && DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.CFeSAT)
                        {
                            if (Util.IsNullOrTrimEmpty(textoComprovanteVenda))
                            {
                                // The out argument overwrites the caller's XML path with the one
                                // produced along with the SAT extract. That path is then used for
                                // the attachment check.
                                var retornoMetodo = ComunicacaoSAT.GerarTextoExtratoCFeSAT(venda, ModelosImpressaoExtratoCFeSAT.Completo, out caminhoArquivoXMLDocumentoFiscal);

                                if (retornoMetodo.Sucesso)
                                {
                                    textoComprovanteVenda = retornoMetodo.Resultado as string;
                                }
                                else
                                {
                                    textoComprovanteVenda = null;
                                    msgInformarEmail = "Não foi possível obter o extrato" + (retornoMetodo.Mensagem.Length > 0 ? "\r\n\r\nDetalhes:\r\n" + retornoMetodo.Mensagem : string.Empty);
                                    if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msgInformarEmail, TiposMensagem.Erro);
                                    else
                                        CacheDados.gravaLogSmartPos(msgInformarEmail);
                                }
                            }
                        }
                        else if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NotaFiscal)
                        {
                            // Nota fiscal text is always rebuilt here, and any text the caller
                            // passed is ignored.
                            var contemPreVenda = PDV.ContemPagamentoAPrazo(venda.Pagamentos.ToList());

                            textoComprovanteVenda = DefinirTextoComplementarCupom(venda, true, contemPreVenda, false, false, false, false, true);
                        }

                        if (!Util.IsNullOrTrimEmpty(textoComprovanteVenda))
                        {
                            List<string> caminhosArquivosAnexos = null;
                            // The XML is attached only when a path is known and the profile flag
                            // is exactly lowercase "s".
                            if (!Util.IsNullOrTrimEmpty(caminhoArquivoXMLDocumentoFiscal) && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ENVIAR_EMAIL_CUPOM_ANEXO_XML_NFCE_SAT) == "s")
                                caminhosArquivosAnexos = new List<string> { caminhoArquivoXMLDocumentoFiscal };

                            envioEmail = CriarTarefaEnvioEmailVenda(venda, textoComprovanteVenda, enderecosEmailCupom, false, true,
                                FinalidadesEnvioEmail.VendaComCfSAT_CF_NFCe, envioPosteriorSolicitadoPeloUsuario, caminhosArquivosAnexos);
                        }
                    }

                    if (!Util.IsNullOrTrimEmpty(enderecosEmailNFe))
                    {
                        // The NF-e task carries no receipt text and no attachments. Passing
                        // emailNFe makes the body show NF-e data and sets the send status from the
                        // note's state.
                        envioEmail = CriarTarefaEnvioEmailVenda(venda, string.Empty, enderecosEmailNFe, false, true,
                            FinalidadesEnvioEmail.VendaComCfSAT_CF_NFCe, envioPosteriorSolicitadoPeloUsuario, null, true);
                    }

                    if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                }
            }

            return envioEmail;
        }

        /// <summary>
        /// Overload with no attachments and no NF-e content.
        /// </summary>
        internal static Data.EnvioEmail CriarTarefaEnvioEmailVenda(Data.Venda venda, string textoComprovanteVenda, string enderecosEmail,
            bool cancelamento, bool emailParaCliente, FinalidadesEnvioEmail finalidadeEmail, bool envioPosteriorSolicitadoPeloUsuario = false)
        {
            return CriarTarefaEnvioEmailVenda(venda, textoComprovanteVenda, enderecosEmail, cancelamento, emailParaCliente, finalidadeEmail, envioPosteriorSolicitadoPeloUsuario, null);
        }

        /// <summary>
        /// Overload with attachments but no NF-e content.
        /// </summary>
        internal static Data.EnvioEmail CriarTarefaEnvioEmailVenda(Data.Venda venda, string textoComprovanteVenda, string enderecosEmail,
            bool cancelamento, bool emailParaCliente, FinalidadesEnvioEmail finalidadeEmail, bool envioPosteriorSolicitadoPeloUsuario,
            List<string> caminhosArquivosAnexos)
        {
            return CriarTarefaEnvioEmailVenda(venda, textoComprovanteVenda, enderecosEmail, cancelamento, emailParaCliente, finalidadeEmail, envioPosteriorSolicitadoPeloUsuario,
                                              caminhosArquivosAnexos, false);
        }

        /// <summary>
        /// Builds the subject and body for a sale or cancellation and queues them. Returns null
        /// when e-mail is not configured, so callers must handle a missing task.
        /// </summary>
        internal static Data.EnvioEmail CriarTarefaEnvioEmailVenda(Data.Venda venda, string textoComprovanteVenda, string enderecosEmail,
            bool cancelamento, bool emailParaCliente, FinalidadesEnvioEmail finalidadeEmail, bool envioPosteriorSolicitadoPeloUsuario,
            List<string> caminhosArquivosAnexos, bool emailNFe)
        {
            if (!Business.Sistema.EnvioEmailConfigurado)
                return null;

            // Sale details are built first and appended after the greeting, separated by a blank
            // line.
            string dadosVendaEmail = montarTextoDadosVendaParaEnvioEmail(venda, cancelamento, emailNFe);

            string titulo = null;
            string assunto, msgPreenchida;

            if (cancelamento)
            {
                // Customer-facing cancellations name the sale's time in the subject and the
                // current time in the body. Internal notices also get a title, which stays null in
                // every other case.
                if (emailParaCliente)
                {
                    assunto = string.Format("Cancelamento da compra efetuada em {0:dd/MM} às {0:HH:mm}", venda.DataHoraInicioOperacaoCPU);
                    msgPreenchida = string.Format("A compra abaixo efetuada em {0} foi {1}cancelada{2} em {3:dd/MM/yyyy} às {3:HH:mm}.",
                        Business.Sistema.Empresa.NomeFantasiaOuRazaoSocial, Util.TagAtivarFormatacaoNegrito, Util.TagDesativarFormatacaoNegrito, DateTime.Now);
                }
                else
                {
                    if (finalidadeEmail == FinalidadesEnvioEmail.VendaAPrazo)
                    {
                        assunto = "Cancelamento de Venda a Prazo";
                        msgPreenchida = string.Format("A venda a prazo abaixo efetuada em {0} foi {1}cancelada{2} em {3:dd/MM/yyyy} às {3:HH:mm}.",
                            Business.Sistema.Empresa.NomeFantasiaOuRazaoSocial, Util.TagAtivarFormatacaoNegrito, Util.TagDesativarFormatacaoNegrito, DateTime.Now);
                        titulo = "Aviso de Cancelamento de Venda a Prazo";
                    }
                    else
                    {
                        assunto = "Cancelamento de Venda";
                        msgPreenchida = string.Format("A venda abaixo efetuada em {0} foi {1}cancelada{2} em {3:dd/MM/yyyy} às {3:HH:mm}.",
                            Business.Sistema.Empresa.NomeFantasiaOuRazaoSocial, Util.TagAtivarFormatacaoNegrito, Util.TagDesativarFormatacaoNegrito, DateTime.Now);
                        titulo = "Aviso de Cancelamento de Venda";
                    }
                }
            }
            else
            {
                // The wording says the receipt is attached only when attachment paths were given.
                assunto = string.Format("Compra efetuada em {0:dd/MM} às {0:HH:mm}", venda.DataHoraInicioOperacaoCPU);
                
                if (Util.IsNullOrEmpty(caminhosArquivosAnexos))
                    msgPreenchida = string.Format("Segue o comprovante da compra efetuada em {0} no dia {1:dd/MM/yyyy} às {1:HH:mm}",
                        Business.Sistema.Empresa.NomeFantasiaOuRazaoSocial, venda.DataHoraInicioOperacaoCPU);
                else
                    msgPreenchida = string.Format("Segue em anexo o comprovante da compra efetuada em {0} no dia {1:dd/MM/yyyy} às {1:HH:mm}",
                        Business.Sistema.Empresa.NomeFantasiaOuRazaoSocial, venda.DataHoraInicioOperacaoCPU);
            }

            // Non-NF-e e-mails are always queued as Sucesso. An NF-e e-mail becomes
            // CancelamentoNotaFiscal for a cancelled note, or PendenciaAutorizacao for any status
            // other than authorized. This requires venda.NotaFiscal to be set.
            SituacoesEnvioEmail situacaoNFe = SituacoesEnvioEmail.Sucesso;

            if (emailNFe)
            {
                if(venda.NotaFiscal.StatusPFWin == StatusNfPfWin.Cancelada)
                    situacaoNFe = SituacoesEnvioEmail.CancelamentoNotaFiscal;
                else if (venda.NotaFiscal.StatusPFWin != StatusNfPfWin.Autorizada)
                    situacaoNFe = SituacoesEnvioEmail.PendenciaAutorizacao;
            }

            // The PDF name joins the document type name, the document number, and the sale's start
            // date and time with underscores. The document number is passed as an int.
            return EnvioEmail.CriarTarefaEnvioEmail(emailParaCliente, assunto, titulo, false, msgPreenchida + "\r\n\r\n" + dadosVendaEmail, null,
                    enderecosEmail, venda.DataHoraInicioOperacaoCPU, Sistema.NumeroTerminal, (int)venda.NumeroDocumentoFiscal,
                    textoComprovanteVenda, string.Format("{0}_{1}_{2:dd-MM-yyyy}_{2:HH:mm}.pdf", venda.NomeTipoDocumentoFiscal, venda.NumeroDocumentoFiscal, venda.DataHoraInicioOperacaoCPU),
                    venda, finalidadeEmail, envioPosteriorSolicitadoPeloUsuario, caminhosArquivosAnexos, situacaoNFe);
        }

        /// <summary>
        /// Builds the plain-text sale summary. The date line appears only for cancellations, and
        /// the value uses the current culture. For example, a net total of 12.5 prints as "Valor:
        /// R$ 12.50" with the local decimal separator.
        /// </summary>
        private static string montarTextoDadosVendaParaEnvioEmail(Data.Venda venda, bool cancelamento, bool emailNFe)
        {
            string retorno = string.Empty;

            if (cancelamento)
                retorno += string.Format("Data/Hora: {0:dd/MM/yyyy HH:mm}\r\n", venda.DataHoraInicioOperacaoCPU);

            retorno += string.Format("Valor: R$ {0:0.00}", venda.ValorTotalLiquido);

            // NF-e e-mails show the note number, series, access key and a lookup hint. Others show
            // the document type name and number, and NFC-e adds its series.
            if (emailNFe)
                retorno += string.Format("\r\nNF-e: {0}", venda.NotaFiscal.NumeroNf);
            else
                retorno += string.Format("\r\n{0}: {1}", venda.NomeTipoDocumentoFiscal, venda.NumeroDocumentoFiscal);

            if (emailNFe)
            {
                retorno += string.Format(" série: {0}\r\n", venda.NotaFiscal.NumeroSerie);
                retorno += string.Format("Chave de acesso: {0}\r\n", venda.NotaFiscal.ChaveAcessoNFe);
                retorno += string.Format("Consulte pela chave de acesso em http://www.nfe.fazenda.gov.br/portal/consultaCompleta.aspx?tipoConteudo=XbSeqxE8pl8=");
            }
            else if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NotaFiscalConsumidor)
                retorno += string.Format(" série {0}", (venda.DocumentoFiscal as Data.NFCe).Serie);

            // Customer and conveniado lines appear only for records with a positive code.
            if (venda.Cliente != null && venda.Cliente.Codigo > 0)
                retorno += string.Format("\r\nCliente: {0}-{1}", venda.Cliente.Codigo, venda.Cliente.Nome);

            if (venda.Conveniado != null && venda.Conveniado.Codigo > 0)
                retorno += string.Format("\r\nConveniado: {0}-{1}", venda.Conveniado.Codigo, venda.Conveniado.Nome);

            // Hyphens are removed only for the emptiness check, so a plate of just "-" is skipped
            // while a real plate prints as stored.
            if (!Util.IsNullOrTrimEmpty((venda.PlacaVeiculo ?? string.Empty).Replace("-", "")))
                retorno += string.Format("\r\nPlaca: {0}", venda.PlacaVeiculo);

            if (!Util.IsNullOrTrimEmpty(venda.MarcaVeiculo))
                retorno += string.Format("\r\nVeículo: {0}", venda.MarcaVeiculo);

            if (!Util.IsNullOrTrimEmpty(venda.Motorista))
                retorno += string.Format("\r\nMotorista: {0}", venda.Motorista);

            return retorno;
        }

    }
}
