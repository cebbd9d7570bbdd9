/*
 * Sends the pending fiscal XML files (daily Redução Z and monthly stock) to the state web service
 * and reacts to whatever is still pending afterwards. TratarPendenciaEnvioArquivoPAF loads the
 * pending records through the NHibernate session and hands each one to tratarEnvioArquivoPAF,
 * oldest first. enviarArquivoPAF does the transmission: it picks an endpoint with
 * definirURLEnvioXMLsPAFECF, zips the file, posts it over SOAP and interprets the reply. Pending
 * counts drive the warning messages and can set Sistema.ModoConsulta, which locks the till. The
 * encrypted state file is always written as a main copy and a backup, and the backup is read when
 * the main copy fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business.WSEnvioArquivosPAF;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        #region Métodos

        #region Métodos privados

        /// <summary>
        /// Cuts the text from the first "&lt;Signature" to the end of the first
        /// "&lt;/Signature&gt;" out of the file. For example, a start at 100 and a closing tag at
        /// 400 give posFim 412, so 312 characters are removed. The file is overwritten only when
        /// both markers exist and the remaining text still parses as XML; otherwise it is left
        /// unchanged.
        /// </summary>
        private static void retirarAssinaturaXML(string caminhoArquivo)
        {
            var conteudoXML = String.Empty;
            try
            {
                conteudoXML = File.ReadAllText(caminhoArquivo);

                var posIni = conteudoXML.IndexOf("<Signature");
                if (posIni > -1)
                {
                    var strPosFim = "</Signature>";
                    var posFim = conteudoXML.IndexOf(strPosFim);
                    if (posFim > -1)
                    {
                        posFim += strPosFim.Length;
                        conteudoXML = conteudoXML.Remove(posIni, posFim - posIni); // remover o trecho da assinatura
                        // Parse throws on malformed text and jumps to the catch before Save, so a
                        // bad cut never reaches disk.
                        var xdoc = XDocument.Parse(conteudoXML); // validar se o novo conteúdo do XML ainda está correto
                        xdoc.Save(caminhoArquivo, SaveOptions.DisableFormatting);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, together with the text as read so far; the caller gets
                // no signal that the signature was kept.
                Util.GerarLog(TiposLog.LogErro, string.Format("ERRO ao tentar retirar a assinatura do XML rejeitado (Bloco X): {0}\r\nConteúdo XML:\r\n{1}",
                    Util.GetExceptionDetails(ex),
                    conteudoXML));
            }
        }

        /// <summary>
        /// Builds the name from the type and the reference date. Stock uses MMyyyy (six digits,
        /// month then year) and Redução Z uses ddMMyyyy (eight digits). Any other type yields null.
        /// </summary>
        private static string obterNomeArquivoXML_PAFECF(ArquivoBlocoXPAFECF arq)
        {
            if (arq.TipoArquivo == TiposArquivoXmlPAF.EstoquePeriodoMensal)
                return String.Format(@"Estoque Mensal{0:MMyyyy}.xml", arq.DataReferencia);
            else if (arq.TipoArquivo == TiposArquivoXmlPAF.ReducaoZ)
                return String.Format(@"Redução Z{0:ddMMyyyy}.xml", arq.DataReferencia);

            return null;
        }

        private static string obterNomeArquivoXML_PAFECF(TiposArquivoXmlPAF tipoArquivoXmlPAF, XDocument xmlDoc)
        {
            if (tipoArquivoXmlPAF == TiposArquivoXmlPAF.PAFECFEstoqueMensal)
            {
                // The document must contain a DataReferencia element; if it is absent,
                // FirstOrDefault returns null and reading Value throws.
                return string.Format("EstoqueMensal-{0}.xml", xmlDoc.Descendants("DataReferencia").FirstOrDefault().Value);
            }
            else if (tipoArquivoXmlPAF == TiposArquivoXmlPAF.PAFECFReducaoZ)
            {
                return string.Format("ReducaoZ-{0}-{1}.xml", xmlDoc.Descendants("NumeroFabricacao").FirstOrDefault().Value, xmlDoc.Descendants("DataReferencia").FirstOrDefault().Value);
            }
            else
            {
                // Unknown types yield no name.
                return null;
            }
        }

        /// <summary>
        /// Chooses the endpoint. An empty result means nothing is transmitted, and enviarArquivoPAF
        /// then reports success without sending anything.
        /// </summary>
        private static string definirURLEnvioXMLsPAFECF()
        {
            // Outside the PDV application no URL is ever returned.
            if (!CacheDados.ExecutandoAplicativoPDV)
                return String.Empty;

            // With PafEcfGeral set, a URL key in a cfg file beside the executable overrides
            // everything below, including the machine checks. A blank value falls through to those
            // checks.
            if (CacheDados.PafEcfGeral)
            {
                string urlEnvioXMLs = Util.LerCFG(Path.Combine(Util.PastaExecutavel, "URLEnvioXMLsBlocoXHomologacaoPAFECF.cfg"), "URL");
                if (!Util.IsNullOrTrimEmpty(urlEnvioXMLs))
                    return urlEnvioXMLs;
            }

            // Set only on development-mode runs that pass the domain or virtual-machine checks. It
            // bars the production URL, so such machines can reach homologation at most.
            bool maquinaMelnorel = false;
            if (CacheDados.ModoDesenvolvimento)
            {
                if (Util.VerificarUsuarioLogadoEmDominioMelnorel() || Util.VerificarUsuarioLogadoEmDominioBeltaro() || Util.VerificarSistemaRodandoEmMaquinaVirtual())
                    maquinaMelnorel = true;
                else
                    return String.Empty;
            }
            else
            {
                // Outside development mode the same machines get no URL at all, so they never
                // send.
                if (Util.VerificarUsuarioLogadoEmDominioMelnorel() || Util.VerificarUsuarioLogadoEmDominioBeltaro() || Util.VerificarSistemaRodandoEmMaquinaVirtual())
                    return String.Empty;
            }

            // The UF selects the per-state URL configuration, and only the first entry that
            // matches it is used.
            string uf = ObterUFClienteRegistro();

            if (Sistema.InformacoesAplicativo != null && !Util.IsNullOrEmpty(Sistema.InformacoesAplicativo.ConfiguracaoURLsEnvioXMLsPAFECF)
                    && Sistema.InformacoesAplicativo.ConfiguracaoURLsEnvioXMLsPAFECF.Any(c => c.UF == uf))
            {
                var configURLEnvioXMLsAtual = Sistema.InformacoesAplicativo.ConfiguracaoURLsEnvioXMLsPAFECF.First(c => c.UF == uf);
                
                // Production requires an unflagged machine, today on or after the production start
                // date, and a non-blank production URL. Failing that, homologation is used once
                // its own start date is reached and its URL is set.
                if (!maquinaMelnorel && DateTime.Today >= configURLEnvioXMLsAtual.DataInicioEnvioArquivosParaWebServiceProducao && !Util.IsNullOrTrimEmpty(configURLEnvioXMLsAtual.URLWebServiceEnvioXMLs_Producao))
                    return configURLEnvioXMLsAtual.URLWebServiceEnvioXMLs_Producao;
                else if (DateTime.Today >= configURLEnvioXMLsAtual.DataInicioEnvioArquivosParaWebServiceHomologacao && !Util.IsNullOrTrimEmpty(configURLEnvioXMLsAtual.URLWebServiceEnvioXMLs_Homologacao))
                    return configURLEnvioXMLsAtual.URLWebServiceEnvioXMLs_Homologacao;
            }
            // The result is empty when no configuration exists for the UF, or when neither start
            // date has been reached.
            return String.Empty;
        }

        /// <summary>
        /// Prefers the UF on Sistema.Registro and falls back to the cached client UF when the
        /// registry is null or its UF is blank.
        /// </summary>
        public static string ObterUFClienteRegistro()
        {
            return Sistema.Registro != null && !Util.IsNullOrTrimEmpty(Sistema.Registro.UF)
                ? Sistema.Registro.UF
                : CacheDados.UFRegistroCliente;
        }

        /// <summary>
        /// Sends one XML and reports the outcome through the out values. The return is
        /// enviouComSucesso from the last interpretation, or false when anything throws. With no
        /// endpoint it returns true and leaves the outs at their defaults: empty response, not
        /// rejected, not approved and an empty receipt.
        /// </summary>
        private static bool enviarArquivoPAF(TiposArquivoXmlPAF tipoArquivoXmlPAF, XDocument xmlDoc, string caminhoArquivo, out string arquivoResposta
            , out bool arquivoRejeitado, out bool arquivoAprovado, out Guid guidRecibo)
        {
            arquivoAprovado = false;
            guidRecibo = Guid.Empty;

            bool enviouComSucesso = false;
            arquivoRejeitado = false;
            arquivoResposta = String.Empty;

            var urlEnvioXMLs = definirURLEnvioXMLsPAFECF();
            if (Util.IsNullOrTrimEmpty(urlEnvioXMLs))
                return true;

            try
            {
                // compactar o XML
                var caminhoArquivoCompactado = Path.Combine(Util.PastaExecutavel, Path.GetFileNameWithoutExtension(caminhoArquivo) + ".zip");
                // The zip sits in the executable folder under the XML's base name. A leftover from
                // a previous run is removed first, so only this XML ends up in the bytes that are
                // read back.
                if (File.Exists(caminhoArquivoCompactado))
                    File.Delete(caminhoArquivoCompactado);

                Util.CompactarArquivos(caminhoArquivoCompactado, new List<string>() { caminhoArquivo });
                var bytesArquivoCompactado = File.ReadAllBytes(caminhoArquivoCompactado);
                // Only the bytes are needed for the request, so the zip is deleted right after it
                // is read.
                File.Delete(caminhoArquivoCompactado);

                // enviar o bytes do arquivo zipado
                EnviarRequestBody requestBody = new EnviarRequestBody(bytesArquivoCompactado);
                EnviarRequest requestWrapper = new EnviarRequest(requestBody);

                // Uses the WCF endpoint configuration named RecepcaoSoap, with its address
                // replaced by the chosen URL.
                RecepcaoSoap client = new RecepcaoSoapClient("RecepcaoSoap", urlEnvioXMLs);

                try
                {
                    var retorno = client.Enviar(requestWrapper);

                    if (retorno.Body != null)
                        arquivoResposta = retorno.Body.EnviarResult;
                }
                finally
                {
                    fecharCanalRecepcao((ICommunicationObject)client);
                }

                // A missing body or a blank result leaves enviouComSucesso false, so the file
                // counts as not sent.
                if (Util.IsNullOrTrimEmpty(arquivoResposta))
                {
                    Util.GerarLog(TiposLog.LogErro, "Não recebeu resposta no envio do Arquivo PAF!", TiposLogComunicacao.LogServidor);
                }
                else
                {
                    Util.GerarLog(TiposLog.LogErro, "Resposta Arquivo PAF: " + arquivoResposta, TiposLogComunicacao.LogServidor);

                    interpretarRetornoProcessamentoBlocoX(arquivoResposta, out guidRecibo, out enviouComSucesso, out arquivoRejeitado, out arquivoAprovado);

                    // Se todos os xmls de uma remessa forem aprovados, o retorno da remessa virá como "arquivoRejeitado" e "arquivoAprovado" = false,
                    // nestes casos deve-se consultar a situacao do processamento do xml (idEncapsulamento) através do método consultarSituacaoProcessamentoXML_PAFECF()
                    if (enviouComSucesso && !arquivoRejeitado && !arquivoAprovado)
                    {
                        // Queries the processing status with the receipt from the first reply. The
                        // second interpretation overwrites the response, the receipt and every
                        // flag, so that answer alone decides the outcome.
                        arquivoResposta = consultarSituacaoProcessamentoXML_PAFECF(guidRecibo.ToString());
                        Util.GerarLog(TiposLog.LogErro, "Consultou situação do processamento do XML e recebeu resposta: " + (Util.IsNullOrTrimEmpty(arquivoResposta) ? "VAZIO" : arquivoResposta), TiposLogComunicacao.LogServidor);
                        interpretarRetornoProcessamentoBlocoX(arquivoResposta, out guidRecibo, out enviouComSucesso, out arquivoRejeitado, out arquivoAprovado);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether a WCF fault or a file error, is logged and counted as not
                // sent.
                Util.GerarLog(TiposLog.LogErro, "ERRO no envio de arquivo xml PAF: " + Util.GetExceptionDetails(ex));
                return false;
            }

            return enviouComSucesso;
        }


        #endregion Métodos privados


        #region Métodos públicos

        /// <summary>
        /// Defaults to an unforced run that respects the five-minute interval.
        /// </summary>
        public static ResultadoMetodo TratarPendenciaEnvioArquivoPAF()
        {
            return TratarPendenciaEnvioArquivoPAF(false);
        }
        /// <summary>
        /// Tentar tratar a pendência de envio do arquivo do PAF-ECF (Redução Z e Estoque)
        /// </summary>
        /// <param name="forcar">Forçar a tratativa da pendência, mesmo que já tenha sido tratado recentemente (5 minutos)</param>
        public static ResultadoMetodo TratarPendenciaEnvioArquivoPAF(bool forcar)
        {
            // Handles both file types and never shows the "nothing pending" message.
            return TratarPendenciaEnvioArquivoPAF(false, forcar, TiposArquivoXmlPAF.ReducaoZ | TiposArquivoXmlPAF.EstoquePeriodoMensal);
        }

        /// <summary>
        /// Tentar tratar a pendência de envio do arquivo do PAF-ECF (Redução Z e Estoque)
        /// </summary>
        /// <param name="exibirMensagemNenhumaPendencia">Indica se apresenta a mensagem exibida quando não houver pendência</param>
        /// <param name="forcar">Forçar a tratativa da pendência, mesmo que já tenha sido tratado recentemente (5 minutos)</param>
        public static ResultadoMetodo TratarPendenciaEnvioArquivoPAF(bool exibirMensagemNenhumaPendencia, bool forcar, TiposArquivoXmlPAF tiposArquivoXmlPAFaTratar)
        {
            // Without the ER0204PAFECF flag nothing is checked, and the result reports success.
            if (!ER0204PAFECF)
                return new ResultadoMetodo(true);

            // An unforced call made within five minutes of the last run returns success without
            // doing any work. The stored time is static, so it is shared by every caller in the
            // process. Example: a last run 3.5 minutes ago gives TotalMinutes 3.5, which is below
            // 5, so the call returns early.
            if (!forcar && dataHoraUltimoTratamentoPendenciaEnvioArquivoPAF != DateTime.MinValue
                    && DateTime.Now.Subtract(dataHoraUltimoTratamentoPendenciaEnvioArquivoPAF).TotalMinutes < 5)
                return new ResultadoMetodo(true);

            if (!criarPastasXMLsPAFECF())
                return new ResultadoMetodo(false, "Erro ao criar as pastas para armazenamento dos XMLs do PAF-ECF");

            // The timestamp is set only after the folders exist, so a folder failure does not
            // start the five-minute wait.
            dataHoraUltimoTratamentoPendenciaEnvioArquivoPAF = DateTime.Now;

            var arquivosBlocoX = obterArquivosBlocoXEnvioPendente();
            // Each list is sorted oldest first, so sending stops at the earliest file that fails
            // and newer files stay queued behind it.
            var arquivosBlocoXReducaoZ = arquivosBlocoX.Where(a => a.TipoArquivo == TiposArquivoXmlPAF.ReducaoZ).OrderBy(a => a.DataReferencia).ToList();
            var arquivosBlocoXEstoques = arquivosBlocoX.Where(a => a.TipoArquivo == TiposArquivoXmlPAF.EstoquePeriodoMensal).OrderBy(a => a.DataReferencia).ToList();

            var quaisTipoTransmitidos = new List<TiposArquivoXmlPAF>();
            bool enviadoComSucesso;
            bool blnPendenciaTratada = false;
            var apresentarMensagemOK = new List<string>();

            // Sending and the status banner happen only when a requested type has pending files.
            // Otherwise the call counts as handled.
            if ((arquivosBlocoXReducaoZ.Count > 0 && tiposArquivoXmlPAFaTratar.HasFlag(TiposArquivoXmlPAF.ReducaoZ))
                || (arquivosBlocoXEstoques.Count > 0 && tiposArquivoXmlPAFaTratar.HasFlag(TiposArquivoXmlPAF.EstoquePeriodoMensal)))
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Enviando arquivos para o Fisco");

                if (arquivosBlocoXReducaoZ.Count > 0 && tiposArquivoXmlPAFaTratar.HasFlag(TiposArquivoXmlPAF.ReducaoZ))
                {
                    // Recorded before sending, so it means the type was attempted, not that it
                    // succeeded.
                    quaisTipoTransmitidos.Add(TiposArquivoXmlPAF.ReducaoZ);

                    // Primeiro os arquivos de Redução Z da data mais antiga para a mais recente
                    foreach (var arqBlocoX in arquivosBlocoXReducaoZ)
                    {
                        Util.GerarLog(TiposLog.LogErro, "Enviando Arquivo PAF " + Util.GetDescription(arqBlocoX.TipoArquivo) + " - Data Ref: " + arqBlocoX.DataReferencia.ToString("dd/MM/yyyy"));
                        tratarEnvioArquivoPAF(arqBlocoX, out enviadoComSucesso);
                        // Stopping at the first failure keeps the files in date order; the rest
                        // wait for a later call.
                        if (!enviadoComSucesso)
                            break;
                    }
                }

                // Stock files are still attempted even when a Redução Z failure broke the loop
                // above.
                if (arquivosBlocoXEstoques.Count > 0 && tiposArquivoXmlPAFaTratar.HasFlag(TiposArquivoXmlPAF.EstoquePeriodoMensal))
                {
                    quaisTipoTransmitidos.Add(TiposArquivoXmlPAF.EstoquePeriodoMensal);
                    // Depois os arquivos de Estoque da data mais antiga para a mais recente
                    foreach (var arqBlocoX in arquivosBlocoXEstoques)
                    {
                        Util.GerarLog(TiposLog.LogErro, "Enviando Arquivo PAF " + Util.GetDescription(arqBlocoX.TipoArquivo) + " - Data Ref: " + arqBlocoX.DataReferencia.ToString("dd/MM/yyyy"));
                        tratarEnvioArquivoPAF(arqBlocoX, out enviadoComSucesso);
                        if (!enviadoComSucesso)
                            break;
                    }
                }

                // Verificar se os arquivos foram realmente todos enviados com sucesso
                arquivosBlocoXReducaoZ = arquivosBlocoX.Where(a => a.TipoArquivo == TiposArquivoXmlPAF.ReducaoZ && a.Situacao == SituacoesArquivoBlocoXPAFECF.EnvioPendente).ToList();
                // The recheck reads Situacao on the objects loaded earlier instead of querying
                // again. It counts pending files of both types regardless of what was requested.
                // So a call for Redução Z alone reports not handled while stock files are pending,
                // yet shows no stock message.
                arquivosBlocoXEstoques = arquivosBlocoX.Where(a => a.TipoArquivo == TiposArquivoXmlPAF.EstoquePeriodoMensal && a.Situacao == SituacoesArquivoBlocoXPAFECF.EnvioPendente).ToList();
                if (arquivosBlocoXReducaoZ.Count == 0 && arquivosBlocoXEstoques.Count == 0)
                {
                    blnPendenciaTratada = true;
                    // The success text appears only when an endpoint exists, so runs that sent
                    // nothing stay silent. A successful stock transmission adds no message.
                    if (!Util.IsNullOrTrimEmpty(definirURLEnvioXMLsPAFECF()))
                    {
                        if (quaisTipoTransmitidos.Contains(TiposArquivoXmlPAF.ReducaoZ))
                            apresentarMensagemOK.Add("Arquivo com informações da Redução Z do PAF-ECF transmitido com sucesso.");
                    }
                }
                else
                {
                    // Mensagem de aviso de pendências

                    if (arquivosBlocoXReducaoZ.Count > 0 && tiposArquivoXmlPAFaTratar.HasFlag(TiposArquivoXmlPAF.ReducaoZ))
                    {
                        string msgPendencia = String.Format("Há {0} arquivo(s) com informações da Redução Z do PAF-ECF pendente(s) de transmissão ao Fisco. O contribuinte pode transmitir o(s) arquivo(s) pelo Menu Fiscal por meio do comando ‘Envio ao FISCO-REDUÇÃO Z’.", arquivosBlocoXReducaoZ.Count);

                        if (VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ModoEmergenciaPAFECF)) // exibir mensagem referente a bloqueio no sistema
                        {
                            // In emergency mode the Redução Z tiers are: 5 to 10 pending adds a
                            // warning, 11 to 19 announces the lock, and 20 or more locks the till.
                            // Example: 12 pending falls in the middle tier, with no lock. Fewer
                            // than 5 adds no extra text.
                            if (arquivosBlocoXReducaoZ.Count >= 5 && arquivosBlocoXReducaoZ.Count <= 10)
                                msgPendencia += "\r\n\r\nVerifique com o fornecedor do programa a solução da pendência.";
                            else if (arquivosBlocoXReducaoZ.Count > 10 && arquivosBlocoXReducaoZ.Count < 20)
                                msgPendencia += "\r\n\r\nA partir da 20ª transmissão pendente, o seu programa será bloqueado e somente será liberado após todas as transmissões serem realizadas. Verifique urgentemente com o fornecedor do programa a solução da pendência.";
                            else if (arquivosBlocoXReducaoZ.Count >= 20)
                            {
                                msgPendencia += "\r\n\r\nO sistema ficará bloqueado até que as transmissões sejam realizadas.";

                                // Setting ModoConsulta is the lock itself, and nothing in this
                                // class clears it.
                                Sistema.ModoConsulta = true;
                            }
                        }
                        else if (arquivosBlocoXReducaoZ.Count >= 5)
                        {
                            // Without emergency mode Redução Z never locks the till; 5 or more
                            // pending only adds the warning.
                            msgPendencia += "\r\n\r\nVerifique com o fornecedor do programa a solução da pendência.";
                        }

                        apresentarMensagemOK.Add(msgPendencia);
                    }

                    if (arquivosBlocoXEstoques.Count > 0 && tiposArquivoXmlPAFaTratar.HasFlag(TiposArquivoXmlPAF.EstoquePeriodoMensal))
                    {
                        string msgPendencia = String.Format("Há {0} arquivo(s) com informações do estoque mensal do estabelecimento pendente(s) de transmissão ao fisco. O contribuinte pode transmitir o(s) arquivo(s) pelo menu fiscal por meio do comando ‘Transmitir Arquivos com Informações do Estoque Mensal do Estabelecimento’.", arquivosBlocoXEstoques.Count);

                        // Stock tiers: 2 or 3 pending adds a warning, exactly 4 announces the
                        // lock, and 5 or more locks the till. A single pending file gets only the
                        // base text.
                        if (arquivosBlocoXEstoques.Count >= 2 && arquivosBlocoXEstoques.Count <= 3)
                            msgPendencia += "\r\n\r\nVerifique com o fornecedor do programa a solução da pendência.";
                        else if (arquivosBlocoXEstoques.Count == 4)
                            msgPendencia += "\r\n\r\nA partir da 5ª transmissão pendente, o seu programa será bloqueado e somente será liberado após todas as transmissões serem realizadas. Verifique urgentemente com o fornecedor do programa a solução da pendência.";
                        else if (arquivosBlocoXEstoques.Count >= 5)
                        {
                            msgPendencia += "\r\n\r\nO sistema ficará bloqueado até que todas as transmissões sejam realizadas.";

                            Sistema.ModoConsulta = true;
                        }

                        apresentarMensagemOK.Add(msgPendencia);
                    }
                }
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
            else
            {
                blnPendenciaTratada = true;
                // Nothing pending for the requested types counts as handled, and this message is
                // shown only when asked for.
                if (exibirMensagemNenhumaPendencia)
                    apresentarMensagemOK.Add("Não há arquivos pendentes a serem transmitidos.");
            }

            if (!Util.IsNullOrEmpty(apresentarMensagemOK))
            {
                // Once the till is locked, the ESC-only message box is used. The messages are
                // separated by a blank line.
                if (Sistema.ModoConsulta)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(String.Join("\r\n\r\n", apresentarMensagemOK.ToArray()));
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Join("\r\n\r\n", apresentarMensagemOK.ToArray()));
            }

            // The message field stays empty; the texts are returned in the list so callers can
            // reuse them.
            return new ResultadoMetodo(blnPendenciaTratada, "", apresentarMensagemOK);
        }

        private static List<ArquivoBlocoXPAFECF> obterArquivosBlocoXEnvioPendente()
        {
            // Loads every pending record of any type into memory, matching on the numeric
            // situation column.
            return Sistema.Sessao.QueryOver<ArquivoBlocoXPAFECF>()
                .Where(a => a.SituacaoNumerica == (int)SituacoesArquivoBlocoXPAFECF.EnvioPendente)
                .List()
                .ToList();
        }

        public static bool VerificarNecessidadeApresentarMensagemMenuFiscalInacessivelNestaTela()
        {
            // Returns false when no UF is known from either the registry or the cache. Otherwise
            // four conditions must all hold: national-standard client, ER0204PAFECF, running the
            // PDV application, and the special feature enabled.
            if ((Sistema.Registro == null || Util.IsNullOrTrimEmpty(Sistema.Registro.UF)) && Util.IsNullOrTrimEmpty(CacheDados.UFRegistroCliente))
                return false;

            return Sistema.VersaoClientePadraoNacional && ER0204PAFECF && CacheDados.ExecutandoAplicativoPDV && VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.MensagemTransmissaoArquivoBlocoXPendenteBloquearMenuFiscal);
        }

        /// <summary>
        /// Reads and decrypts the main state file. If that throws or gives blank text, it tries the
        /// backup. A throw during the backup attempt makes the result empty, so callers see empty
        /// both when no file exists and when the backup cannot be read.
        /// </summary>
        private static string lerConteudoArquivoCriptografadoPAF()
        {
            string conteudoDescriptografadoPAF = String.Empty;
            bool gerouErroLeitura = false;

            try
            {
                if (File.Exists(Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoPAF)))
                {
                    conteudoDescriptografadoPAF = File.ReadAllText(Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoPAF));

                    conteudoDescriptografadoPAF = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, conteudoDescriptografadoPAF);
                }
            }
            catch (Exception ex)
            {
                gerouErroLeitura = true;
                Util.GerarLog(TiposLog.LogErro, "ERRO na leitura do arquivo criptografado do PAF, vai tentar ler o backup: " + Util.GetExceptionDetails(ex));
            }

            if (gerouErroLeitura || Util.IsNullOrTrimEmpty(conteudoDescriptografadoPAF))
            {
                // Reset here so that only a failure of the backup attempt decides the final empty
                // result.
                gerouErroLeitura = false;

                try
                {
                    if (File.Exists(Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoPAFBackup)))
                    {
                        conteudoDescriptografadoPAF = File.ReadAllText(Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoPAFBackup));

                        // Both copies are decrypted with the same key, so either can stand in for
                        // the other.
                        conteudoDescriptografadoPAF = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, conteudoDescriptografadoPAF);
                    }
                }
                catch (Exception ex)
                {
                    gerouErroLeitura = true;
                    Util.GerarLog(TiposLog.LogErro, "ERRO na leitura do backup do arquivo criptografado do PAF: " + Util.GetExceptionDetails(ex));
                }
            }

            if (gerouErroLeitura)
                conteudoDescriptografadoPAF = String.Empty;

            return conteudoDescriptografadoPAF;
        }

        /// <summary>
        /// Encrypts once and writes the same text to the main file and then to the backup, each
        /// with up to three attempts. Failures are logged and swallowed, so callers cannot tell
        /// whether either copy was written.
        /// </summary>
        public static void GravarArquivoCriptografadoPAF(string conteudoDescriptografado)
        {
            // This call runs outside any try, so its exceptions reach the caller before either
            // file is touched.
            string conteudoCriptografadoPAF = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, conteudoDescriptografado);

            int numTentativasGravacao = 0;
            bool gerouErro = false;

            do
            {
                numTentativasGravacao++;
                gerouErro = false;

                try
                {
                    File.WriteAllText(Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoPAF), conteudoCriptografadoPAF);
                }
                catch (Exception ex)
                {
                    gerouErro = true;
                    Util.GerarLog(TiposLog.LogErro, string.Format("ERRO na gravação do arquivo criptografado do PAF (tentativa {0}): {1}", numTentativasGravacao, Util.GetExceptionDetails(ex)));
                }
            } while (gerouErro && numTentativasGravacao < 3);


            // The backup is attempted even when all three main writes failed, so one copy may
            // still be current.
            numTentativasGravacao = 0;
            gerouErro = false;
            do
            {
                numTentativasGravacao++;
                gerouErro = false;

                try
                {
                    File.WriteAllText(Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoPAFBackup), conteudoCriptografadoPAF);
                }
                catch (Exception ex)
                {
                    gerouErro = true;
                    Util.GerarLog(TiposLog.LogErro, string.Format("ERRO na gravação do backup do arquivo criptografado do PAF (tentativa {0}): {1}", numTentativasGravacao, Util.GetExceptionDetails(ex)));
                }
            } while (gerouErro && numTentativasGravacao < 3);
        }

        /// <summary>
        /// True when either copy exists, matching the read path that falls back to the backup.
        /// </summary>
        private static bool verificarExistenciaArquivoCriptografadoPAF()
        {
            if (File.Exists(Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoPAF)))
                return true;
            if (File.Exists(Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoPAFBackup)))
                return true;
            return false;
        }

        /// <summary>
        /// Maps a payment to its fiscal payment code, starting from Outros. Classes without a case,
        /// and card payments without card detail, keep Outros.
        /// </summary>
        public static FormaPagamentoDocumentoFiscal ObterCodigoFormaPagamentoParaDocumentoFiscal( Data.Pagamento pagamento )
        {
            FormaPagamentoDocumentoFiscal resultado = FormaPagamentoDocumentoFiscal.Outros;

            switch( pagamento.FormaPagamento.Classe )
            {
                case ClassesFormaPagamento.MoedasNacionais:
                    resultado = FormaPagamentoDocumentoFiscal.DinheiroEspecie;
                    break;
                case ClassesFormaPagamento.Cheque:
                    resultado = FormaPagamentoDocumentoFiscal.Cheque;
                    break;
                case ClassesFormaPagamento.CCCD: // Cartão de Crédito/Cartão de Débito
                case ClassesFormaPagamento.CartaoPOS:
                    #region Cartão de Crédito/Crédito

                    if( pagamento.DetalhePgtoCartao != null )
                    { 
                        // When this check on the payment's TEF manager returns true, the code
                        // stays Outros and nothing below runs.
                        var gerenciadorIntegrado = TEF.VerificarSeFormaPagamentoParaDocumentoFiscalDeveSer_Outros( DAO.RecuperarUnico<GerenciadorTEF>( pagamento.DetalhePgtoCartao.GerenciadorId ) );
                        if( !gerenciadorIntegrado )
                        {
                            // A positive code from the TEF cfg lookup wins: after the cast, break
                            // leaves the whole switch and the credit/debit mapping is skipped. A
                            // null, zero or negative value falls through to that mapping.
                            int? idCodigoFormaPagamentoNoArquivo = TEF.VerificarFormaPagamentoArquivoCFG( pagamento.DetalhePgtoCartao );
                            if(idCodigoFormaPagamentoNoArquivo.HasValue && idCodigoFormaPagamentoNoArquivo > 0)
                            {
                                bool converteu = false;
                                try
                                {
                                    resultado = (FormaPagamentoDocumentoFiscal) idCodigoFormaPagamentoNoArquivo.Value;
                                    converteu = true;
                                }
                                catch (InvalidCastException ex)
                                {
                                    Util.GerarLog( TiposLog.LogErro, "[Cod Pgto Cartao TEF Impressao Cupom] Erro ao converter o valor. " + ex.Message );
                                }
                                if( converteu )
                                    break;
                            }

                            // Credit and debit map directly. Other TEF types are decided by the
                            // specific function, with PagamentoInstantaneo as the fallback.
                            if( pagamento.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.Credito )
                                resultado = FormaPagamentoDocumentoFiscal.CartaoCredito;

                            else if( pagamento.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.Debito )
                                resultado = FormaPagamentoDocumentoFiscal.CartaoDebito;

                            else
                            {
                                if( pagamento.DetalhePgtoCartao.FuncaoEspecificaTEF == FuncoesEspecificasTEF.CarteiraDigital ) // Carteira Digital
                                    resultado = FormaPagamentoDocumentoFiscal.CarteiraDigital;

                                else if( pagamento.DetalhePgtoCartao.FuncaoEspecificaTEF == FuncoesEspecificasTEF.Presente ) // Vale Presente 
                                    resultado = FormaPagamentoDocumentoFiscal.ValePresente;

                                else if( pagamento.DetalhePgtoCartao.FuncaoEspecificaTEF == FuncoesEspecificasTEF.PagamentoParcelado ) // Pagamento Parcelado
                                    resultado = FormaPagamentoDocumentoFiscal.Prazo;

                                else
                                    resultado = FormaPagamentoDocumentoFiscal.PagamentoInstantaneo;
                            }
                        }
                    }

                    #endregion

                    break;
                // All three convênio classes are reported as store credit.
                case ClassesFormaPagamento.ConveniosCartoesCredito: // convênios e valor pago anteriormente
                case ClassesFormaPagamento.ConveniosPacoteCuponagem:
                case ClassesFormaPagamento.ConveniosFidelidade:
                    #region Crédito Loja

                    resultado = FormaPagamentoDocumentoFiscal.CreditoLoja;

                    #endregion
                    break;
                // PIX payments map to the same instant-payment code used as the card fallback
                // above.
                case ClassesFormaPagamento.InstituicaoPagamentoInstantaneo:
                    #region Pagamento Instantâneo (PIX)

                        resultado = FormaPagamentoDocumentoFiscal.PagamentoInstantaneo;

                    #endregion
                    break;
            }

            return resultado;
        }

        /// <summary>
        /// Turns a numeric code string into the description of the matching fiscal payment form. If
        /// the conversion throws, the error is logged and the description of Outros is returned.
        /// </summary>
        public static string ObterDescricaoFormaPagamento( TiposDocumentoFiscal tipoDocumentoFiscal, string codigoFormaPagamento )
        {
            FormaPagamentoDocumentoFiscal resultado = FormaPagamentoDocumentoFiscal.Outros;

            try
            {
                resultado = (FormaPagamentoDocumentoFiscal) Util.ToInt32( codigoFormaPagamento );
            }
            catch( Exception )
            {
                Util.GerarLog( TiposLog.LogErro, String.Format( "Não conseguiu converter 'código forma pagamento' {0} para uma forma de pagamento aceita por documento fiscal. Será utilizado {1}", codigoFormaPagamento, Util.GetDescription(FormaPagamentoDocumentoFiscal.Outros) ) );
            }

            return Util.GetDescription( resultado );
        }

        /// <summary>
        /// Convertar o código da bandeira de cartão para um código aceito na emissão da NFC-e versão 4.0.0
        /// </summary>
        /// <param name="idBandeira">Código da bandeira cartão a ser convertido</param>
        /// <returns>Código da bandeira do cartão aceito no layout 4.00</returns>
        public static string ConverterCodigoBandeiraCartaoParaNFCe( TiposDocumentoFiscal tipoDoc, int idBandeira)
        {
            // For NFC-e on layout 4.00, nine brands map to 01 through 09 and everything else to
            // 99. Every other case maps only Visa, Mastercard, Discover and Elo (01 to 04).
            if( tipoDoc == TiposDocumentoFiscal.NFCe && NFCe.VerificarUtilizacaoLayout400() )
            {
                switch( idBandeira )
                {
                    case (int) BandeirasCartao.Visa:
                        return "01";

                    case (int) BandeirasCartao.Mastercard:
                        return "02";

                    case (int) BandeirasCartao.Discover:
                        return "03";

                    case (int) BandeirasCartao.Elo:
                        return "04";

                    case (int) BandeirasCartao.AmericanExpress:
                        return "05";

                    case (int) BandeirasCartao.Banescard:
                        return "06";

                    case (int) BandeirasCartao.Hipercard:
                        return "07";

                    case (int) BandeirasCartao.StarCard:
                        return "08";

                    case (int) BandeirasCartao.Cabal:
                        return "09";

                    default:
                        return "99";
                }
            }
            else
            {
                switch( idBandeira )
                {
                    case (int) BandeirasCartao.Visa:
                        return "01";

                    case (int) BandeirasCartao.Mastercard:
                        return "02";

                    case (int) BandeirasCartao.Discover:
                        return "03";

                    case (int) BandeirasCartao.Elo:
                        return "04";

                    case (int) BandeirasCartao.AmericanExpress:
                        // American Express leaves the switch here and, like any unlisted brand,
                        // reaches the shared return below with 99.
                        break;
                }
            }
            return "99";
        }

        #endregion Métodos públicos

        #endregion Métodos
    }
}
