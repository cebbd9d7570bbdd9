/*
 * Builds NF-e requests as XML text, sends them through ComunicacaoPFSOA and turns the replies into
 * invoice records and user messages. EmitirNotaFiscalEletronica checks the customer and the CFOP
 * rules, builds the issuing XML with gerarXMLEmissaoNotaFiscalEletronica, sends it, copies the
 * Identificacao reply into a new NFModelo1 and, if asked, links it to the sale.
 * RealizarOperacaoNFe sends a get, cancel or print request built by GerarXmlOperacaoNFE, reads the
 * Nf reply into text and may update and save the invoice's status. The two
 * ValidarClientePreparadoNotaFiscalEletronica overloads run before a sale and may switch the
 * shared DocumentoFiscal.TipoDocumentoFiscalAtual to the default document type when an NF-e cannot
 * be issued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Xml;
using System.IO;
using System.Globalization;
using System.Security;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// All members are static, so the class holds no per-instance state; the state it reads and
    /// changes lives in Sistema, PDV, CacheDados and DocumentoFiscal.
    /// </summary>
    public class NotaFiscalEletronica
    {

        /// <summary>
        /// Realiza as operações de get, cancelar e imprimir Nota Fiscal Eletrônica.
        /// </summary>
        /// <param name="NFe">Objeto de NFe a ser pesquisada</param>
        /// <param name="parametro">get, cancelar, excluir ou imprimir_danfe</param>
        /// <param name="erroRetorno">Flag de erro na execução</param>
        /// <returns>Texto com dados da NFe e status de processamento</returns>
        public static string RealizarOperacaoNFe(NFModelo1 NFe, string parametro, out bool erroRetorno)
        {
            // The request carries only the company, model 55, series and number. The same variable
            // later holds the service reply and then the text returned to the caller.
            string xmlRetorno = GerarXmlOperacaoNFE(NFe.NumeroNf, NFe.NumeroSerie);

            bool excluirNFe = false;
            // "excluir" is not sent to the service as its own operation. It goes out as
            // "cancelar", and excluirNFe records the difference. On success the invoice is then
            // marked Excluida instead of Cancelada, and the caller gets an empty string instead of
            // a summary.
            if (parametro == "excluir")
            {
                parametro = "cancelar";
                excluirNFe = true;
            }

            // parametro is passed as it now stands, so after the mapping above the service never
            // receives "excluir".
            xmlRetorno = ComunicacaoPFSOA.RealizarOperacaoNfe(xmlRetorno, parametro);
            // A null or empty reply ends the call with erroRetorno true and a null result, and no
            // message is shown here. Callers have to report this case themselves.
            if (Util.IsNullOrEmpty(xmlRetorno))
            {
                erroRetorno = true;
                return null;
            }

            // Each of these stays null unless its node is read below. The later blank checks treat
            // null the same as an empty value.
            string status = null;
            string statusString = null;
            string codigoRetorno = null;
            string msgRetorno = null;
            string dataProcessamento = null;
            string numeroProtocolo = null;
            string isEmailEnviado = null;
            string isCancelada = null;
            string numeroProtocoloCancelamento = null;
            // The number is padded to six digits for the messages, so "123" becomes "000123". It
            // does not affect the request sent above.
            string numeroNfe = Util.ToInt32(NFe.NumeroNf).ToString("000000");

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlRetorno);

                //Verifica se retorno não é uma exceção
                if (doc.ChildNodes[1].Name == "Exception")
                {
                    // The reason is taken from the Message attribute of the root element and
                    // placed after a heading chosen by the operation.
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(doc.DocumentElement.Attributes["Message"].InnerText);

                    string msgErro = string.Empty;
                    // For any operation other than the three named here, msgErro stays empty and
                    // only the reason is returned.
                    if (parametro == "get")
                        msgErro = "Não foi possível consultar a NF-e.\r\n\r\nMotivo:\n";
                    else if (parametro == "cancelar")
                        msgErro = "Não foi possível " + (excluirNFe ? "excluir" : "cancelar") + " a NF-e.\r\n\r\nMotivo:\n";
                    else if (parametro == "imprimir_danfe")
                        msgErro = "Não foi imprimir a NF-e.\r\n\r\nMotivo:\n";

                    // This failure path returns text instead of null, so callers must read
                    // erroRetorno, not test the result for null, to detect a failed operation.
                    erroRetorno = true;
                    return msgErro + sb.ToString();
                }

                // These seven child nodes must exist under the Nf root. If one is missing, the
                // indexer gives null and reading InnerText throws, which sends control to the
                // catch below.
                status = doc["Nf"]["Status"].InnerText;
                statusString = doc["Nf"]["Status_string"].InnerText;
                codigoRetorno = doc["Nf"]["Cod_retorno"].InnerText;
                msgRetorno = doc["Nf"]["Msg_retorno"].InnerText;
                dataProcessamento = doc["Nf"]["Dat_processamento"].InnerText;
                numeroProtocolo = doc["Nf"]["Num_protocolo"].InnerText;
                isEmailEnviado = doc["Nf"]["Is_email_enviado"].InnerText;

                // Is_cancelada and Num_protocolo_cancelamento are optional, so they are looked up
                // with null checks and do not throw when absent.
                XmlNode isCanceladaExiste = doc["Nf"].SelectSingleNode("Is_cancelada");
                if (isCanceladaExiste != null)
                    isCancelada = isCanceladaExiste.InnerText;

                XmlNode protocoloCancelamentoExiste = doc["Nf"].SelectSingleNode("Num_protocolo_cancelamento");
                if (protocoloCancelamentoExiste != null)
                    numeroProtocoloCancelamento = protocoloCancelamentoExiste.InnerText;
            }
            catch (Exception ex)
            {
                // A parse error or a missing node is logged together with the raw reply, and the
                // user sees a generic message. The call returns null with erroRetorno true, and
                // the invoice is neither changed nor saved on this path.
                string msgErro = Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.Erro, "ERRO na NF-e (método " + parametro + "): " + msgErro);
                Util.GerarLog(TiposLog.Erro, "XML retornado NF-e: " + xmlRetorno);
                erroRetorno = true;

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Houve uma falha na operação com NF-e. Se o problema persistir, entre em contato com o suporte técnico.", TiposMensagem.Erro);

                return null;
            }

            // These lines are shared by the get, cancel and print summaries. Each pair line is
            // added when at least one of its two parts is non-blank, so "Status: 2 - " can appear
            // with an empty description.
            List<string> listaInformacoes = new List<string>();
            if (!Util.IsNullOrTrimEmpty(status) || !Util.IsNullOrTrimEmpty(statusString))
                listaInformacoes.Add(string.Format("Status: {0} - {1}", status, statusString));

            if (!Util.IsNullOrTrimEmpty(codigoRetorno) || !Util.IsNullOrTrimEmpty(msgRetorno))
                listaInformacoes.Add(string.Format("Retorno: {0} - {1}", codigoRetorno, msgRetorno));

            DateTime dateTimeProcessamento;
            // Only a value in the exact "yyyy-MM-dd HH:mm:ss" form is shown, reformatted day
            // first. A null or differently shaped value fails the parse, and the line is left out
            // without an error.
            if (DateTime.TryParseExact(dataProcessamento, "yyyy-MM-dd HH:mm:ss", null, DateTimeStyles.NoCurrentDateDefault, out dateTimeProcessamento))
                listaInformacoes.Add("Processada em: " + dateTimeProcessamento.ToString("dd/MM/yyyy HH:mm:ss"));

            if (!Util.IsNullOrTrimEmpty(numeroProtocolo))
                listaInformacoes.Add("Protocolo: " + numeroProtocolo);

            // Any value other than "-1" is reported as pending, so every summary ends its common
            // block with an e-mail line.
            if (isEmailEnviado == "-1")
                listaInformacoes.Add("Status do envio do e-mail: enviado com sucesso");
            else
                listaInformacoes.Add("Status do envio do e-mail: pendente");

            // A parametro that matches no case leaves xmlRetorno holding the raw service reply,
            // which is then returned with erroRetorno false.
            switch (parametro)
            {
                case "get":
                    StringBuilder sbRetonoGET = new StringBuilder();
                    // The get summary lists the common lines and then the cancellation protocol,
                    // if the reply had one.
                    sbRetonoGET.AppendLine("Veja o status de processamento da NF " + numeroNfe);

                    foreach (string line in listaInformacoes)
                        sbRetonoGET.AppendLine(line);

                    if (!Util.IsNullOrTrimEmpty(numeroProtocoloCancelamento))
                        sbRetonoGET.AppendLine("Protocolo cancelamento: " + numeroProtocoloCancelamento);

                    // Despite its name, this flag marks either a status change or a change to
                    // Cancelada, and both lead to the single save below.
                    bool atualizarNFCanceladaBD = false;

                    //Atualiza status
                    if (Util.ToInt32(codigoRetorno) >= 0 && Enum.IsDefined(typeof(StatusNfPfWin), Util.ToInt32(status)))
                    {
                        StatusNfPfWin statusNFeNovo = (StatusNfPfWin)Util.ToInt32(status);

                        if (statusNFeNovo != NFe.StatusPFWin)
                        {
                            NFe.StatusPFWin = statusNFeNovo;
                            atualizarNFCanceladaBD = true;
                        }
                    }

                    //Atualiza cancelamento
                    if (isCancelada == "-1" && NFe.Situacao != SituacoesNotaFiscal.Cancelada)
                    {
                        NFe.Situacao = SituacoesNotaFiscal.Cancelada;
                        atualizarNFCanceladaBD = true;
                    }

                    // At most one save happens even when both the status and the situation
                    // changed, and none happens when nothing differs.
                    if (atualizarNFCanceladaBD)
                        DAO.Salvar(NFe);

                    xmlRetorno = sbRetonoGET.ToString();
                    break;

                case "cancelar":
                    // On the excluir path the invoice is marked Excluida and saved without looking
                    // at codigoRetorno, and the empty string tells the caller there is no summary
                    // to show.
                    if (excluirNFe)
                    {
                        xmlRetorno = string.Empty;
                        NFe.Situacao = SituacoesNotaFiscal.Excluida;
                        DAO.Salvar(NFe);
                    }
                    else
                    {
                        StringBuilder sbRetonoCANCEL = new StringBuilder();
                        // The success heading and details are built before the return code is
                        // checked below.
                        sbRetonoCANCEL.AppendLine(string.Format("Atenção! NF {0} cancelada com sucesso", numeroNfe));

                        foreach (string line in listaInformacoes)
                            sbRetonoCANCEL.AppendLine(line);

                        if (!Util.IsNullOrTrimEmpty(numeroProtocoloCancelamento))
                            sbRetonoCANCEL.AppendLine("Protocolo cancelamento: " + numeroProtocoloCancelamento);

                        xmlRetorno = sbRetonoCANCEL.ToString();

                        // The invoice is marked as cancelled only after a reply that was not an
                        // Exception, parsed without error and carries a non-negative return code.
                        if (Util.ToInt32(codigoRetorno) >= 0)
                        {
                            NFe.Situacao = SituacoesNotaFiscal.Cancelada;

                            DAO.Salvar(NFe);
                        }
                    }
                    break;

                // A print request only produces a summary. The invoice is not changed or saved
                // here.
                case "imprimir_danfe":
                    StringBuilder sbRetonoIMPRIMIR = new StringBuilder();
                    sbRetonoIMPRIMIR.AppendLine(string.Format("Solicitação de reimpressão enviada para NF {0}", numeroNfe));

                    foreach (string line in listaInformacoes)
                        sbRetonoIMPRIMIR.AppendLine(line);

                    xmlRetorno = sbRetonoIMPRIMIR.ToString();
                    break;
            }

            // Every path that reaches this point reports success, including an unrecognized
            // operation.
            erroRetorno = false;

            return xmlRetorno;
        }

        /// <summary>
        /// Builds the tag-based issuing request by string concatenation, with sections in this
        /// order: Ecf_Consumidor (saved sales only), Identificacao, Destinatario, Transportador,
        /// Items and Outras_informacoes. Through cfopNf it also hands back the CFOP of the first
        /// active item, but only when the caller passes 0. It reads shared settings from Sistema,
        /// PDV, CacheDados and LeituraPerfis.
        /// </summary>
        private static string gerarXMLEmissaoNotaFiscalEletronica(Melnorel.RenlaZa.Data.Venda vendaEfetuada, string cfopEspecial, ref int cfopNf)
        {
            // This is true when the sale already has a CF-e-SAT or ECF coupon, or an NFC-e while
            // NFCe.PermiteAcobertarNFCe allows it. It decides whether the origin document is
            // referenced, and it is also passed to the per-item CFOP lookup.
            bool permiteEmitirNFe = (vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT ||
                                                vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal ||
                                                (vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe && NFCe.PermiteAcobertarNFCe));

            StringBuilder gerarXMLRetorno = new StringBuilder();

            gerarXMLRetorno.AppendLine("<?xml version='1.0' encoding='utf-8'?>");
            gerarXMLRetorno.AppendLine("<Nf tipo='tags' versao='1.0'>");

            // A sale with Id 0 or less gets no Ecf_Consumidor block at all.
            if (vendaEfetuada.Id > 0)
            {
                gerarXMLRetorno.AppendLine("   <Ecf_Consumidor>");
                gerarXMLRetorno.AppendLine("       <Empresa_id>" + Sistema.IdEmpresa + "</Empresa_id>");
                gerarXMLRetorno.AppendLine("       <Pdv_ID>" + Sistema.NumeroTerminal + "</Pdv_ID>");
                gerarXMLRetorno.AppendLine("       <CFWin_ID>" + vendaEfetuada.Id + "</CFWin_ID>");
                gerarXMLRetorno.AppendLine("       <Data_Movimento>" + Sistema.UltimoCaixa.DataMovimento.ToString("yyyy-MM-dd") + "</Data_Movimento>");

                if (permiteEmitirNFe)
                {
                    string modeloOrigem = null;
                    string chaveOrigem = null;
                    string numeroEcfOrigem = null;
                    string numeroCooOrigem = null;

                    // Only one of these branches runs. A key-based origin (CF-e-SAT or NFC-e) and
                    // an ECF/COO origin are therefore never both filled in, and a missing key or a
                    // COO of zero leaves all of them null.
                    if (vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT)
                    {
                        Melnorel.RenlaZa.Data.CFeSAT cfeSat = vendaEfetuada.DocumentoFiscal as Melnorel.RenlaZa.Data.CFeSAT;
                        if (cfeSat != null && !Util.IsNullOrTrimEmpty(cfeSat.ChaveAcessoVenda))
                        {
                            modeloOrigem = "59";
                            chaveOrigem = cfeSat.ChaveAcessoVenda;
                        }
                    }
                    else if (vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                    {
                        Melnorel.RenlaZa.Data.NFCe nfce = vendaEfetuada.DocumentoFiscal as Melnorel.RenlaZa.Data.NFCe;
                        if (nfce != null && !Util.IsNullOrTrimEmpty(nfce.ChaveAcesso))
                        {
                            modeloOrigem = "65";
                            chaveOrigem = nfce.ChaveAcesso;
                        }
                    }
                    else if (vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal)
                    {
                        Melnorel.RenlaZa.Data.CupomFiscal cf = vendaEfetuada.DocumentoFiscal as Melnorel.RenlaZa.Data.CupomFiscal;
                        if (cf != null && cf.ContadorOrdemOperacao > 0)
                        {
                            modeloOrigem = "2D";
                            // The ECF number is padded to three digits ("000" when there is no
                            // ECF) and the COO to six, so a COO of 42 becomes "000042".
                            numeroEcfOrigem = (cf.ECF == null) ? "000" : cf.ECF.NumeroECF.ToString("000");
                            numeroCooOrigem = cf.ContadorOrdemOperacao.ToString("000000");
                        }
                    }

                    // A key is written in preference to ECF data. When neither was found, the
                    // block closes with only the four identifier tags.
                    if (chaveOrigem != null)
                    {
                        // Spaces are removed first. A key still longer than 44 characters keeps
                        // its last 44, so a 46-character value loses its first two characters.
                        chaveOrigem = chaveOrigem.Replace(" ", "");
                        if (chaveOrigem.Length > 44)
                            chaveOrigem = chaveOrigem.Substring(chaveOrigem.Length - 44, 44);

                        gerarXMLRetorno.AppendLine(string.Format("       <Modelo>{0}</Modelo>", modeloOrigem));
                        gerarXMLRetorno.AppendLine(string.Format("       <Chave_Acesso>{0}</Chave_Acesso>", chaveOrigem));
                    }
                    else if (numeroCooOrigem != null)
                    {
                        gerarXMLRetorno.AppendLine(string.Format("       <Modelo>{0}</Modelo>", modeloOrigem));
                        gerarXMLRetorno.AppendLine(string.Format("       <Num_ECF>{0}</Num_ECF>", numeroEcfOrigem));
                        gerarXMLRetorno.AppendLine(string.Format("       <Num_COO>{0}</Num_COO>", numeroCooOrigem));
                    }
                }
                gerarXMLRetorno.AppendLine("   </Ecf_Consumidor>");
            }

            gerarXMLRetorno.AppendLine("   <Identificacao>");
            gerarXMLRetorno.AppendLine("       <Empresa_id>" + Sistema.IdEmpresa + "</Empresa_id>");
            // The emission date is today's local date, while Data_Movimento above comes from the
            // last cash register.
            gerarXMLRetorno.AppendLine("       <Dat_emissao>" + DateTime.Today.ToString("yyyy-MM-dd") + "</Dat_emissao>");

            // Whether any payment is "nota a prazo" decides below whether a due date is written
            // and the value of Forma_pagamento.
            bool notaPrazo = PDV.ContemPagamentoNotaPrazo(vendaEfetuada.Pagamentos.ToList<Pagamento>());

            if (notaPrazo)
            {
                DateTime dataFechamento = DateTime.MinValue;
                // The first payment of the NotaPrazo class supplies the closing date. Its
                // DetalhePgtoNotaPrazo and Requisicao are read without null checks, so such a
                // payment must have both.
                foreach (Pagamento p in vendaEfetuada.Pagamentos)
                {
                    if (p.FormaPagamento.Classe == ClassesFormaPagamento.NotaPrazo)
                    {
                        dataFechamento = p.DetalhePgtoNotaPrazo.Requisicao.DataFechamento;
                        break;
                    }
                }

                // When no closing date was set, no Dat_vencimento tag is written.
                if (dataFechamento > DateTime.MinValue)
                {
                    int diasNotaPrazo = 0;
                    // Extra days come from customer parameter 6, and only for a registered
                    // customer who is not a preferential consumer. Otherwise the due date equals
                    // the closing date. With a parameter of 30, the due date is 30 days after the
                    // closing date.
                    if (vendaEfetuada.Cliente != null && vendaEfetuada.Cliente.Id > 0 && !(vendaEfetuada.Cliente as Cliente).ValidarClientePreferencialConsumidor())
                    {
                        diasNotaPrazo = Util.ToInt32(vendaEfetuada.Cliente.LerParametro(6));
                    }

                    DateTime dataVencimento = dataFechamento.AddDays(diasNotaPrazo);

                    gerarXMLRetorno.AppendLine("       <Dat_vencimento>" + dataVencimento.ToString("yyyy-MM-dd") + "</Dat_vencimento>");
                }
            }
            gerarXMLRetorno.AppendLine("       <Pdv_id>" + vendaEfetuada.Caixa.PDV.Id + "</Pdv_id>");

            string natOper;
            // Losses and own-consumption operations use the configured nature id. Otherwise ECF
            // and CF-e-SAT sales send "2" and every other document type sends "1".
            if (PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
                natOper = Sistema.IDNaturezaOperacaoPerdaOuConsumoProprio.ToString();
            else
                natOper = vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal || vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT ? "2" : "1";
            gerarXMLRetorno.AppendLine("       <Natureza_operacao_id>" + natOper + "</Natureza_operacao_id>");

            bool saidaOperacao = true;
            // The operation is an exit (S) unless the caller's CFOP starts with 1, 2 or 3. For
            // example, "1102" gives E and "5102" gives S. The default CFOPs chosen later do not
            // take part in this test.
            if (!Util.IsNullOrTrimEmpty(cfopEspecial))
            {
                if (cfopEspecial.StartsWith("1") || cfopEspecial.StartsWith("2") || cfopEspecial.StartsWith("3"))
                {
                    saidaOperacao = false;
                }
            }
            gerarXMLRetorno.AppendLine(string.Format("       <Tipo>{0}</Tipo>", saidaOperacao ? "S" : "E"));

            // "2" is sent when a term payment exists, "1" otherwise.
            gerarXMLRetorno.AppendLine("       <Forma_pagamento>" + (notaPrazo ? "2" : "1") + "</Forma_pagamento>");

            gerarXMLRetorno.AppendLine("       <Modelo>55</Modelo>");
            gerarXMLRetorno.AppendLine("   </Identificacao>");

            // The UF is used further down only as a flag: whether it is non-empty is passed to the
            // CFOP lookup of each item.
            string ufDestinatario = Fiscal.ObterUFClienteVenda(vendaEfetuada);
            gerarXMLRetorno.AppendLine("   <Destinatario>");
            // A registered, non-preferential customer is sent by code only. A walk-in customer is
            // sent in full, and a sale with neither gets an empty Destinatario element.
            if (vendaEfetuada.Cliente != null && vendaEfetuada.Cliente.Id > 0 && !(vendaEfetuada.Cliente as Cliente).ValidarClientePreferencialConsumidor())
            {
                gerarXMLRetorno.AppendLine("       <Codigo>" + vendaEfetuada.Cliente.Codigo + "</Codigo>");
            }
            else if (vendaEfetuada.ClienteAvulso != null)
            {
                // A blank name is replaced by "AO CONSUMIDOR". Otherwise accents are removed, the
                // name goes through SubstringEx with 40 and is escaped for XML.
                if (Util.IsNullOrTrimEmpty(vendaEfetuada.ClienteAvulso.Nome))
                {
                    gerarXMLRetorno.AppendLine("       <Nome>AO CONSUMIDOR</Nome>");
                }
                else
                {
                    gerarXMLRetorno.AppendLine("       <Nome>" + SecurityElement.Escape(Util.SubstringEx(Util.RemoverAcentos(vendaEfetuada.ClienteAvulso.Nome), 40)) + "</Nome>");
                }
                gerarXMLRetorno.AppendLine("       <Num_cpf_cnpj>" + Util.ObterApenasNumeros(vendaEfetuada.ClienteAvulso.NumeroCPFCNPJ) + "</Num_cpf_cnpj>");
                // The RG/IE number is kept to letters and digits. It is sent for a valid CNPJ
                // unless it reads "ISENTO" in any case. For a valid CPF it is sent only when it
                // starts with "P" and contains at least one digit. In every other case it is left
                // out.
                if (vendaEfetuada.ClienteAvulso.NumeroRGIE != null)
                {
                    string rgInscEstadual = Util.ObterApenasLetrasENumeros(vendaEfetuada.ClienteAvulso.NumeroRGIE.Trim());
                    if (!Util.IsNullOrTrimEmpty(rgInscEstadual))
                    {
                        if (Util.CNPJValido(vendaEfetuada.ClienteAvulso.NumeroCPFCNPJ))
                        {
                            if (rgInscEstadual.ToUpper() != "ISENTO")
                            {
                                gerarXMLRetorno.AppendLine("       <Num_rg_ie>" + Util.RemoverAcentos(rgInscEstadual) + "</Num_rg_ie>");
                            }
                        }
                        else if (Util.CPFValido(vendaEfetuada.ClienteAvulso.NumeroCPFCNPJ))
                        {
                            if (rgInscEstadual.ToUpper().StartsWith("P") && Util.ObterApenasNumeros(rgInscEstadual).Length > 0)
                            {
                                gerarXMLRetorno.AppendLine("       <Num_rg_ie>" + rgInscEstadual + "</Num_rg_ie>");
                            }
                        }
                    }
                }
                // The ICMS contributor flag is written as 1 or 0.
                gerarXMLRetorno.AppendLine(string.Format("       <IsContribuinte>{0}</IsContribuinte>", vendaEfetuada.ClienteAvulso.ContribuinteICMS ? 1 : 0));
                gerarXMLRetorno.AppendLine("       <Endereco>");
                gerarXMLRetorno.AppendLine("           <Logradouro>" + SecurityElement.Escape(Util.SubstringEx(Util.RemoverAcentos(vendaEfetuada.ClienteAvulso.Logradouro), 40)) + "</Logradouro>");

                string numeroClienteAvulso = Util.RemoverAcentos(vendaEfetuada.ClienteAvulso.Numero);
                // A blank number, or one that converts to zero or less, becomes "S/N". A shorter
                // number is left-padded to three characters, so "7" becomes "007".
                if (Util.IsNullOrTrimEmpty(numeroClienteAvulso) || Util.ToInt32(numeroClienteAvulso) <= 0)
                {
                    numeroClienteAvulso = "S/N";
                }
                else if (numeroClienteAvulso.Length < 3)
                {
                    numeroClienteAvulso = numeroClienteAvulso.PadLeft(3, '0');
                }
                gerarXMLRetorno.AppendLine("           <Numero>" + SecurityElement.Escape(numeroClienteAvulso) + "</Numero>");
                if (!Util.IsNullOrEmpty(vendaEfetuada.ClienteAvulso.Complemento))
                {
                    gerarXMLRetorno.AppendLine("           <Complemento>" + SecurityElement.Escape(Util.RemoverAcentos(vendaEfetuada.ClienteAvulso.Complemento)) + "</Complemento>");
                }
                gerarXMLRetorno.AppendLine("           <Bairro>" + SecurityElement.Escape(Util.RemoverAcentos(vendaEfetuada.ClienteAvulso.Bairro)) + "</Bairro>");
                // Cidade is read without a null check. ValidarDadosClienteEmissaoNFe rejects
                // walk-in customers without a city, and it is run before this method by
                // EmitirNotaFiscalEletronica.
                gerarXMLRetorno.AppendLine("           <Cidade_id>" + vendaEfetuada.ClienteAvulso.Cidade.Id + "</Cidade_id>");
                gerarXMLRetorno.AppendLine("           <CEP>" + vendaEfetuada.ClienteAvulso.CEP + "</CEP>");
                gerarXMLRetorno.AppendLine("           <Telefone>" + Util.ObterApenasNumeros(vendaEfetuada.ClienteAvulso.NumeroTelefone1) + "</Telefone>");
                gerarXMLRetorno.AppendLine("       </Endereco>");
                // A null e-mail becomes an empty Emails element instead of throwing.
                gerarXMLRetorno.AppendLine("       <Emails>" + SecurityElement.Escape(Util.RemoverAcentos(vendaEfetuada.ClienteAvulso.Email ?? String.Empty)) + "</Emails>");
            }
            gerarXMLRetorno.AppendLine("   </Destinatario>");
            gerarXMLRetorno.AppendLine("   <Transportador>");
            // The freight responsibility is fixed at "2" and no carrier data is sent.
            string freteConta = "2";
            gerarXMLRetorno.AppendLine("       <Frete_por_conta>" + freteConta + "</Frete_por_conta>");
            gerarXMLRetorno.AppendLine("   </Transportador>");
            gerarXMLRetorno.AppendLine("   <Items>");

            Funcionario atendente = null;

            // These sums collect the items subject to tax substitution. They later decide whether
            // the ST note is added to the additional data.
            double baseCalculoSt = 0d;
            double valorIcmsSt = 0d;

            // When the caller gave no CFOP, loss and own-consumption operations use "5927" and
            // sales accepted by VerificarNFeCFOP5922 use "5922". Either value then applies to
            // every item.
            if (Util.IsNullOrTrimEmpty(cfopEspecial))
            {
                if (PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
                {
                    cfopEspecial = "5927";
                }
                else if (DocumentoFiscal.VerificarNFeCFOP5922(vendaEfetuada))
                {
                    cfopEspecial = "5922";
                }
            }

            foreach (ItemVenda item in vendaEfetuada.Itens)
            {
                // Inactive items are skipped entirely and do not count towards the CFOP, the ST
                // totals or the attendant.
                if (item.Situacao == SituacoesItemVenda.Ativo)
                {
                    // The attendant is the first non-null attendant among the active items, and it
                    // is written into the additional data.
                    if (atendente == null)
                        atendente = item.Atendente;

                    gerarXMLRetorno.AppendLine("           <Item>");

                    bool calcularTributacao = false;
                    // Fuel items always count for ST. Products count only when their CT is 2. An
                    // item that has neither gets an Item element without Tipo, Codigo or CT.
                    if (item.Combustivel != null)
                    {
                        calcularTributacao = true;
                        gerarXMLRetorno.AppendLine("               <Tipo>C</Tipo>");
                        gerarXMLRetorno.AppendLine("               <Codigo>" + item.Combustivel.Id + "</Codigo>");
                        gerarXMLRetorno.AppendLine("               <CT>" + item.Combustivel.CT + "</CT>");
                    }
                    else if (item.Produto != null)
                    {
                        calcularTributacao = item.Produto.CT == 2;
                        gerarXMLRetorno.AppendLine("               <Tipo>P</Tipo>");
                        gerarXMLRetorno.AppendLine("               <Codigo>" + item.Produto.Id + "</Codigo>");
                        gerarXMLRetorno.AppendLine("               <CT>" + item.Produto.CT + "</CT>");
                    }

                    if (calcularTributacao)
                    {
                        // The sums are rounded to two decimals after each addition. An item of
                        // 100.00 at 18 percent adds 100.00 to the base and 18.00 to the ST value.
                        baseCalculoSt = Math.Round(baseCalculoSt + item.ValorTotal, 2);
                        valorIcmsSt = Math.Round(valorIcmsSt + item.ValorTotal * (item.PercentualImposto / 100d), 2);
                    }

                    gerarXMLRetorno.AppendLine("               <Is_lubrificante>" + (item.Produto != null && item.Produto.ProdutoNivel1 != null && item.Produto.ProdutoNivel1.Lubrificante ? "1" : "0") + "</Is_lubrificante>");

                    gerarXMLRetorno.AppendLine("               <Tipo_venda_id>1</Tipo_venda_id>");

                    string cfopItem;
                    if (Util.IsNullOrTrimEmpty(cfopEspecial))
                    {
                        // Without a CFOP that applies to every item, each item's CFOP comes from
                        // Fiscal.ObterCFOPItemVenda, using whether the destination has a UF and
                        // whether an origin document is referenced.
                        cfopItem = Fiscal.ObterCFOPItemVenda(item, !Util.IsNullOrTrimEmpty(ufDestinatario), permiteEmitirNFe, false);
                    }
                    else
                    {
                        cfopItem = cfopEspecial;
                    }
                    gerarXMLRetorno.AppendLine("               <CFOP>" + cfopItem + "</CFOP>");
                    // cfopNf is set only once, from the first active item, and only if the caller
                    // passed 0. int.Parse throws when that CFOP is not numeric.
                    if (cfopNf == 0)
                    {
                        cfopNf = int.Parse(cfopItem);
                    }

                    // Fuel unit prices keep three decimals and others two, so 100.00 over 30 units
                    // gives 3.333 for fuel and 3.33 for a product.
                    int decimaisValorUnitario = (item.Combustivel != null && item.Combustivel.Id > 0) ? 3 : 2;
                    double valorUnitario = Math.Round(item.ValorTotal / item.Quantidade, decimaisValorUnitario);

                    gerarXMLRetorno.AppendLine("               <Qtde>" + item.Quantidade + "</Qtde>");
                    gerarXMLRetorno.AppendLine("               <Prc_unitario>" + valorUnitario + "</Prc_unitario>");
                    gerarXMLRetorno.AppendLine("               <Val_total>" + item.ValorTotal + "</Val_total>");
                    gerarXMLRetorno.AppendLine("               <Per_icms>" + item.PercentualImposto + "</Per_icms>");
                    gerarXMLRetorno.AppendLine("               <Per_reducao_icms>" + (item.Produto != null ? item.Produto.PercentualReducaoICMS.GetValueOrDefault() : 0d) + "</Per_reducao_icms>");

                    // Pump data is sent only for items tied to an automated fill. Bico and Tanque
                    // must then be present, and a missing pump gives an empty Bomba tag.
                    if (item.AbastecimentoAutomacao != null && item.AbastecimentoAutomacao.Id > 0)
                    {
                        gerarXMLRetorno.AppendLine("               <DadosAbastecimento>");
                        gerarXMLRetorno.AppendLine("                   <Bico>" + item.Bico.Id + "</Bico>");
                        gerarXMLRetorno.AppendLine("                   <Bomba>" + ((item.Bico.Bomba == null || item.Bico.Bomba.Id <= 0) ? string.Empty : item.Bico.Bomba.Id.ToString()) + "</Bomba>");
                        gerarXMLRetorno.AppendLine("                   <Tanque>" + item.Bico.Tanque.Id + "</Tanque>");
                        gerarXMLRetorno.AppendLine("                   <EncerranteInicial>" + item.AbastecimentoAutomacao.EncerranteInicial.ToString("0.000") + "</EncerranteInicial>");
                        gerarXMLRetorno.AppendLine("                   <EncerranteFinal>" + item.AbastecimentoAutomacao.EncerranteFinal.ToString("0.000") + "</EncerranteFinal>");
                        gerarXMLRetorno.AppendLine("               </DadosAbastecimento>");
                    }

                    gerarXMLRetorno.AppendLine("           </Item>");
                }
            }
            gerarXMLRetorno.AppendLine("   </Items>");

            //Montagem observações
            StringBuilder observacaoAdicional = new StringBuilder();

            // The MD5 part is added only when configured. Without it the text begins with the
            // space before "PDV:".
            if (!Util.IsNullOrTrimEmpty(Sistema.CodigoMD5ListaArquivosAutenticados))
            {
                observacaoAdicional.Append("MD5:" + Sistema.CodigoMD5ListaArquivosAutenticados);
            }

            observacaoAdicional.Append(" PDV:" + vendaEfetuada.Caixa.PDV.Id);
            observacaoAdicional.Append(" - TURNO:" + vendaEfetuada.Caixa.Turno);

            if (atendente != null)
            {
                observacaoAdicional.Append(" - ATENDENTE:" + atendente.Codigo + "-" + Util.RemoverAcentos(Util.SubstringEx(atendente.Nome, 25)));
            }

            // The generation time uses the local clock, read twice, once for the date and once for
            // the time.
            observacaoAdicional.Append(" (gerado pelo PDV em " + DateTime.Now.ToString("dd-MM-yyyy") + " as " + DateTime.Now.ToString("HH:mm:ss") + Util.RemoverAcentos(")\r"));

            //Operador de Caixa
            string exibirOperador = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExibirOperadorAtualCajaEmNFeCFe);
            // Only the profile value "s" adds the cash operator line.
            if (exibirOperador == "s")
            {
                Funcionario opCaixa = vendaEfetuada.Caixa.ResponsavelAtual;
                // A missing operator on the sale's cash register is looked up again on the
                // register loaded from the database. The employee record is then loaded when the
                // code or the name is missing. The line is written only when both are finally
                // present.
                if (opCaixa == null || opCaixa.Id <= 0)
                    opCaixa = DAO.RecuperarUnico<Caixa>(vendaEfetuada.Caixa.Id).ResponsavelAtual;

                //Recupera dados no cadastro quando não estão presentes na venda
                if (opCaixa != null && opCaixa.Id > 0)
                {
                    if (opCaixa.Codigo <= 0 || Util.IsNullOrTrimEmpty(opCaixa.Nome))
                    {
                        opCaixa = DAO.RecuperarUnico<Funcionario>(opCaixa.Id);
                    }
                }

                if (opCaixa != null && opCaixa.Codigo > 0 && !Util.IsNullOrTrimEmpty(opCaixa.Nome))
                {
                    observacaoAdicional.Append("OPERADOR CAIXA:" + opCaixa.Codigo + "-" + Util.RemoverAcentos(Util.SubstringEx(opCaixa.Nome, 25)) + "\r");
                }
            }

            // Sales on account get only the SP decree line, and only when the registered state is
            // SP. Other sales reference the covering document: an ECF coupon if the sale has an
            // ECF, otherwise a CF-e-SAT, otherwise an NFC-e when NFCe.PermiteAcobertarNFCe allows
            // it.
            if (vendaEfetuada.TipoVenda == TiposVenda.Conta)
            {
                if (CacheDados.UFRegistroCliente == "SP")
                {
                    observacaoAdicional.Append(Util.RemoverAcentos("Nota Fiscal emitida nos termos do decreto 61.720/2015 (SP)\r"));
                }
            }
            else
            {
                if (vendaEfetuada.ECF != null && vendaEfetuada.ECF.Id > 0)
                {
                    observacaoAdicional.Append("Nota Fiscal acobertada pelo cupom fiscal ECF:" + vendaEfetuada.ECF.NumeroECF.ToString("000") + " COO:" + vendaEfetuada.NumeroCOO.ToString("000000") + Util.RemoverAcentos("\r"));
                }
                else
                {
                    if (vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT)
                    {
                        observacaoAdicional.Append("Nota Fiscal acobertada pelo CF-e-SAT:" + vendaEfetuada.DocumentoFiscal.NumeroIdentificacaoDocumento.ToString("000000") + Util.RemoverAcentos("\r"));
                    }
                    else
                    {
                        if (vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe && NFCe.PermiteAcobertarNFCe)
                        {
                            // The NFC-e reference combines this terminal's PDV id padded to three
                            // digits with the document number padded to nine.
                            observacaoAdicional.Append("Nota Fiscal acobertada pela NFC-e:" + Sistema.PDV.Id.ToString("000") + "-" + vendaEfetuada.DocumentoFiscal.NumeroIdentificacaoDocumento.ToString("000000000") + Util.RemoverAcentos("\r"));
                        }
                    }
                }
            }

            // The vehicle and holder details are joined into one line, and blank parts are
            // dropped. A plate with 1500 km gives "PLACA: <plate> KM: 1500". Nothing is appended
            // when every part is blank.
            string dadosCliente = string.Empty;

            // Estacionamento: incluir no corpo da NFe a PLACA, KM e dados Cliente Conveniado
            dadosCliente += (Util.IsNullOrTrimEmpty(Util.ObterApenasLetrasENumeros(vendaEfetuada.PlacaVeiculo)) ? "" : "PLACA: " + Util.RemoverAcentos(vendaEfetuada.PlacaVeiculo));
            dadosCliente += (vendaEfetuada.Kilometragem > 0 ? " KM: " + vendaEfetuada.Kilometragem.ToString() : "");
            dadosCliente += (Util.IsNullOrTrimEmpty(vendaEfetuada.MarcaVeiculo) ? "" : " MARCA: " + Util.RemoverAcentos(vendaEfetuada.MarcaVeiculo));
            dadosCliente += (Util.IsNullOrTrimEmpty(vendaEfetuada.Motorista) ? "" : " USUARIO: " + Util.RemoverAcentos(vendaEfetuada.Motorista));
            dadosCliente += (vendaEfetuada.Conveniado != null && vendaEfetuada.Conveniado.Id > 0 ? (" CONV: " + Util.RemoverAcentos(vendaEfetuada.Conveniado.Nome)) : "");
            dadosCliente += (Util.IsNullOrTrimEmpty(vendaEfetuada.TextoConsumoMedioVeiculo) ? "" : " - " + Util.RemoverAcentos(vendaEfetuada.TextoConsumoMedioVeiculo));

            if (!Util.IsNullOrTrimEmpty(dadosCliente))
                observacaoAdicional.Append(dadosCliente + "\r");

            // Posto Garagem - Incluir prazo do cliente (usar tag de outros clientes)
            // Posto Garagem - Incluir obs configuradas no perfil lógico 43 (usar tag de outros clientes)

            if (notaPrazo && vendaEfetuada.Cliente != null && vendaEfetuada.Cliente.Id > 0 && !(vendaEfetuada.Cliente as Cliente).ValidarClientePreferencialConsumidor())
            {
                if (vendaEfetuada.Cliente.Prazo != null && vendaEfetuada.Cliente.Prazo.Id > 0)
                {
                    observacaoAdicional.Append("TIPO PRAZO: " + Util.RemoverAcentos(vendaEfetuada.Cliente.Prazo.Descricao) + "\r");
                }

                string perfilObsNotaFiscal = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ObservacaoNotaFiscalLateral);
                if (!Util.IsNullOrTrimEmpty(perfilObsNotaFiscal))
                {
                    // The configured text has its accents removed and is split by
                    // DividirTextoEmLinhas with a width of 120, and each line ends with a carriage
                    // return.
                    foreach (string linha in Util.DividirTextoEmLinhas(Util.RemoverAcentos(perfilObsNotaFiscal), 120))
                    {
                        observacaoAdicional.Append(linha + "\r");
                    }
                }

                observacaoAdicional.Append("ASS: _____________________________________________________\r");
                // The customer's name, without accents and trimmed, is printed under the signature
                // line.
                observacaoAdicional.Append("(" + Util.RemoverAcentos(vendaEfetuada.Cliente.Nome).Trim() + ")\r");
            }

            if (baseCalculoSt > 0d)
            {
                // The ST note needs a positive ST base and either the global profile set to "s" or
                // customer parameter 14 set to "s" for a customer who is not a preferential
                // consumer.
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExibirImpostosSubstituicaoTributariaNFeCupom) == "s" ||
                      (vendaEfetuada.Cliente != null && vendaEfetuada.Cliente.LerParametro(14) == "s" && !(vendaEfetuada.Cliente as Cliente).ValidarClientePreferencialConsumidor()))
                {
                    // The optional lead message is upper-cased and placed on its own line before
                    // the fixed ST heading.
                    string mensagemInformativaSt = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MensagemInformativaImpostosSubstituicaoTributariaNFeCupom).ToUpper();
                    if (!Util.IsNullOrTrimEmpty(mensagemInformativaSt))
                    {
                        mensagemInformativaSt = mensagemInformativaSt + "\r";
                    }

                    mensagemInformativaSt = mensagemInformativaSt + "***** Base de Calculo do ICMS retido por ST ******\r";
                    // The "c" format writes both amounts as currency in the current culture.
                    mensagemInformativaSt = mensagemInformativaSt + "Base de Calculo do ICMS ST: " + baseCalculoSt.ToString("c");
                    mensagemInformativaSt = mensagemInformativaSt + " - Valor ICMS ST: " + valorIcmsSt.ToString("c");

                    foreach (string linha in Util.DividirTextoEmLinhas(Util.RemoverAcentos(mensagemInformativaSt), 120))
                    {
                        observacaoAdicional.Append(linha + "\r");
                    }
                }
            }

            gerarXMLRetorno.AppendLine("       <Outras_informacoes>");
            // The whole text has accents removed once more and is escaped before it is placed in
            // the request.
            gerarXMLRetorno.AppendLine("           <Dados_adicionais>" + SecurityElement.Escape(Util.RemoverAcentos(observacaoAdicional.ToString())) + "</Dados_adicionais>");
            gerarXMLRetorno.AppendLine("       </Outras_informacoes>");
            gerarXMLRetorno.AppendLine("   </Nf>");

            return gerarXMLRetorno.ToString();
        }

        /// <summary>
        /// Builds the small request used for the get, cancel and print operations, identified by
        /// company, model 55, series and number. The number and series are inserted as given.
        /// </summary>
        public static string GerarXmlOperacaoNFE(string numeroNFE, string numeroSerie)
        {
            StringBuilder gerarXMLRetorno = new StringBuilder();

            gerarXMLRetorno.AppendLine("<?xml version='1.0' encoding='utf-8'?>");
            gerarXMLRetorno.AppendLine("<Nf>");
            gerarXMLRetorno.AppendLine("   <Empresa_id>" + Sistema.IdEmpresa + "</Empresa_id>");
            gerarXMLRetorno.AppendLine("   <Modelo>55</Modelo>");
            gerarXMLRetorno.AppendLine("   <Num_serie>" + numeroSerie + "</Num_serie>");
            gerarXMLRetorno.AppendLine("   <Num_nf>" + numeroNFE + "</Num_nf>");
            gerarXMLRetorno.AppendLine("</Nf>");

            return gerarXMLRetorno.ToString();
        }

        /// <summary>
        /// Takes either a registered or a walk-in customer. A registered customer needs a main
        /// address whose city has a non-zero id, and that city is then replaced on the passed
        /// object by a fresh copy from the database, which must have a UF. A walk-in customer needs
        /// a name, street, district, city, a positive CEP and an e-mail. Any other object,
        /// including null, passes.
        /// </summary>
        public static bool ValidarDadosClienteEmissaoNFe(object cliente)
        {
            if (cliente is Cliente)
            {
                Cliente cli = (Cliente)cliente;

                if (cli.EnderecoPrincipal == null || cli.EnderecoPrincipal.Cidade == null || cli.EnderecoPrincipal.Cidade.Id == 0)
                    return false;

                //Recupera dados da cidade do banco
                cli.EnderecoPrincipal.Cidade = CidadePais.RecuperarCidadePorId(cli.EnderecoPrincipal.Cidade.Id);
                // The UF is checked on the city just loaded, not on the one the caller set.
                if (Util.IsNullOrEmpty(cli.EnderecoPrincipal.Cidade.UF))
                    return false;
            }

            if (cliente is ClienteAvulso)
            {
                ClienteAvulso cli = (ClienteAvulso)cliente;

                //Validações mínimas para NF-e
                if (Util.IsNullOrTrimEmpty(cli.Nome)
                    || Util.IsNullOrEmpty(cli.Logradouro)
                    || Util.IsNullOrEmpty(cli.Bairro)
                    || cli.Cidade == null
                    || cli.Cidade.Id <= 0
                    || cli.CEP <= 0
                    || Util.IsNullOrTrimEmpty(cli.Email))
                {
                    // A walk-in customer is rejected as soon as one required field is missing.
                    // Nothing is changed on the object.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// This overload uses no special CFOP and links the new invoice to the sale.
        /// </summary>
        public static NFModelo1 EmitirNotaFiscalEletronica(Melnorel.RenlaZa.Data.Venda venda)
        {
            return EmitirNotaFiscalEletronica(venda, null, true);
        }

        /// <summary>
        /// Runs these steps in order: customer check, CFOP conflict check, status display,
        /// closing-date recovery, server time record, invoice setup, XML build, send, reply
        /// parsing, number and duplicate checks, due date and optional link. Failures return null,
        /// and most of them first show a message.
        /// </summary>
        public static NFModelo1 EmitirNotaFiscalEletronica(Melnorel.RenlaZa.Data.Venda venda, string cfopEspecial, bool vincularNFAVenda)
        {
            // Sales without a non-preferential registered customer and without a walk-in customer
            // skip the data check and are issued without recipient data.
            if ((venda.Cliente != null && !(venda.Cliente as Cliente).ValidarClientePreferencialConsumidor()) ||
                venda.ClienteAvulso != null)
            {
                object cliente = null;

                if (venda.Cliente != null && !(venda.Cliente as Cliente).ValidarClientePreferencialConsumidor())
                {
                    cliente = venda.Cliente;
                }
                else if (venda.ClienteAvulso != null)
                {
                    cliente = venda.ClienteAvulso;
                }

                if (!ValidarDadosClienteEmissaoNFe(cliente))
                {
                    // Loss and own-consumption operations use the company as recipient, so the
                    // message names the company's data instead of the customer's.
                    if (PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Os dados da empresa não estão completamente preenchidos no cadastro. Não foi possível emitir a NF-e.", TiposMensagem.Informativa);
                    else
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Os dados do cliente não foram completamente preenchidos. Não foi possível emitir a NF-e.", TiposMensagem.Informativa);

                    return null;
                }
            }

            string acaoParaAjustarCfops;
            // The out text holds the action the user must take, and it is shown as is.
            if (!Fiscal.ValidarRegraCFOPsConflitantesNFe(venda, out acaoParaAjustarCfops))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(acaoParaAjustarCfops, TiposMensagem.Informativa);
                return null;
            }

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Emitindo nota fiscal eletrônica");

            // This runs before the XML is built, and the XML build reads DataFechamento from the
            // term payments.
            Venda.RecuperarDataFechamentoNotaPrazoECartaFrete(venda);
            DateTime dataExec = Sistema.ObterDataHoraAtualServidorFirebird();
            // The server time is stored as general system information, in day-first format.
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.DataUltimaConsultaServidorFirebird, dataExec.ToString("dd/MM/yyyy HH:mm:ss"));

            NFModelo1 NFe = new NFModelo1();
            NFe.EmpresaId = Sistema.IdEmpresa;
            NFe.Valor = venda.ValorTotalLiquido;
            NFe.NumeroPDV = Sistema.NumeroTerminal;

            if (venda.Cliente != null && venda.Cliente.Id > 0 && !(venda.Cliente as Cliente).ValidarClientePreferencialConsumidor())
            {
                NFe.Cliente = venda.Cliente;
                // The recipient document is reduced to digits and passed through SubstringEx with
                // 14. A null number becomes an empty string first.
                NFe.CPF_CNPJ_Destinatario = Util.SubstringEx(Util.ObterApenasNumeros(NFe.Cliente.NumeroCPFCNPJ ?? string.Empty), 14);
            }
            else if (venda.ClienteAvulso != null)
            {
                NFe.CPF_CNPJ_Destinatario = Util.SubstringEx(Util.ObterApenasNumeros(venda.ClienteAvulso.NumeroCPFCNPJ ?? string.Empty), 14);
            }

            string xmlNFe = string.Empty;
            int cfopNf = 0;
            // cfopNf starts at 0, so it comes back holding the CFOP of the first active item.
            xmlNFe = gerarXMLEmissaoNotaFiscalEletronica(venda, cfopEspecial, ref cfopNf);

            string xmlRetorno;
            // In development mode, a sample reply file next to the executable, if present,
            // replaces the real send.
            if (CacheDados.ModoDesenvolvimento && File.Exists(Path.Combine(Util.PastaExecutavel, "Exemplo XML retorno PFSOA.txt")))
            {
                xmlRetorno = File.ReadAllText(Path.Combine(Util.PastaExecutavel, "Exemplo XML retorno PFSOA.txt"));
            }
            else
            {
                xmlRetorno = ComunicacaoPFSOA.EnviarNfe(xmlNFe);
            }

            // The status is hidden before the reply is checked. An empty reply then returns null
            // without any message.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            if (Util.IsNullOrEmpty(xmlRetorno))
                return null;

            bool temErroNaGeracaoDados = false;
            try
            {
                XmlDocument doc = new XmlDocument();
                // The reply must have Identificacao as its root with all six child nodes. A
                // missing node throws, and the catch below turns that into a logged error and a
                // null result.
                doc.LoadXml(xmlRetorno);

                NFe.CFOP = cfopNf;
                NFe.NumeroSerie = doc["Identificacao"]["Num_serie"].InnerText;
                NFe.NumeroNf = doc["Identificacao"]["Num_nf"].InnerText;
                NFe.ChaveAcessoNFe = doc["Identificacao"]["Chave_acesso"].InnerText;
                NFe.NumeroReciboLoteNFe = doc["Identificacao"]["Num_recibo_lote"].InnerText;
                NFe.CodigoNumericoNFe = Util.ToInt32(doc["Identificacao"]["Codigo_numerico"].InnerText);
                NFe.PFWinId = Util.ToInt32(doc["Identificacao"]["Nota_fiscal_id"].InnerText);
                // The emission time uses the local clock, not the server time read above.
                NFe.DataEmissao = DateTime.Now;
            }
            catch (Exception exc)
            {
                string erroLog = "Não foi possível gerar a NF-e.\r\n\r\nDetalhes: " + Util.GetExceptionDetails(exc);
                temErroNaGeracaoDados = true;

                Util.GerarLog(TiposLog.Erro, "ERRO: " + erroLog);
                Util.GerarLog(TiposLog.Erro, "XML NF-e: " + xmlRetorno);

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível obter os dados da NF-e gerada", TiposMensagem.Erro);
            }

            if (temErroNaGeracaoDados)
                return null;

            // A number that converts to zero or less is rejected, and the raw reply is logged.
            if (Util.ToInt64(NFe.NumeroNf) <= 0)
            {
                string erroLog = "Não foi possível gerar a NF-e.\r\n\r\nDetalhes: Não foi recebido um número válido para a NF-e.";

                Util.GerarLog(TiposLog.Erro, "ERRO: " + erroLog);
                Util.GerarLog(TiposLog.Erro, "XML NF-e: " + xmlRetorno);

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível obter o número da NF-e gerada", TiposMensagem.Erro);

                return null;
            }

            // A reply that repeats the number and series of the invoice already linked to the sale
            // is treated as no new invoice.
            if (venda.NotaFiscal != null && venda.NotaFiscal.Id > 0 && venda.NotaFiscal.NumeroNf == NFe.NumeroNf &&
                                                                      venda.NotaFiscal.NumeroSerie == NFe.NumeroSerie)
            {
                string erroLog = "Não foi possível gerar a NF-e.\r\n\r\nDetalhes: Os dados recebidos referem-se à mesma NF-e já existente para a venda.";

                Util.GerarLog(TiposLog.Erro, "ERRO: " + erroLog);
                Util.GerarLog(TiposLog.Erro, "XML NF-e: " + xmlRetorno);

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foram recebidos os dados de uma nova NF-e", TiposMensagem.Erro);

                return null;
            }

            // The due date stored on the invoice is the first term payment's closing date itself,
            // without the customer days that the XML adds.
            foreach (Pagamento p in venda.Pagamentos)
            {
                if (p.DetalhePgtoNotaPrazo != null && p.DetalhePgtoNotaPrazo.Requisicao != null && p.DetalhePgtoNotaPrazo.Requisicao.DataFechamento > DateTime.MinValue)
                {
                    NFe.DataVencimento = p.DetalhePgtoNotaPrazo.Requisicao.DataFechamento;
                    break;
                }
            }

            // Model 55, the avulsa flag and the Valida situation are set only after every check
            // above has passed.
            NFe.Modelo = "55";
            NFe.NotaAvulsa = true;
            NFe.Situacao = SituacoesNotaFiscal.Valida;

            // Without linking, the invoice is returned unsaved, and saving it is left to the
            // caller.
            if (vincularNFAVenda)
                Venda.SalvarNFVinculadaVenda(venda, NFe);

            return NFe;
        }

        public static bool ValidarClientePreparadoNotaFiscalEletronica(Cliente cliente)
        {
            //Só valida se não for consumidor
            if (cliente == null || cliente.Id <= 0)
                return true;

            // This call sets DocumentoFiscal.TipoDocumentoFiscalAtual and the flag that decides
            // between blocking the sale and offering the fallback. If the resulting type is not
            // NF-e, the method returns true.
            bool isFeExceptionCuponsStatusOK;
            DocumentoFiscal.DefinirTipoDocumentoFiscal(cliente, out isFeExceptionCuponsStatusOK);

            if (DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NFe)
            {
                // With NF-e turned off, the sale is blocked when the flag and the special feature
                // are both set. Otherwise the user may choose to continue with the default
                // document type.
                if (!VerificarPermissaoGeracaoNFe())
                {
                    if (isFeExceptionCuponsStatusOK && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.UtilitarioFiscalEmiteOuFeExceptionCuponsComErros))
                    {
                        string msgBloqueioWinFarma = string.Format("ATENÇÃO! A funcionalidade de emissão de NF-e está inativa.\r\nNão será possível emitir a NF-e.\r\n\r\nPor favor, verifique o parâmetro {0}.",
                                                                    Perfil.ObterCodigoUnicoPerfil(PerfisLogicos.EmitirNotaFiscalEletronica));

                        Util.GerarLog(TiposLog.Erro, "Mensagem apresentada ao usuário: " + msgBloqueioWinFarma);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msgBloqueioWinFarma, TiposMensagem.Informativa);
                        // In this overload the blocking paths return false without resetting the
                        // current document type.
                        return false;
                    }
                    else
                    {
                        TiposDocumentoFiscal tipoDocumentoFiscalPadrao = DocumentoFiscal.ObterTipoDocumentoFiscalPadrao();
                        string msgConfirmacaoNFeSimples = string.Format("ATENÇÃO! A funcionalidade de emissão de NF-e está inativa.\r\nNão será possível emitir a NF-e. Verifique o parâmetro {0}.\r\nSe prosseguir com a venda, será emitido um documento fiscal simples ({1}).\r\n\r\nTem certeza que deseja continuar?",
                                                                        Perfil.ObterCodigoUnicoPerfil(PerfisLogicos.EmitirNotaFiscalEletronica), tipoDocumentoFiscalPadrao.GetDescription());

                        Util.GerarLog(TiposLog.Erro, "Mensagem apresentada ao usuário: " + msgConfirmacaoNFeSimples);
                        bool prosseguir = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgConfirmacaoNFeSimples, TiposMensagem.Informativa, false);
                        // The user's answer is written to the log with the error type, next to the
                        // message that was shown.
                        Util.GerarLog(TiposLog.Erro, "Usuário respondeu: " + (prosseguir ? "SIM" : "NÃO"));

                        if (prosseguir)
                        {
                            // After a "no" the current type stays NF-e and false is returned.
                            DocumentoFiscal.TipoDocumentoFiscalAtual = tipoDocumentoFiscalPadrao;
                        }

                        return prosseguir;
                    }
                }
                else
                {
                    // This check may replace the customer's city with a copy loaded from the
                    // database.
                    if (!ValidarDadosClienteEmissaoNFe(cliente))
                    {
                        if (isFeExceptionCuponsStatusOK && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.UtilitarioFiscalEmiteOuFeExceptionCuponsComErros))
                        {
                            string msgBloqueioWinFarma = string.Format("{0} - {1}\r\n\r\nATENÇÃO! Os dados do cliente não estão completamente preenchidos no cadastro.\r\nNão será possível emitir a NF-e.\r\n\r\nPor favor, complete o cadastro do cliente antes de registrar essa venda.",
                                                                         cliente.Codigo, cliente.Nome);

                            Util.GerarLog(TiposLog.Erro, "Mensagem apresentada ao usuário: " + msgBloqueioWinFarma);
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msgBloqueioWinFarma, TiposMensagem.Informativa);
                            return false;
                        }
                        else
                        {
                            TiposDocumentoFiscal tipoDocumentoFiscalPadrao = DocumentoFiscal.ObterTipoDocumentoFiscalPadrao();
                            string msgConfirmacaoNFeSimples = string.Format("{0} - {1}\r\n\r\nATENÇÃO! Os dados do cliente não estão completamente preenchidos no cadastro.\r\nNão será possível emitir uma NF-e!\r\nSe prosseguir com a venda, será emitido um documento fiscal simples ({2}).\r\n\r\nTem certeza que deseja continuar?",
                                                                             cliente.Codigo, cliente.Nome, tipoDocumentoFiscalPadrao.GetDescription());

                            Util.GerarLog(TiposLog.Erro, "Mensagem apresentada ao usuário: " + msgConfirmacaoNFeSimples);
                            bool prosseguir = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgConfirmacaoNFeSimples, TiposMensagem.Informativa, false);
                            Util.GerarLog(TiposLog.Erro, "Usuário respondeu: " + (prosseguir ? "SIM" : "NÃO"));

                            if (prosseguir)
                            {
                                DocumentoFiscal.TipoDocumentoFiscalAtual = tipoDocumentoFiscalPadrao;
                            }

                            return prosseguir;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Valida se foi informado cliente ao verificar a possibilidade de gerar NF-e.
        /// </summary>
        public static bool ValidarClientePreparadoNotaFiscalEletronica(ClienteAvulso cliente)
        {
            //Só valida se não for consumidor
            if (cliente == null)
                return true;

            // Same decision as the registered-customer overload, with one difference: here the
            // blocking paths also reset the current document type to the default before returning
            // false.
            bool isFeExceptionCuponsStatusOK;
            DocumentoFiscal.DefinirTipoDocumentoFiscal(cliente, out isFeExceptionCuponsStatusOK);

            if (DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NFe)
            {
                if (!VerificarPermissaoGeracaoNFe())
                {
                    if (isFeExceptionCuponsStatusOK && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.UtilitarioFiscalEmiteOuFeExceptionCuponsComErros))
                    {
                        string msgBloqueioWinFarma = string.Format("ATENÇÃO! A funcionalidade de emissão de NF-e está inativa.\r\nNão será possível emitir a NF-e.\r\n\r\nPor favor, verifique o parâmetro {0}.",
                                                                    Perfil.ObterCodigoUnicoPerfil(PerfisLogicos.EmitirNotaFiscalEletronica));

                        Util.GerarLog(TiposLog.Erro, "Mensagem apresentada ao usuário: " + msgBloqueioWinFarma);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msgBloqueioWinFarma, TiposMensagem.Informativa);

                        // The type is reset so that the walk-in sale does not stay set to NF-e
                        // after being blocked.
                        DocumentoFiscal.TipoDocumentoFiscalAtual = DocumentoFiscal.ObterTipoDocumentoFiscalPadrao();

                        return false;
                    }
                    else
                    {
                        TiposDocumentoFiscal tipoDocumentoFiscalPadrao = DocumentoFiscal.ObterTipoDocumentoFiscalPadrao();
                        string msgConfirmacaoNFeSimples = string.Format("ATENÇÃO! A funcionalidade de emissão de NF-e está inativa.\r\nNão será possível emitir a NF-e. Verifique o parâmetro {0}.\r\nSe prosseguir com a venda, será emitido um documento fiscal simples ({1}).\r\n\r\nTem certeza que deseja continuar?",
                                                            Perfil.ObterCodigoUnicoPerfil(PerfisLogicos.EmitirNotaFiscalEletronica), tipoDocumentoFiscalPadrao.GetDescription());

                        Util.GerarLog(TiposLog.Erro, "Mensagem apresentada ao usuário: " + msgConfirmacaoNFeSimples);
                        bool prosseguir = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgConfirmacaoNFeSimples, TiposMensagem.Informativa, false);
                        Util.GerarLog(TiposLog.Erro, "Usuário respondeu: " + (prosseguir ? "SIM" : "NÃO"));

                        if (prosseguir)
                        {
                            DocumentoFiscal.TipoDocumentoFiscalAtual = tipoDocumentoFiscalPadrao;
                        }

                        return prosseguir;
                    }
                }
                else
                {
                    // A walk-in customer is checked only for required fields, and the object is
                    // not changed.
                    if (!ValidarDadosClienteEmissaoNFe(cliente))
                    {
                        if (isFeExceptionCuponsStatusOK && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.UtilitarioFiscalEmiteOuFeExceptionCuponsComErros))
                        {
                            // Walk-in customers have no code or name to identify, so the message
                            // is fixed text.
                            string msgBloqueioWinFarma = "ATENÇÃO! Os dados do cliente não foram completamente preenchidos.\r\nNão será possível emitir a NF-e.\r\n\r\nPor favor, complete os dados do cliente antes de registrar essa venda.";

                            Util.GerarLog(TiposLog.Erro, "Mensagem apresentada ao usuário: " + msgBloqueioWinFarma);
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msgBloqueioWinFarma, TiposMensagem.Informativa);

                            DocumentoFiscal.TipoDocumentoFiscalAtual = DocumentoFiscal.ObterTipoDocumentoFiscalPadrao();

                            return false;
                        }
                        else
                        {
                            TiposDocumentoFiscal tipoDocumentoFiscalPadrao = DocumentoFiscal.ObterTipoDocumentoFiscalPadrao();
                            string msgConfirmacaoNFeSimples = string.Format("ATENÇÃO! Os dados do cliente não foram completamente preenchidos.\r\nNão será possível emitir uma NF-e!\r\nSe prosseguir com a venda, será emitido um documento fiscal simples ({0}).\r\n\r\nTem certeza que deseja continuar?",
                                                                         tipoDocumentoFiscalPadrao.GetDescription());

                            Util.GerarLog(TiposLog.Erro, "Mensagem apresentada ao usuário: " + msgConfirmacaoNFeSimples);
                            bool prosseguir = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgConfirmacaoNFeSimples, TiposMensagem.Informativa, false);
                            Util.GerarLog(TiposLog.Erro, "Usuário respondeu: " + (prosseguir ? "SIM" : "NÃO"));

                            if (prosseguir)
                            {
                                DocumentoFiscal.TipoDocumentoFiscalAtual = tipoDocumentoFiscalPadrao;
                            }

                            return prosseguir;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the nature of operation of the first active CFOP that matches. If none matches,
        /// a leading "6" is replaced by "5" or a leading "2" by "1" and the lookup runs once more,
        /// so "6102" is retried as "5102". Any other CFOP is retried unchanged. The result is null
        /// when both lookups find nothing.
        /// </summary>
        public static NaturezaOperacao ObterNaturezaOperacao(string cfop)
        {
            CFOP cfopEntity = Sistema.Sessao.CreateCriteria(typeof(CFOP))
                                            .Add(NHibernate.Criterion.Restrictions.Eq("Cfop", cfop))
                                            .Add(NHibernate.Criterion.Restrictions.Eq("Ativo", true))
                                            .SetMaxResults(1)
                                            .UniqueResult<CFOP>();

            if (cfopEntity == null)
            {
                // ToString on a string returns the same text, so this tests the first digit of the
                // CFOP as passed in.
                if (cfop.ToString().StartsWith("6"))
                {
                    cfop = "5" + cfop.Substring(1);
                }
                else if (cfop.ToString().StartsWith("2"))
                {
                    cfop = "1" + cfop.Substring(1);
                }

                cfopEntity = Sistema.Sessao.CreateCriteria(typeof(CFOP))
                                            .Add(NHibernate.Criterion.Restrictions.Eq("Cfop", cfop))
                                            .Add(NHibernate.Criterion.Restrictions.Eq("Ativo", true))
                                            .SetMaxResults(1)
                                            .UniqueResult<CFOP>();
            }

            if (cfopEntity == null)
                return null;

            return cfopEntity.NaturezaOperacao;
        }

        /// <summary>
        /// NF-e is allowed only when it is turned on and the installation is not a PostoGaragem.
        /// </summary>
        public static bool VerificarPermissaoGeracaoNFe()
        {
            return (Sistema.NFeAtiva && !Sistema.Registro.PostoGaragem);
        }
    }
}
