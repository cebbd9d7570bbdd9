/*
 * Decides whether and where to e-mail the receipt of a consumer sale, collects the addresses,
 * builds the receipt text and queues the e-mail. It takes addresses from the client's flagged
 * e-mails, a walk-in client's e-mail or a user prompt, validates them, and obtains the receipt
 * text according to the fiscal document type. It then passes everything to
 * CriarTarefaEnvioEmailVenda, which writes the subject, body and sale summary and hands them to
 * EnvioEmail.CriarTarefaEnvioEmail. A separate method queries the back-office database for a sale
 * history with optional filters and maps each row to a Venda, newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        /// <summary>
        /// Contempla o envio de e-mail de documentos fiscais nos modelos NFC-e, SAT e carnê balconista, caso o cliente o tenha ou caso o envio seja solicitado pelo usuário.
        /// </summary>
        /// <param name="venda">Venda</param>
        public static Data.EnvioEmail EnviarEmailComprovanteVenda(Data.Venda venda, string textoComprovanteVenda, bool imprimiuComprovanteVenda, bool envioPosteriorSolicitadoPeloUsuario, string caminhoArquivoXMLDocumentoFiscal)
        {
            // Null here, as in the later exits, means no sending task was created; the caller
            // receives the task only when every step below succeeds.
            if (!Sistema.EnvioEmailConfigurado)
            {
                return null;
            }

            // Only consumer sales that did not come from an order go on.
            if (venda.TipoVenda != TiposVenda.Consumidor || venda.TipoOrigemVenda == TiposOrigemVenda.Pedido)
            {   // NÃO FAZ ENVIO PARA ESSES CASOS.
                return null;
            }

            // The variable stays null for any fiscal document type other than NFC-e, SAT and carnê
            // balconista, so those sales return null.
            Data.EnvioEmail envioEmail = null;
            if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe ||
                venda.TipoDocumentoFiscal == TiposDocumentoFiscal.SAT ||
                venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CarneBalconista)
            {
                bool solicitarEnvioEmail = false;
                List<string> enderecosEmailParaEnvio = new List<string>();
                // Only client addresses flagged for fiscal receipt sending are collected; a client
                // with no flagged address leaves the list empty.
                if (venda.Cliente != null && !Util.IsNullOrEmpty(venda.Cliente.Emails))
                {
                    foreach (Data.Email emailCliente in venda.Cliente.Emails)
                    {
                        if (emailCliente.EmailUsadoParaEnvioCupomFiscal)
                        {
                            enderecosEmailParaEnvio.Add(emailCliente.EnderecoEmail);
                        }
                    }
                }
                // With no registered address and no explicit user request, a profile decides
                // whether to prompt for one. If addresses exist or the user asked for the sending,
                // the prompt step is always taken.
                if (Util.IsNullOrEmpty(enderecosEmailParaEnvio) && !envioPosteriorSolicitadoPeloUsuario)
                {
                    // In the national standard version the offer depends only on the profile value
                    // being exactly "s".
                    if (Sistema.VersaoClientePadraoNacional)
                    {
                        solicitarEnvioEmail = (Data.LeituraPerfis.LerValorPerfilGenerico(
                            PerfisLogicos.OfertarEnvioDocumentoFiscalPorEmail) == "s");
                    }
                    else
                    {
                        // The option value selects the behaviour: 0 always offers, 1 offers only
                        // when the receipt was not printed, and any other value leaves
                        // solicitarEnvioEmail false, so nothing is sent.
                        int opcaoEnvioDocumentoFiscalPorEmail = Util.ToInt32(Data.LeituraPerfis.LerValorPerfilGenerico(
                            PerfisLogicos.OpcaoEnvioComprovanteVendaPorEmail));
                        if (opcaoEnvioDocumentoFiscalPorEmail == 0)
                        {   // Envio de documento fiscal por e-mail para todos os clientes sempre que possível
                            solicitarEnvioEmail = true;
                        }
                        else if (opcaoEnvioDocumentoFiscalPorEmail == 1)
                        {   // Envio de documento fiscal para os clientes na primeira emissão
                            // Example: with option 1 and imprimiuComprovanteVenda true, the flag
                            // becomes false and the method returns null.
                            solicitarEnvioEmail = !imprimiuComprovanteVenda;
                        }
                    }
                    // else: Não está configurado para ofertar envio de comprovante da venda por e-mail
                }
                else
                {
                    solicitarEnvioEmail = true;
                }
                if (solicitarEnvioEmail)
                {
                    // The walk-in client's address is appended after the registered ones, so it is
                    // included in the pre-filled or direct list.
                    if (venda.ClienteAvulso != null && !Util.IsNullOrTrimEmpty(venda.ClienteAvulso.Email))
                    {
                        enderecosEmailParaEnvio.Add(venda.ClienteAvulso.Email);
                    }
                    string emailsESeparadosPorPontoEVirgulaString = null;
                    bool repetirPerguntaDevidoEmailInvalido = false;
                    // The loop repeats only while the last input had invalid addresses. It ends on
                    // a fully valid list or when the user cancels.
                    do
                    {   // caso tenha tido e-mail inválido informado devem-se exibir os e-mails inválidos e questionar novamente pelo preenchimento de todos
                        // The current list is joined with ';' to pre-fill the prompt or to be used
                        // directly as the answer.
                        emailsESeparadosPorPontoEVirgulaString = string.Join(";", enderecosEmailParaEnvio);
                        RetornoComunicacaoUsuario retornoComunicacaoUsuario;
                        // The user is asked when repeating after invalid input, when no address is
                        // known, or when sending was requested explicitly, so the addresses can be
                        // reviewed. Otherwise the registered addresses are used without asking,
                        // wrapped in a synthetic successful return.
                        if ((repetirPerguntaDevidoEmailInvalido || Util.IsNullOrEmpty(enderecosEmailParaEnvio)) ||
                            (envioPosteriorSolicitadoPeloUsuario))
                        {
                            // The prompt accepts 7 to 40 characters, allows spaces, rejects
                            // accents, and starts filled with the current ';'-joined list.
                            retornoComunicacaoUsuario = Data.CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico(
                                "Envio do comprovante da venda",
                                "Informe o e-mail do cliente para envio do comprovante da venda",
                                tamanhoMinimo: 7, tamanhoMaximo: 40, alfanumericoComEspaco: true, 
                                alfanumericoComAcentos: false, valorOriginalAPreencher: emailsESeparadosPorPontoEVirgulaString);
                        }
                        else
                        {
                            retornoComunicacaoUsuario = new RetornoComunicacaoUsuario(
                                TiposRetornoComunicacaoUsuario.Sucesso,
                                emailsESeparadosPorPontoEVirgulaString);
                        }
                        // The flag is cleared first and set again only when this pass finds
                        // invalid addresses, which is what stops the loop.
                        repetirPerguntaDevidoEmailInvalido = false;
                        if (retornoComunicacaoUsuario.Resultado == TiposRetornoComunicacaoUsuario.Sucesso)
                        {
                            // Commas become semicolons, everything is lowercased and split. Empty
                            // pieces, such as the one after a trailing ';', also go through the
                            // checks below.
                            enderecosEmailParaEnvio = (retornoComunicacaoUsuario.Conteudo as string).
                                Replace(",", ";").ToLower().Split(';').ToList();    // substitui por ';' pois isso é aceito pela separação do EnvioEmail.CriarTarefaEnvioEmail
                            // The string is rebuilt from scratch and holds only the accepted
                            // addresses.
                            emailsESeparadosPorPontoEVirgulaString = string.Empty;
                            List<string> emailsInvalidos = new List<string>();
                            const int LIMITE_CARACTERES_EMAIL = 150;
                            // An address that would push the joined string past 150 characters,
                            // counting its ';', is skipped without being accepted or reported.
                            // Example: 140 accepted characters plus ';' plus a 10-character
                            // address gives 151, so that address is dropped.
                            foreach (string email in enderecosEmailParaEnvio)
                            {
                                // Controle para que o conjunto de endereços não ultrapasse o tamanho máximo do campo T_ENVIO_EMAIL.EMAIL.
                                if (((emailsESeparadosPorPontoEVirgulaString.Length > 0 ? emailsESeparadosPorPontoEVirgulaString + ";" : string.Empty) + email)
                                        .Length <= LIMITE_CARACTERES_EMAIL)
                                {
                                    // Only trailing carriage returns and line feeds are removed
                                    // before validation; spaces are kept.
                                    string emailValidar = email.TrimEnd('\r', '\n');
                                    if (Util.ValidarEmail(emailValidar))
                                    {
                                        // The separator goes in only when an address was already
                                        // accepted, so the string never starts with ';'.
                                        if (!Util.IsNullOrTrimEmpty(emailsESeparadosPorPontoEVirgulaString))
                                        {
                                            emailsESeparadosPorPontoEVirgulaString += ";";
                                        }
                                        emailsESeparadosPorPontoEVirgulaString += emailValidar;
                                    }
                                    else
                                    {
                                        // The invalid address is kept for the alert. At the next
                                        // prompt the pre-filled text is the whole split list,
                                        // valid and invalid entries together.
                                        emailsInvalidos.Add(emailValidar);
                                    }
                                }
                            }
                            // Any invalid address triggers an alert listing them and forces
                            // another pass through the prompt.
                            if (!Util.IsNullOrEmpty(emailsInvalidos))
                            {
                                // Example: two invalid entries give "Os e-mails abaixo são
                                // inválidos", while one gives "O e-mail abaixo é inválido".
                                bool pluralMensagem = emailsInvalidos.Count > 1;
                                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O{0} e-mail{0} abaixo {1} inválido{0}\r\n\r\n{2}",
                                    (pluralMensagem ? "s" : string.Empty), (pluralMensagem ? "são" : "é"), string.Join("\r\n", emailsInvalidos)),
                                    TiposMensagem.Alerta);
                                repetirPerguntaDevidoEmailInvalido = true;
                            }
                        }
                        else
                        {
                            // On cancellation or any non-success return, the string is nulled and
                            // the loop ends, because the repeat flag was already cleared.
                            emailsESeparadosPorPontoEVirgulaString = null;  // nenhum e-mail informado (cliente ou usuário)
                        }
                    } while (repetirPerguntaDevidoEmailInvalido);

                    // If every entry was dropped by the length limit, the string is empty, no
                    // alert was shown and nothing is sent.
                    if (!Util.IsNullOrTrimEmpty(emailsESeparadosPorPontoEVirgulaString))
                    {   // O cliente ou usuário informaram o(s) e-mail(s) para envio do comprovante da venda
                        // The status is hidden after the text generation and task creation,
                        // whether or not the text could be obtained.
                        Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Preparando comprovante para envio por e-mail");
                        // Receipt text passed by the caller is reused for NFC-e and SAT; carnê
                        // balconista always rebuilds it.
                        if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                        {
                            if (Util.IsNullOrTrimEmpty(textoComprovanteVenda))
                            {
                                string mensagemErro;
                                // The DANFE is regenerated in the simplified model without items
                                // or payment tabs. Its text is read by ObterTextoDanfeNFCe only
                                // after a successful regeneration, so the two calls must stay in
                                // this order.
                                if (NFCe.SolicitarRegeracaoTextoDanfe(venda, ModelosImpressaoDanfeNFCe.DanfeSimplificadoSemItensSemAbasPagamentos, out mensagemErro))
                                {
                                    textoComprovanteVenda = NFCe.ObterTextoDanfeNFCe();
                                }
                                else
                                {
                                    // A null text blocks task creation below, and the error
                                    // details are appended only when the message is not empty.
                                    textoComprovanteVenda = null;
                                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível obter o comprovante" +
                                        (mensagemErro.Length > 0 ? "\r\n\r\nDetalhes:\r\n" + mensagemErro : string.Empty), 
                                        TiposMensagem.Erro);
                                }
                            }
                        }
                        else if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.SAT)
                        {
                            if (Util.IsNullOrTrimEmpty(textoComprovanteVenda))
                            {
                                // Besides returning the extract text in Resultado, the call
                                // outputs the XML path into caminhoArquivoXMLDocumentoFiscal. That
                                // replaces the caller's value and decides the attachment below.
                                Data.ResultadoMetodo resultadoObterExtrato = ComunicacaoSAT.GerarTextoExtratoCFeSAT(venda,
                                    ModelosImpressaoExtratoCFeSAT.Simplificado, out caminhoArquivoXMLDocumentoFiscal);
                                if (resultadoObterExtrato.Sucesso)
                                {
                                    textoComprovanteVenda = resultadoObterExtrato.Resultado as string;
                                }
                                else
                                {
                                    textoComprovanteVenda = null;
                                    // The extract text stays null, so no task is created, and the
                                    // details are shown only when the result carries a message.
                                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível obter o extrato" +
                                        (resultadoObterExtrato.Mensagem.Length > 0 ? "\r\n\r\nDetalhes:\r\n" + resultadoObterExtrato.Mensagem : string.Empty),
                                        TiposMensagem.Erro);
                                }
                            }
                        }
                        else if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CarneBalconista)
                        {                            
                            // Whether any payment is on credit (a prazo) changes the complementary
                            // coupon text built for the carnê.
                            bool existeFormaPagamentoPrazo = PDV.ContemPagamentoAPrazo(venda.Pagamentos.ToList());
                            textoComprovanteVenda = DefinirTextoComplementarCupom(venda, true, existeFormaPagamentoPrazo, false, false, false, false, true);
                        }
                        // Task creation happens only when receipt text was obtained; otherwise
                        // envioEmail stays null.
                        if (!Util.IsNullOrTrimEmpty(textoComprovanteVenda))
                        {                            
                            List<string> caminhosArquivosAnexos = null;
                            // The XML is attached only when a path is known and the
                            // EnvioEmailAnexoEmMelhorFormato profile is "s"; otherwise the
                            // attachment list stays null.
                            if (!Util.IsNullOrTrimEmpty(caminhoArquivoXMLDocumentoFiscal))
                            {
                                var perfilValorEnvioEmailAnexoEmMelhorFormato = Data.LeituraPerfis.LerValorPerfilGenerico(
                                    PerfisLogicos.EnvioEmailAnexoEmMelhorFormato);
                                bool anexarArquivoNFCeSAT_Email = (perfilValorEnvioEmailAnexoEmMelhorFormato == "s");
                                if (anexarArquivoNFCeSAT_Email)
                                {
                                    caminhosArquivosAnexos = new List<string> { caminhoArquivoXMLDocumentoFiscal };
                                }
                            }
                            // The task is created as a non-cancellation e-mail addressed to the
                            // client with the purpose EnviarComprovanteCliente.
                            envioEmail = CriarTarefaEnvioEmailVenda(venda, textoComprovanteVenda,
                                emailsESeparadosPorPontoEVirgulaString, false, true,
                                FinalidadesEnvioEmail.EnviarComprovanteCliente, envioPosteriorSolicitadoPeloUsuario, caminhosArquivosAnexos);
                        }
                        Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    }
                    // else: Nenhum e-mail informado (cliente ou usuário)
                }
            }
            return envioEmail;
        }

        /// <summary>
        /// A partir da venda alterada cancelada monta o texto para envio de e-mail
        /// </summary>
        /// <param name="venda"> O objeto venda deve vir alterado cancelado do PDV ou da Retaguarda</param>
        internal static Data.EnvioEmail CriarTarefaEnvioEmailVenda(Data.Venda venda, string textoComprovanteVenda, string enderecosEmail, bool cancelamento, bool emailParaCliente, FinalidadesEnvioEmail finalidadeEmail, bool envioPosteriorSolicitadoPeloUsuario)
        {
            // Overload without attachments that forwards a null attachment list.
            return CriarTarefaEnvioEmailVenda(venda, textoComprovanteVenda, enderecosEmail, cancelamento, emailParaCliente,
                finalidadeEmail, envioPosteriorSolicitadoPeloUsuario, null);
        }

        /// <summary>
        /// Picks the subject, body and notice title from the cancellation flag, the recipient and
        /// the purpose, then delegates task creation to EnvioEmail.CriarTarefaEnvioEmail.
        /// </summary>
        internal static Data.EnvioEmail CriarTarefaEnvioEmailVenda(Data.Venda venda, string textoComprovanteVenda, string enderecosEmail, 
            bool cancelamento, bool emailParaCliente, FinalidadesEnvioEmail finalidadeEmail, bool envioPosteriorSolicitadoPeloUsuario,
            List<string> caminhosArquivosAnexos)
        {
            // The configuration is checked again because this method is also called on its own,
            // for example for cancellations.
            if (!Sistema.EnvioEmailConfigurado)
            {
                return null;
            }

            // The sale summary is appended to the body after a blank line.
            string dadosVenda = montarTextoDadosVendaParaEnvioEmail(venda, cancelamento);
            // A notice title is set only for cancellation e-mails not addressed to the client; in
            // every other case it is passed as null.
            string tituloAviso = null;

            string tituloEmail, textoEmail;
            if (cancelamento)
            {
                if (emailParaCliente)
                {
                    // The subject uses the sale's start time, while the body states the current
                    // time as the cancellation moment, with "cancelada" wrapped in the bold tags.
                    tituloEmail = string.Format("Cancelamento da compra efetuada em {0:dd/MM} às {0:HH:mm}", venda.DataHoraInicioOperacaoCPU);
                    textoEmail = string.Format("A compra abaixo efetuada em {0} foi {1}cancelada{2} em {3:dd/MM/yyyy} às {3:HH:mm}.",
                        Sistema.Empresa.NomeFantasiaOuRazaoSocial, Util.TagAtivarFormatacaoNegrito, Util.TagDesativarFormatacaoNegrito, DateTime.Now);
                }
                else
                {
                    // Non-client cancellations use the purpose to choose between the credit-sale
                    // wording and the generic one.
                    if (finalidadeEmail == FinalidadesEnvioEmail.VendaAPrazoCanceladaAvisarAdministracao)
                    {
                        tituloEmail = "Cancelamento de Venda a Prazo";
                        textoEmail = string.Format("A venda a prazo abaixo efetuada em {0} foi {1}cancelada{2} em {3:dd/MM/yyyy} às {3:HH:mm}.",
                            Sistema.Empresa.NomeFantasiaOuRazaoSocial, Util.TagAtivarFormatacaoNegrito, Util.TagDesativarFormatacaoNegrito, DateTime.Now);
                        tituloAviso = "Aviso de Cancelamento de Venda a Prazo";
                    }
                    else
                    {
                        tituloEmail = "Cancelamento de Venda";
                        textoEmail = string.Format("A venda abaixo efetuada em {0} foi {1}cancelada{2} em {3:dd/MM/yyyy} às {3:HH:mm}.",
                            Sistema.Empresa.NomeFantasiaOuRazaoSocial, Util.TagAtivarFormatacaoNegrito, Util.TagDesativarFormatacaoNegrito, DateTime.Now);
                        tituloAviso = "Aviso de Cancelamento de Venda";
                    }
                }
            }
            else
            {
                // For a normal purchase, both the subject and the body use the sale's start date
                // and time.
                tituloEmail = string.Format("Compra efetuada em {0:dd/MM} às {0:HH:mm}", venda.DataHoraInicioOperacaoCPU);
                textoEmail = string.Format("Segue em anexo o comprovante da compra efetuada em {0} no dia {1:dd/MM/yyyy} às {1:HH:mm}", Sistema.Empresa.NomeFantasiaOuRazaoSocial, venda.DataHoraInicioOperacaoCPU);
            }
            // The attachment file name joins the fiscal document type name, the number, a
            // dd-MM-yyyy date and an HH:mm time with underscores. The document number is cast to
            // int for the numeric argument.
            return EnvioEmail.CriarTarefaEnvioEmail(emailParaCliente, tituloEmail, tituloAviso, false, textoEmail + "\r\n\r\n" + dadosVenda,
                null, enderecosEmail, venda.DataHoraInicioOperacaoCPU, Sistema.NumeroTerminal, (int)venda.NumeroDocumentoFiscal, 
                textoComprovanteVenda, 
                string.Format("{0}_{1}_{2:dd-MM-yyyy}_{2:HH:mm}.pdf", venda.NomeTipoDocumentoFiscal, venda.NumeroDocumentoFiscal, venda.DataHoraInicioOperacaoCPU),
                venda, finalidadeEmail, envioPosteriorSolicitadoPeloUsuario, caminhosArquivosAnexos);
        }

        /// <summary>
        /// Builds a plain-text sale summary of lines separated by CRLF, leaving out each optional
        /// line whose data is absent.
        /// </summary>
        private static string montarTextoDadosVendaParaEnvioEmail(Data.Venda venda, bool cancelamento)
        {
            string dadosVenda = string.Empty;
            if (cancelamento)
            {
                // The date and time line appears only in cancellation summaries.
                dadosVenda += string.Format("Data/Hora: {0:dd/MM/yyyy HH:mm}\r\n", venda.DataHoraInicioOperacaoCPU);
            }
            // The value is written with two decimals in the current culture, e.g. 12.5 becomes
            // "12.50" or "12,50".
            dadosVenda += string.Format("Valor: R$ {0:0.00}", venda.ValorTotalLiquido);
            dadosVenda += string.Format("\r\n{0}: {1}", venda.NomeTipoDocumentoFiscal, venda.NumeroDocumentoFiscal);
            if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
            {
                // The series is read by treating the fiscal document as Data.NFCe, and only for
                // NFC-e sales.
                dadosVenda += string.Format(" série {0}", (venda.DocumentoFiscal as Data.NFCe).Serie);
            }
            // Client and conveniado lines need a positive code, so placeholder objects with code 0
            // are left out.
            if (venda.Cliente != null && venda.Cliente.Codigo > 0)
            {
                dadosVenda += string.Format("\r\nCliente: {0}-{1}", venda.Cliente.Codigo, venda.Cliente.Nome);
            }
            if (venda.Conveniado != null && venda.Conveniado.Codigo > 0)
            {
                dadosVenda += string.Format("\r\nConveniado: {0}-{1}", venda.Conveniado.Codigo, venda.Conveniado.Nome);
            }
            // A null plate counts as empty, and a plate made only of hyphens or blanks, such as
            // "-", is left out.
            if (!Util.IsNullOrTrimEmpty((venda.PlacaVeiculo ?? string.Empty).Replace("-", "")))
            {
                dadosVenda += string.Format("\r\nPlaca: {0}", venda.PlacaVeiculo);
            }
            if (!Util.IsNullOrTrimEmpty(venda.MarcaVeiculo))
            {
                dadosVenda += string.Format("\r\nVeículo: {0}", venda.MarcaVeiculo);
            }
            if (!Util.IsNullOrTrimEmpty(venda.Motorista))
            {
                dadosVenda += string.Format("\r\nMotorista: {0}", venda.Motorista);
            }
            return dadosVenda;
        }

        /// <summary>
        /// Metodo responsável por recuperar a lista de vendas pelo Select Direto do banco de dados PFWin para usar no Historico De Venda PFWin.
        /// </summary>
        /// <param name="cliente">Objeto Cliente.</param>
        /// <param name="placa">Numeroda Placa.</param>
        /// <param name="funcionario">Objeto Funcionario.</param>
        /// <param name="numeroCOO">Numero COO.</param>
        /// <param name="numDocPgto">Número do documento pagamento a prazo.</param>
        /// <param name="dataInicioMovimento">Data de inicio do movimento de venda.</param>
        /// <param name="dataTerminoMovimento">Data de Termino do movimento de venda.</param>
        public static List<Data.Venda> RecuperarVendasSelectDiretoHistoricoVendasPFWin(Data.Cliente cliente, string placa, Data.Funcionario funcionario, string numeroCOO, string numDocPgto, DateTime dataInicioMovimento, DateTime dataTerminoMovimento)
        {
            // Sales come from ecf_consumidor with the company inner-joined. The client,
            // conveniado, nota fiscal and ECF are left-joined, so sales without them still appear.
            // Client and conveniado both come from the pessoa table under different aliases.
            string sql = string.Format(@"
                select
                v.num_coo,
                v.serie as serieDocumentoFiscal,
                v.num_nf as numeroDocumentoFiscal,
                v.val_total,
                cli.codigo as codigoCliente,
                cli.nome as nomeCliente,
                cli.num_cpf_cnpj,
                cli.num_rg,
                cli.tipo_pessoa,
                conv.codigo as codigoConveniado,
                conv.nome as nomeConveniado,
                v.placa_id,
                v.marca,
                v.ecf_consumidor_id,
                cli.pessoa_id as clienteId,
                conv.pessoa_id as conveniadoId,
                nf.nf_modelo1_id,
                nf.num_nf,
                nf.num_serie,
                v.motorista,
                v.KM,
                v.dat_emissao,
                v.dat_movimento,
                v.pdv_id,
                v.turno_id,
                e.ecf_id,
                e.num_ecf,
                v.empresa_id as empresaId,
                emp.nom_empresa as razaoSocialEmpresa,
                emp.fantasia as nomeFantasiaEmpresa,
                v.modelo
                from ecf_consumidor v
                inner join empresa emp on (v.empresa_id = emp.empresa_id)
                left join pessoa cli on (v.empresa_pessoa_id = cli.empresa_pessoa_id AND v.pessoa_id = cli.pessoa_id)                
                left join pessoa conv on (v.empresa_pessoa_id = conv.empresa_pessoa_id AND v.conveniado_id = conv.pessoa_id)
                left join nf_modelo1 nf on (v.empresa_id = nf.empresa_id AND nf.nf_modelo1_id = v.nf_modelo1_id)
                left join ecf e on (v.empresa_id = e.empresa_id AND e.ecf_id = v.ecf_id)
                ");

            // Every filter is appended starting with " AND"; the first one is trimmed off before
            // the WHERE is added.
            string restricao = string.Empty;

            if (!Util.IsNullOrTrimEmpty(numDocPgto))    // DOC. PAG. À PRAZO (FATURA) NUM.
            {
                // A sale matches when a carta frete or a cheque linked to it has this document
                // number. Single quotes are doubled so the value stays inside the SQL literal.
                restricao += string.Format(@" AND
                (
                EXISTS (SELECT FIRST 1 cf.carta_frete_id FROM CARTA_FRETE cf WHERE cf.EMPRESA_ID = v.EMPRESA_ID AND cf.ECF_CONSUMIDOR_ID = v.ECF_CONSUMIDOR_ID AND cf.num_documento='{0}')
                OR
                EXISTS (SELECT FIRST 1 chq.cheque_pre_avista_id FROM cheque_pre_avista chq WHERE chq.EMPRESA_ID = v.EMPRESA_ID AND chq.ECF_CONSUMIDOR_ID = v.ECF_CONSUMIDOR_ID AND chq.num_cheque='{0}')
                )
                ", numDocPgto.Replace("'", "''"));
            }

            if (cliente != null && cliente.Id > 0)
            {
                // The client filter applies only for a positive Id.
                restricao += " AND v.pessoa_id=" + cliente.Id;
            }
            if (!Util.IsNullOrEmpty(placa) && placa.Trim() != "-")
            {
                // Example: "ABC-1234" is matched as 'ABC1234', while an input of only "-" is
                // ignored.
                restricao += " AND v.placa_id='" + placa.Replace("-", "").Trim().Replace("'", "''") + "'";
            }
            if (funcionario != null && funcionario.Id > 0)
            {
                restricao += " AND v.funcionario_id=" + funcionario.Id;
            }

            if (!Util.IsNullOrEmpty(numeroCOO))
            {
                // The COO text is converted with Util.ToInt32 and compared with num_nf cast to
                // bigint.
                restricao += " AND cast(v.num_nf as bigint)=" + Util.ToInt32(numeroCOO);
            }

            // The given range is used only when both dates are set, as inclusive yyyy-MM-dd
            // bounds; otherwise the search covers the last year up to the current date.
            if (dataInicioMovimento > DateTime.MinValue && dataTerminoMovimento > DateTime.MinValue)
            {
                restricao += " AND v.dat_movimento >= '" + dataInicioMovimento.ToString("yyyy-MM-dd") + "'";
                restricao += " AND v.dat_movimento <= '" + dataTerminoMovimento.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                restricao += " AND v.dat_movimento >= dateadd(-1 year to current_date)";
            }

            // Sales whose nota fiscal has the loss or own-consumption operation nature are always
            // excluded. Sales without a nota coalesce to 0 and stay in.
            restricao += string.Format(" AND COALESCE(nf.natureza_operacao_id, 0) <> {0}",
                Sistema.IDNaturezaOperacaoPerdaOuConsumoProprio);

            if (!Util.IsNullOrTrimEmpty(restricao))
            {
                if (restricao.StartsWith(" AND"))
                {
                    // Because the nature filter is always appended, the string always starts with
                    // " AND", and Substring(4) removes those four characters.
                    restricao = restricao.Substring(4);
                }
                sql = sql.Trim() + " WHERE " + restricao.Trim();
            }
            // A null result or one without tables returns null instead of an empty list, so
            // callers must handle both.
            System.Data.DataSet resultado = PDV.ComunicacaoRetaguarda.ObterDados(sql);
            if (resultado == null || resultado.Tables == null || resultado.Tables.Count == 0)
            {
                return null;
            }
            List<Data.Venda> s = new List<Data.Venda>();
            foreach (System.Data.DataRow r in resultado.Tables[0].Rows)
            {
                Data.Venda v = new Data.Venda();
                // Each column is read with an "as" type test, so DBNull, or a value of another
                // runtime type, falls back to 0 or null.
                v.EmpresaId = (r["empresaId"] as int?) ?? 0;
                v.NomeEmpresa = (r["nomeFantasiaEmpresa"] as string);
                // The trade name is preferred, and the legal name is used when it is blank.
                if (Util.IsNullOrTrimEmpty(v.NomeEmpresa))
                {
                    v.NomeEmpresa = (r["razaoSocialEmpresa"] as string);
                }
                // Every row is marked as a completed sale.
                v.NumeroCOO = Util.ToInt32(r["num_coo"] as string);
                v.Situacao = SituacoesVenda.Concluida;
                v.ValorTotalLiquido = (double)((r["val_total"] as decimal?) ?? 0);

                // The ECF object is created only when the left join found one.
                int codigoECF = (r["ecf_id"] as int?) ?? 0;
                if (codigoECF > 0)
                {
                    string numECF = r["num_ecf"] as string;
                    v.ECF = new Data.ECF() { Id = codigoECF, NumeroECF = Util.ToInt16(numECF) };
                }
                // Client and conveniado objects exist only when linked; an unmatched left join
                // gives null, read as 0.
                int clienteId = (r["clienteId"] as int?) ?? 0;
                if (clienteId > 0)
                {
                    v.Cliente = new Data.Cliente() { Id = clienteId };
                    v.Cliente.Codigo = (r["codigoCliente"] as int?) ?? 0;
                    v.Cliente.Nome = r["nomeCliente"] as string;
                    v.Cliente.NumeroCPFCNPJ = r["num_cpf_cnpj"] as string;
                    v.Cliente.NumeroRGIE = r["num_rg"] as string;
                    v.Cliente.TipoPessoa = r["tipo_pessoa"] as string;
                }
                int conveniadoId = (r["conveniadoId"] as int?) ?? 0;
                if (conveniadoId > 0)
                {
                    v.Conveniado = new Data.Conveniado() { Id = conveniadoId };
                    v.Conveniado.Codigo = (r["codigoConveniado"] as int?) ?? 0;
                    v.Conveniado.Nome = r["nomeConveniado"] as string;
                }

                v.PlacaVeiculo = r["placa_id"] as string;
                v.MarcaVeiculo = r["marca"] as string;
                v.Motorista = r["motorista"] as string;
                v.Kilometragem = (r["KM"] as int?) ?? 0;

                v.Id = (r["ecf_consumidor_id"] as int?) ?? 0;
                DateTime datEmissao = (r["dat_emissao"] as DateTime?) ?? DateTime.MinValue;
                DateTime datMovimento = (r["dat_movimento"] as DateTime?) ?? DateTime.MinValue;
                // Combines the movement day with the emission time. Example: a movement date and
                // an emission time of 23:10:05 give that day at 23:10:05; when both are null the
                // result is DateTime.MinValue.
                v.DataHoraInicioOperacaoCPU = new DateTime(datMovimento.Year, datMovimento.Month, datMovimento.Day, datEmissao.Hour, datEmissao.Minute, datEmissao.Second);
                v.Caixa = new Data.Caixa();
                // The shift and PDV ids are read as short, so a column of another integer type
                // yields 0.
                v.Caixa.Turno = (r["turno_id"] as short?) ?? 0;
                v.Caixa.DataMovimento = datMovimento;
                v.Caixa.PDV = new Data.PDV() { Id = (r["pdv_id"] as short?) ?? 0 };

                // The "num_nf" column here is the nota's number; the sale's own num_nf comes in as
                // numeroDocumentoFiscal.
                int nfModelo1Id = (r["nf_modelo1_id"] as int?) ?? 0;
                if (nfModelo1Id > 0)
                {
                    v.NotaFiscal = new Data.NFModelo1() { Id = nfModelo1Id };
                    v.NotaFiscal.NumeroNf = r["num_nf"] as string;
                    v.NotaFiscal.NumeroSerie = r["num_serie"] as string;
                }

                // The model code chooses the document type: "2D" coupon, "65" NFC-e, "59" CF-e
                // SAT, "55" NF-e, "99" NFS-e. Only NFC-e, NF-e and NFS-e get a series, and unknown
                // codes leave no document.
                string modeloDocumentoFiscal = r["modelo"] as string;
                if (!Util.IsNullOrTrimEmpty(modeloDocumentoFiscal))
                {
                    Data.DocumentoFiscal documentoFiscal;
                    switch (modeloDocumentoFiscal)
                    {
                        case "2D": documentoFiscal = new Data.CupomFiscal(); break;
                        case "65":
                            documentoFiscal = new Data.NFCe();
                            (documentoFiscal as Data.NFCe).Serie = r["serieDocumentoFiscal"] as string;
                            break;
                        case "59": documentoFiscal = new Data.CFeSAT(); break;
                        case "55":
                            documentoFiscal = new Data.NFe();
                            (documentoFiscal as Data.NFe).Serie = r["serieDocumentoFiscal"] as string;
                            break;
                        case "99":
                            documentoFiscal = new Data.NFSe();
                            (documentoFiscal as Data.NFSe).Serie = r["serieDocumentoFiscal"] as string;
                            break;
                        default: documentoFiscal = null; break;
                    }
                    if (documentoFiscal != null)
                    {
                        // The sale's own document number is converted to long and set only when a
                        // known model produced a document.
                        documentoFiscal.NumeroIdentificacaoDocumento = Util.ToInt64(r["numeroDocumentoFiscal"] as string);
                        v.DocumentoFiscal = documentoFiscal;
                    }
                }

                s.Add(v);
            }
            // The list is ordered newest first by the combined date and time.
            return s.OrderByDescending(v => v.DataHoraInicioOperacaoCPU).ToList();
        }
    }
}
