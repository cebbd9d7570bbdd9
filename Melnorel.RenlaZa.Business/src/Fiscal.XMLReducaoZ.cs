/*
 * Builds the daily closing (Redução Z) XML for one fiscal printer from that day's sales, saves it
 * to the pending folder and stores it as an ArquivoBlocoXPAFECF record, then later sends that
 * record. The sending path rewrites the stored content to disk, refreshes the accreditation
 * number, strips and reapplies the signature, hands it to enviarArquivoPAF and records the
 * receipt, the authority's response and the new status. salvarArquivoXmlPAF picks the target
 * folder from the file type, the response flag and the transmission status, and removes the
 * pending copy once a file is transmitted. The folder paths, the endpoint lookup, Sistema.Sessao
 * and DAO are shared static state used by every method here.
 */
using Melnorel.RenlaZa.Business.WSEnvioArquivosPAF;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using System.ServiceModel;
using System.Net.Security;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Contém métodos para comunicação com o fisco.
    /// </summary>
    public partial class Fiscal
    {
        #region ENVIOS DE XMLs PAF EM GERAL

        /// <summary>
        /// Returns true only when the XML file was written to the pending folder, and the database
        /// record is saved only in that case. The header elements are built first, then the
        /// totalizers are built from the day's items, then everything is nested under the root and
        /// persisted.
        /// </summary>
        public static bool GerarXMLReducaoZ_PAFECF(
            Data.ReducaoZ rz)
        {
            string tagDestino = string.Empty;
            XElement elementoTotalizadorParcial = null;
            string codigoGTIN;
            string codigoCEST;
            string codigoNCMSH;
            // This is the document root, named ReducaoZ. Mensagem is placed inside it at the end.
            XElement elementoTotalizadorParciais = new XElement("ReducaoZ",
                new XAttribute("Versao", "1.0"));
            XElement elementoMensagem = new XElement("Mensagem");
            XElement elementoEstabelecimento = new XElement("Estabelecimento");
            string codigoTributacaoFisco = string.Empty;
            double valorTotal = 0;
            IList<ItemVenda> itensVenda = new List<ItemVenda>();
            XElement elementoProdutosServicos;
            ItemVenda itemProdutosServicos = null;
            DateTime dataMovimento = rz.DataMovimento;

            // Only the digits of the state registration are kept.
            elementoEstabelecimento.Add(new XElement("Ie", Util.ObterApenasNumeros(Sistema.Empresa.InscricaoEstadual)));

            XElement elementoPafEcf = new XElement("PafEcf");
            // This is empty when the config file is missing, incomplete or written for another
            // build. tratarEnvioArquivoPAF overwrites this tag again before sending.
            elementoPafEcf.Add(new XElement("NumeroCredenciamento", obterNumeroCredenciamentoPAFECF()));

            XElement elementoEcf = new XElement("Ecf");
            elementoEcf.Add(new XElement("NumeroFabricacao", rz.ECF.NumeroSerie));

            XElement elementoReducaoZ = new XElement("DadosReducaoZ");
            elementoReducaoZ.Add(new XElement("DataReferencia", dataMovimento.ToString("yyyy-MM-dd")));
            elementoReducaoZ.Add(new XElement("DataHoraEmissao", rz.DataHoraEmissao.ToString("yyyy-MM-ddTHH:mm:ss")));
            // Counters are zero-padded to a fixed width, so CRZ 12 becomes "0012" and CRO 3
            // becomes "003".
            elementoReducaoZ.Add(new XElement("CRZ", rz.ContadorReducaoZ.ToString("0000")));
            // The COO width depends on the printer: 1234 becomes "000001234" with Convenio0909 and
            // "001234" without it.
            if (rz.ECF.Convenio0909)
                elementoReducaoZ.Add(new XElement("COO", rz.ContadorOrdemOperacao.ToString("000000000")));
            else
                elementoReducaoZ.Add(new XElement("COO", rz.ContadorOrdemOperacao.ToString("000000")));
            elementoReducaoZ.Add(new XElement("CRO", rz.ContadorReinicioOperacao.ToString("000")));
            // Money is sent in cents with no decimal point. For example, 1234.56 × 100 = 123456,
            // which the 14-zero format pads to "00000000123456". GT uses 18 digits the same way.
            elementoReducaoZ.Add(new XElement("VendaBrutaDiaria", (rz.TotalVendaBruta * 100d).ToString(new string('0', 14))));
            elementoReducaoZ.Add(new XElement("GT", (rz.TotalGeral * 100d).ToString(new string('0', 18))));

            XElement elementoTotalizadoresParciais = new XElement("TotalizadoresParciais");

            // Start and end are both dataMovimento, so only that day's sales of this printer are
            // read. Items from every sale are gathered whatever their status, and the status
            // filters come later.
            foreach (Data.Venda venda in Venda.RecuperarVendasPorPeriodoECF_ParaXMLReducaoZ(dataMovimento, dataMovimento, rz.ECF.Id))
                itensVenda = itensVenda.Concat(venda.Itens).ToList();

            // Each tax-type group becomes one or more TotalizadorParcial elements, and its items
            // are written as Produto or Servico.
            var itensVendaPorTiposTributacao = itensVenda.GroupBy(i => i.TipoTributacao);

            int contadorTotalizadorParcial = 0;

            foreach (var itensVendaPorTiposTributacao_T in itensVendaPorTiposTributacao)
            {
                tagDestino = string.Empty;
                // ICMS-family types map to Produto and ISSQN-family types to Servico. Any other
                // type hits continue, so its items appear nowhere in the XML.
                switch (itensVendaPorTiposTributacao_T.Key)
                {
                    case TiposTributacaoItemVenda.ICMS:
                    case TiposTributacaoItemVenda.ICMS_T1:
                    case TiposTributacaoItemVenda.ICMS_T2:
                    case TiposTributacaoItemVenda.ICMS_T3:
                        tagDestino = "Produto";
                        break;
                    case TiposTributacaoItemVenda.ISSQN:
                    case TiposTributacaoItemVenda.ISSQN_R:
                    case TiposTributacaoItemVenda.ISSQN_V:
                    case TiposTributacaoItemVenda.ISSQN_VR:
                        tagDestino = "Servico";
                        break;
                    default:
                        continue;
                }
                // Only plain ICMS and ISSQN items are split by rate. The T1/T2/T3 and R/V/VR
                // variants all get key 0, giving one totalizer per type. For example, ICMS items
                // at 18 and 12 produce two groups, while ICMS_T1 items at any rates produce one.
                var itensVendaPorAliq = itensVendaPorTiposTributacao_T.GroupBy(
                    i => i.TipoTributacao == TiposTributacaoItemVenda.ICMS
                        || i.TipoTributacao == TiposTributacaoItemVenda.ISSQN
                        ? i.PercentualImposto : 0d);

                foreach (var itensVendaPorAliq_ in itensVendaPorAliq)
                {
                    // The printer rate index comes only from the first item of the group, and the
                    // rate key is passed along with it.
                    codigoTributacaoFisco = obterCodigoTributacaoFisco(itensVendaPorTiposTributacao_T.Key, itensVendaPorAliq_.First().IndiceAliquotaECF, itensVendaPorAliq_.Key);
                    // The totalizer value counts only normal items of finalized sales. Cancelled
                    // items and items of cancelled or interrupted sales are excluded here but
                    // reported per item as ValorCancelamento.
                    valorTotal = itensVendaPorAliq_.Where(i => i.Situacao == SituacoesItemVenda.Normal && i.Venda.Situacao == SituacoesVenda.Finalizada).Sum(i => i.ValorTotal);

                    elementoTotalizadorParcial = new XElement("TotalizadorParcial");
                    elementoTotalizadorParcial.Add(new XElement("Nome", codigoTributacaoFisco));
                    elementoTotalizadorParcial.Add(new XElement("Valor", Util.ToString(valorTotal, "0.00", true)));

                    elementoProdutosServicos = new XElement("ProdutosServicos");

                    // Each distinct fiscal code inside the totalizer becomes one Produto or
                    // Servico element, which aggregates every item with that code.
                    var itensVendaPorCodigoFiscal = itensVendaPorAliq_.GroupBy(i => new { i.CodigoFiscal });

                    foreach (var itensVendaPorCodigoFiscal_T in itensVendaPorCodigoFiscal)
                    {
                        // These are reset for every code, so a value from the previous code never
                        // leaks into the next one.
                        codigoGTIN = string.Empty;
                        codigoCEST = string.Empty;
                        codigoNCMSH = string.Empty;

                        // This set holds items that are cancelled themselves or belong to
                        // interrupted or cancelled sales. The next set holds normal items of
                        // finalized sales. A normal item in a sale with any other status falls in
                        // neither set and is counted nowhere.
                        var itensVendaGeral = itensVendaPorCodigoFiscal_T.Where(i => i.Situacao == SituacoesItemVenda.Cancelado
                            || i.Venda.Situacao == SituacoesVenda.Interrompida
                            || i.Venda.Situacao == SituacoesVenda.Cancelada).ToList();
                        var itensVenda_ = itensVendaPorCodigoFiscal_T.Where(i => i.Situacao == SituacoesItemVenda.Normal
                            && i.Venda.Situacao == SituacoesVenda.Finalizada).ToList();

                        double totalQuantidades = 0;
                        double ValorTotalLiquido = 0;
                        double valorDesconto = 0;
                        double valorAcrescimo = 0;
                        double valorCancelamento = 0;

                        // Quantity and net value come only from the valid items.
                        totalQuantidades = itensVenda_.Sum(i => i.Quantidade);
                        ValorTotalLiquido = itensVenda_.Sum(i => i.ValorTotal);

                        // Discounts and surcharges are summed separately according to the item's
                        // TipoDescontoAcrescimo.
                        valorDesconto = itensVenda_.Where(i => i.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto).Sum(i => i.ValorDescontoAcrescimo);
                        valorAcrescimo = itensVenda_.Where(i => i.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo).Sum(i => i.ValorDescontoAcrescimo);

                        //O cancelamento considerado nos itens cancelados deve ser
                        //o total do item (inclui quantidade e acréscimo/desconto).
                        valorCancelamento = itensVendaGeral.Sum(i => i.ValorTotal);

                        //O cancelamento considerado nas vendas canceladas também
                        //deve ser o total do item (inclui quantidade e acréscimo/desconto).
                        valorCancelamento += itensVendaGeral.Where(i => i.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto).Sum(i => i.ValorDescontoAcrescimo);

                        // The first item of the code group supplies the description, the codes and
                        // the unit for the whole group. GroupBy never yields an empty group, so
                        // this is never null here.
                        itemProdutosServicos = itensVendaPorCodigoFiscal_T.FirstOrDefault();

                        if (itemProdutosServicos != null)
                        {
                            XElement elementoItemProdutoServico = new XElement(tagDestino);
                            elementoItemProdutoServico.Add(new XElement("Descricao", itemProdutosServicos.DescricaoItem));

                            // For a product, the GTIN is the first barcode flagged PadraoGTIN. If
                            // none is flagged, the GTIN stays empty.
                            if (itemProdutosServicos.Produto != null && itemProdutosServicos.Produto.Id > 0)
                            {
                                if (itemProdutosServicos.Produto.CodigosBarras != null && itemProdutosServicos.Produto.CodigosBarras.Any(c => c.PadraoGTIN))
                                    codigoGTIN = itemProdutosServicos.Produto.CodigosBarras.First(c => c.PadraoGTIN).CodigoBarra;

                                codigoCEST = itemProdutosServicos.Produto.CodigoCEST;
                                codigoNCMSH = itemProdutosServicos.Produto.CodigoNCM;

                                // Preenchendo pelo menos com o códico 00 se a NCM vazia e pelo exigido no edital
                                if (Util.IsNullOrTrimEmpty(codigoNCMSH))
                                {
                                    codigoNCMSH = "00";
                                }

                                elementoItemProdutoServico.Add(new XElement("CodigoGTIN", codigoGTIN ?? string.Empty));
                                elementoItemProdutoServico.Add(new XElement("CodigoCEST", codigoCEST ?? string.Empty));
                                elementoItemProdutoServico.Add(new XElement("CodigoNCMSH", codigoNCMSH));

                            }
                            else if (itemProdutosServicos.Combustivel != null && itemProdutosServicos.Combustivel.Id > 0)
                            {
                                // Fuel has no barcode lookup, so CodigoGTIN is written empty from
                                // the reset above.
                                codigoCEST = itemProdutosServicos.Combustivel.CodigoCEST;
                                codigoNCMSH = itemProdutosServicos.Combustivel.CodigoNCM;

                                // Preenchendo pelo menos com o códico 00 se a NCM vazia e pelo exigido no edital
                                if (Util.IsNullOrTrimEmpty(codigoNCMSH))
                                {
                                    codigoNCMSH = "00";
                                }

                                elementoItemProdutoServico.Add(new XElement("CodigoGTIN", codigoGTIN ?? string.Empty));
                                elementoItemProdutoServico.Add(new XElement("CodigoCEST", codigoCEST ?? string.Empty));
                                elementoItemProdutoServico.Add(new XElement("CodigoNCMSH", codigoNCMSH));
                            }

                            // An item with neither a product nor a fuel gets no CodigoGTIN,
                            // CodigoCEST or CodigoNCMSH elements, only the fields from here on.
                            elementoItemProdutoServico.Add(new XElement("CodigoProprio", itemProdutosServicos.CodigoFiscal));
                            elementoItemProdutoServico.Add(new XElement("Quantidade", Util.ToString(totalQuantidades, "0.00", true)));
                            elementoItemProdutoServico.Add(new XElement("Unidade", itemProdutosServicos.SiglaUnidadeMedida));
                            elementoItemProdutoServico.Add(new XElement("ValorDesconto", Util.ToString(valorDesconto, "0.00", true)));
                            elementoItemProdutoServico.Add(new XElement("ValorAcrescimo", Util.ToString(valorAcrescimo, "0.00", true)));
                            elementoItemProdutoServico.Add(new XElement("ValorCancelamento", Util.ToString(valorCancelamento, "0.00", true)));
                            elementoItemProdutoServico.Add(new XElement("ValorTotalLiquido", Util.ToString(ValorTotalLiquido, "0.00", true)));
                            elementoProdutosServicos.Add(elementoItemProdutoServico);
                        }
                    }
                    // Every group yields at least one item element, so ProdutosServicos is never
                    // empty.
                    elementoTotalizadorParcial.Add(elementoProdutosServicos);
                    elementoTotalizadoresParciais.Add(elementoTotalizadorParcial);
                    contadorTotalizadorParcial++;
                }
            }

            // The final nesting is root ReducaoZ > Mensagem > Estabelecimento, PafEcf, Ecf in that
            // order, with DadosReducaoZ inside Ecf.
            elementoReducaoZ.Add(elementoTotalizadoresParciais);
            elementoEcf.Add(elementoReducaoZ);
            elementoMensagem.Add(elementoEstabelecimento);
            elementoMensagem.Add(elementoPafEcf);
            elementoMensagem.Add(elementoEcf);
            elementoTotalizadorParciais.Add(elementoMensagem);

            XDocument xmlDoc = new XDocument(elementoTotalizadorParciais);
            // XDocument.ToString leaves out the XML declaration, and DisableFormatting keeps the
            // text on one line. The declaration is added only when signing.
            string conteudoXML = xmlDoc.ToString(SaveOptions.DisableFormatting);

            #region "Salvando arquivo xml na pasta dos pendentes"
            // An existing record for this Redução Z is reused, so generating again overwrites its
            // content and resets it to Gerado instead of creating a duplicate.
            ArquivoBlocoXPAFECF arq = Sistema.Sessao.QueryOver<ArquivoBlocoXPAFECF>().Where(a => a.ReducaoZ.Id == rz.Id).List().FirstOrDefault();
            arq = arq ?? new ArquivoBlocoXPAFECF();
            arq.TipoArquivo = TiposArquivoXmlPAF.ReducaoZ;
            arq.Situacao = SituacoesArquivoBlocoXPAFECF.Gerado;
            arq.Conteudo = conteudoXML;
            arq.DataReferencia = rz.DataMovimento;
            arq.ReducaoZ = rz;
            // The next query is scheduled five minutes after generation.
            arq.DataHoraProximaConsulta = DateTime.Now.AddMinutes(5);

            // The file name is derived from the filled record, so the type and the Redução Z must
            // be set before this call.
            string nomeArquivo = obterNomeArquivoXML_PAFECF(arq);

            // The file is written as a pending request, not as a response.
            bool retorno = salvarArquivoXmlPAF(TiposArquivoXmlPAF.ReducaoZ, SituacaoTransmissaoArquivoXmlPAF.Pendente,
                conteudoXML, false, nomeArquivo);

            if (retorno)
            {
                // The record is persisted only if the file was written, so a disk failure leaves
                // the database unchanged.
                DAO.Salvar(arq);
            }
            #endregion
            return retorno;
        }

        /// <summary>
        /// When a URL is configured, this sends the XML and both flags to the remote Validar
        /// operation. With no URL it does nothing.
        /// </summary>
        private static void validarXML_PAFECF(string conteudoXML, bool validarPAFECFeECF,
            bool validarAssinaturaDigital)
        {
            String endPoint = definirURLEnvioXMLsPAFECF();
            if (!Util.IsNullOrTrimEmpty(endPoint))
            {
                var valBody = new ValidarRequestBody(validarPAFECFeECF, validarAssinaturaDigital, conteudoXML);
                var val = new ValidarRequest(valBody);

                // The client uses the "RecepcaoSoap" endpoint configuration, with its address
                // replaced by the configured URL.
                RecepcaoSoap rec = new RecepcaoSoapClient("RecepcaoSoap", endPoint);
                try
                {
                    ValidarResponse valRes = rec.Validar(val);
                    string res = null;
                    if (valRes.Body != null) res = valRes.Body.ValidarResult;
                }
                finally
                {
                    fecharCanalRecepcao((ICommunicationObject)rec);
                }
            }
        }

        /// <summary>
        /// Returns the service's reply to Consultar for a receipt, or an empty string when no URL
        /// is configured. Exceptions from the call are not caught here.
        /// </summary>
        private static string consultarSituacaoProcessamentoXML_PAFECF(string recibo)
        {
            string endPoint = definirURLEnvioXMLsPAFECF();
            if (Util.IsNullOrTrimEmpty(endPoint)) return string.Empty;
            else
            {
                RecepcaoSoapClient rec = new RecepcaoSoapClient("RecepcaoSoap", endPoint);
                try
                {
                    string consulta = rec.Consultar(recibo);
                    return consulta;
                }
                finally
                {
                    fecharCanalRecepcao(rec);
                }
            }
        }

        private static void fecharCanalRecepcao(ICommunicationObject canal)
        {
            if (canal.State == CommunicationState.Faulted)
            {
                canal.Abort();
                return;
            }
            try
            {
                canal.Close();
            }
            catch (CommunicationException)
            {
                canal.Abort();
            }
            catch (TimeoutException)
            {
                canal.Abort();
            }
        }

        /// <summary>
        /// Reads "Versao" and "Numero Credenciamento " plus the client's state from a cfg file in
        /// the executable folder. It returns an empty string when the file is missing, either value
        /// is blank, the version is unparsable (this case is logged) or the version differs from
        /// the running one.
        /// </summary>
        private static string obterNumeroCredenciamentoPAFECF()
        {
            string caminhoArquivo = Path.Combine(Util.PastaExecutavel, "NumeroCredenciamentoPAFECF.cfg");
            if (!File.Exists(caminhoArquivo)) return string.Empty;
            else
            {
                string versao = Util.LerCFG(caminhoArquivo, "Versao").Trim();
                string numeroCredenciamento = Util.LerCFG(caminhoArquivo, "Numero Credenciamento " + ObterUFClienteRegistro()).Trim();
                if (Util.IsNullOrTrimEmpty(versao) || Util.IsNullOrTrimEmpty(numeroCredenciamento)) return string.Empty;
                else
                {
                    try
                    {
                        Version vSalvaEmArquivo = new Version(versao);
                        // Version equality compares every component, so "1.2" in the file does not
                        // match 1.2.0, because Build is -1 on one side and 0 on the other.
                        if (vSalvaEmArquivo != Sistema.Versao) return string.Empty;
                        else return numeroCredenciamento;
                    }
                    catch (Exception ex)
                    {
                        Util.GerarLog(TiposLog.ECF, "ERRO ao ler o número de credenciamento do PAF-ECF: " + Util.GetExceptionDetails(ex));
                        return string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Any other type than ReducaoZ uses the monthly stock folders. Responses go to the
        /// receipts folder, transmitted files go to the transmitted folder, and everything else
        /// goes to pending. Any exception, including a failure to create the folders, is logged and
        /// returns false.
        /// </summary>
        private static bool salvarArquivoXmlPAF(TiposArquivoXmlPAF tipoArquivoXmlPAF,
            SituacaoTransmissaoArquivoXmlPAF situacaoTransmissaoArquivoXmlPAF,
            string conteudoArquivo, bool isArquivoResposta, string nomeArquivo)
        {
            try
            {
                if (!criarPastasXMLsPAFECF()) return false;

                string caminhoArquivoSalvar = string.Empty,
                    caminhoArquivoApagar = string.Empty;

                if (tipoArquivoXmlPAF == TiposArquivoXmlPAF.ReducaoZ)
                {
                    if (isArquivoResposta)
                        caminhoArquivoSalvar = pastaRecibosPAFReducaoZ;
                    else
                    {
                        if (situacaoTransmissaoArquivoXmlPAF == SituacaoTransmissaoArquivoXmlPAF.Transmitido)
                        {
                            caminhoArquivoSalvar = pastaArquivosPAFReducaoZTransmitidos;
                            caminhoArquivoApagar = pastaArquivosPAFReducaoZPendentes;
                        }
                        else
                            caminhoArquivoSalvar = pastaArquivosPAFReducaoZPendentes;
                    }
                }
                else
                {
                    if (isArquivoResposta)
                        caminhoArquivoSalvar = pastaRecibosPAFEstoqueMensal;
                    else
                    {
                        if (situacaoTransmissaoArquivoXmlPAF == SituacaoTransmissaoArquivoXmlPAF.Transmitido)
                        {
                            caminhoArquivoSalvar = pastaArquivosPAFEstoqueMensalTransmitidos;
                            caminhoArquivoApagar = pastaArquivosPAFEstoqueMensalPendentes;
                        }
                        else
                            caminhoArquivoSalvar = pastaArquivosPAFEstoqueMensalPendentes;
                    }
                }

                // Response files get a suffix, so "x.xml" becomes "x-Recibo.xml".
                if (isArquivoResposta)
                    nomeArquivo = nomeArquivo.Replace(".xml", "-Recibo.xml");

                caminhoArquivoSalvar = Path.Combine(caminhoArquivoSalvar, nomeArquivo);
                caminhoArquivoApagar = Path.Combine(caminhoArquivoApagar, nomeArquivo);

                // WriteAllText overwrites any file with the same name, so a re-save replaces the
                // earlier copy.
                File.WriteAllText(caminhoArquivoSalvar, conteudoArquivo);

                // The pending copy is deleted only after the transmitted copy was written, so a
                // failed write leaves the pending file in place.
                if (!isArquivoResposta
                    && situacaoTransmissaoArquivoXmlPAF == SituacaoTransmissaoArquivoXmlPAF.Transmitido)
                {
                    if (File.Exists(caminhoArquivoApagar))
                        File.Delete(caminhoArquivoApagar);
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.ECF, "ERRO ao salvar arquivo xml PAF (2): " + Util.GetExceptionDetails(ex));
                return false;
            }

            return true;
        }

        /// <summary>
        /// All six folders are created on every save. Directory.CreateDirectory does nothing for
        /// folders that already exist, and any failure is logged and returns false.
        /// </summary>
        private static bool criarPastasXMLsPAFECF()
        {
            try
            {
                Directory.CreateDirectory(pastaArquivosPAFReducaoZPendentes);
                Directory.CreateDirectory(pastaArquivosPAFReducaoZTransmitidos);
                Directory.CreateDirectory(pastaArquivosPAFEstoqueMensalPendentes);
                Directory.CreateDirectory(pastaArquivosPAFEstoqueMensalTransmitidos);
                Directory.CreateDirectory(pastaRecibosPAFReducaoZ);
                Directory.CreateDirectory(pastaRecibosPAFEstoqueMensal);

                return true;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.ECF, "ERRO ao criar pastas para os XMLs PAF (1): " + Util.GetExceptionDetails(ex));
                return false;
            }
        }

        /// <summary>
        /// The content is parsed first, so malformed XML throws before signing. Text already
        /// containing "&lt;Signature" is returned unchanged and not rewritten. Otherwise
        /// ComunicacaoPFSOA signs tagAssinar within tagDestino. Its reply is accepted only if it is
        /// longer than the input and contains no "&lt;Exception". In that case the reply is
        /// prefixed with an XML declaration and written over caminhoArquivo. Any other reply is
        /// logged and turned into an empty string, which callers treat as a failure.
        /// </summary>
        private static string assinarArquivoXml(string caminhoArquivo, string arquivoXml,
                string tagAssinar, string tagDestino)
        {
            string arquivoXmlAssinado = string.Empty;
            XDocument testLoadResultXDoc = XDocument.Parse(arquivoXml);
            if (!arquivoXml.Contains("<Signature"))
            {
                arquivoXmlAssinado = ComunicacaoPFSOA.AssinarArquivoXml(arquivoXml, tagAssinar, tagDestino);
                if (!Util.IsNullOrTrimEmpty(arquivoXmlAssinado))
                {
                    if (arquivoXmlAssinado.Length > arquivoXml.Length
                       && !arquivoXmlAssinado.Contains("<Exception"))
                    {
                        // The declaration text is the standard one for version 1.0 with utf-8
                        // encoding, placed in front of the signed message.
                        arquivoXmlAssinado = new XDeclaration("1.0", "utf-8", null).ToString() + arquivoXmlAssinado;
                        File.WriteAllText(caminhoArquivo, arquivoXmlAssinado);
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.ECF,
                            String.Format("ERRO: Retorno indevido do PFSOA ao assinar o arquivo {0} (Bloco X PAF-ECF): {1}",
                            caminhoArquivo, arquivoXmlAssinado));

                        arquivoXmlAssinado = string.Empty;
                    }
                }
            }
            else
            {
                arquivoXmlAssinado = arquivoXml;
            }

            return arquivoXmlAssinado;
        }

        /// <summary>
        /// The stored content is written to the Redução Z pending folder, its accreditation number
        /// is refreshed and it is parsed again. A read or parse failure is logged and returns with
        /// enviouArquivo false and the record untouched. After the attempt, the file ends up in the
        /// transmitted folder when enviouArquivo is true, or back in pending otherwise.
        /// </summary>
        private static void tratarEnvioArquivoPAF(ArquivoBlocoXPAFECF arq, out bool enviouArquivo)
        {
            enviouArquivo = false;
            XDocument arqXML = null;

            string caminhoArquivo = Path.Combine(pastaArquivosPAFReducaoZPendentes, obterNomeArquivoXML_PAFECF(arq));
            File.WriteAllText(caminhoArquivo, arq.Conteudo);

            try
            {
                corrigirNumeroCredenciamentoPAFECF_XML(caminhoArquivo);

                arqXML = XDocument.Parse(File.ReadAllText(caminhoArquivo));
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.ECF, String.Format("ERRO ao ler o arquivo XML (Bloco X PAF-ECF) {0}: {1}", caminhoArquivo, Util.GetExceptionDetails(ex)));
                return;
            }

            bool retSalvarArquivoXmlPAF = false;
            string conteudoXMLRetornoSefaz = string.Empty;
            string conteudoXMLSalvar = arqXML.ToString(SaveOptions.DisableFormatting);
            string conteudoXMLEnviar = conteudoXMLSalvar;

            string tagDestino = "ReducaoZ";
            if (arq.TipoArquivo == TiposArquivoXmlPAF.Estoque)
                tagDestino = "Estoque";

            String endPoint = definirURLEnvioXMLsPAFECF();
            if (Util.IsNullOrTrimEmpty(endPoint))
            {
                // With no URL the record is marked ErroTransmissao, yet enviouArquivo is true, so
                // the block at the end moves the file to the transmitted folder.
                enviouArquivo = true;
                arq.Situacao = SituacoesArquivoBlocoXPAFECF.ErroTransmissao;
                DAO.Salvar(arq);
            }
            else
            {
                // Any signature is removed from the file on disk. The signing then works on
                // conteudoXMLSalvar, which is read again after this removal.
                retirarAssinaturaXML(caminhoArquivo);
                conteudoXMLSalvar = XDocument.Parse(File.ReadAllText(caminhoArquivo)).ToString(SaveOptions.DisableFormatting);

                conteudoXMLEnviar =
                    assinarArquivoXml(caminhoArquivo, conteudoXMLSalvar, "Mensagem", tagDestino);
                // If signing fails, nothing is sent and the record is not saved. The unsigned
                // content is rewritten to pending at the end.
                if (!Util.IsNullOrTrimEmpty(conteudoXMLEnviar))
                {
                    XDocument arqXMLAssinado = null;
                    try
                    {
                        arqXMLAssinado = XDocument.Parse(conteudoXMLEnviar, LoadOptions.None);
                    }
                    catch (Exception ex)
                    {
                        Util.GerarLog(TiposLog.ECF,
                            String.Format("ERRO ao ler o XML assinado pelo PFSOA (Bloco X PAF-ECF): {0}\r\nXML: {1}",
                            Util.GetExceptionDetails(ex), conteudoXMLEnviar));
                        return;
                    }

                    bool isErroTransmissao = false;
                    bool recusado;
                    Guid recibo;
                    // enviarArquivoPAF reports whether the file went out, whether it was rejected,
                    // whether a transmission error occurred, the receipt and the response text.
                    enviouArquivo = enviarArquivoPAF(arq.TipoArquivo, arqXMLAssinado, caminhoArquivo, out conteudoXMLRetornoSefaz, out recusado, out isErroTransmissao, out recibo);
                    // On rejection the receipt and response are not stored, and the file's
                    // signature is removed again so the next attempt re-signs it.
                    if (recusado)
                    {
                        arq.Situacao = SituacoesArquivoBlocoXPAFECF.RetornoDocumentoRejeitado;
                        retirarAssinaturaXML(caminhoArquivo);
                    }
                    else
                    {
                        // A Guid.Empty receipt is stored as null. The status becomes
                        // EmProcessamento only with a receipt and no error, and otherwise it is
                        // left as it was. On an error the signed content replaces the stored one.
                        arq.GuidRecibo = recibo == Guid.Empty ? null : recibo.ToString();
                        arq.RetornoSefaz = conteudoXMLRetornoSefaz;
                        if (isErroTransmissao)
                        {
                            arq.Situacao = SituacoesArquivoBlocoXPAFECF.ErroTransmissao;
                            arq.Conteudo = conteudoXMLEnviar;
                        }
                        else if (arq.GuidRecibo != null)
                            arq.Situacao = SituacoesArquivoBlocoXPAFECF.EmProcessamento;
                    }
                    DAO.Salvar(arq);
                }
            }

            string nomeArquivo = Path.GetFileName(caminhoArquivo);

            // When sent, the signed content goes to the transmitted folder, which deletes the
            // pending copy. The response is saved as a -Recibo file only when it is non-empty.
            if (enviouArquivo)
            {
                retSalvarArquivoXmlPAF = salvarArquivoXmlPAF(arq.TipoArquivo, SituacaoTransmissaoArquivoXmlPAF.Transmitido,
                        conteudoXMLEnviar, false, nomeArquivo);

                if (retSalvarArquivoXmlPAF && !Util.IsNullOrTrimEmpty(conteudoXMLRetornoSefaz))
                    retSalvarArquivoXmlPAF = salvarArquivoXmlPAF(arq.TipoArquivo, SituacaoTransmissaoArquivoXmlPAF.Transmitido,
                        conteudoXMLRetornoSefaz, true, nomeArquivo);
            }
            else
            {
                retSalvarArquivoXmlPAF = salvarArquivoXmlPAF(arq.TipoArquivo, SituacaoTransmissaoArquivoXmlPAF.Pendente,
                        conteudoXMLSalvar, false, nomeArquivo);
            }
        }

        /// <summary>
        /// The NumeroCredenciamento tag is replaced with the currently configured value, which may
        /// be empty, so older files carry the current number.
        /// </summary>
        private static void corrigirNumeroCredenciamentoPAFECF_XML(string caminhoArquivo)
        {
            Util.EditarTagXML_MetodoSimples(caminhoArquivo, "NumeroCredenciamento",
                obterNumeroCredenciamentoPAFECF());
        }


        /// <summary>
        /// Gera o arquivo XML para o PAF-ECF
        /// </summary>
        /// <param name="rz">Redução Z</param>
        private static bool gerarXMLReducaoZ_PAFECF(Data.ReducaoZ rz)
        {
            string tipoItemVenda = string.Empty;
            XElement totalizadorParcial = null;
            string codigoAliquota = string.Empty;
            double valorTotal = 0.0;

            IList<ItemVenda> itensVenda = new List<ItemVenda>();
            DateTime dataMovimento = rz.DataMovimento;

            // Monta o XML

            #region

            XElement reducaoZ = new XElement("ReducaoZ", new XAttribute("Versao", "1.0"));

            XElement mensagem = new XElement("Mensagem");

            XElement estabelecimento = new XElement("Estabelecimento");
            estabelecimento.Add(new XElement("Ie", Util.ObterApenasNumeros(Sistema.Empresa.InscricaoEstadual)));

            XElement pafEcf = new XElement("PafEcf");
            pafEcf.Add(new XElement("NumeroCredenciamento", obterNumeroCredenciamentoPAFECF()));

            XElement ecf = new XElement("Ecf");
            ecf.Add(new XElement("NumeroFabricacao", rz.ECF.NumeroSerie));

            XElement dadosReducaoZ = new XElement("DadosReducaoZ");
            dadosReducaoZ.Add(new XElement("DataReferencia", dataMovimento.ToString("yyyy-MM-dd")));
            dadosReducaoZ.Add(new XElement("DataHoraEmissao", rz.DataHoraEmissao.ToString("yyyy-MM-ddTHH:mm:ss")));
            dadosReducaoZ.Add(new XElement("CRZ", rz.ContadorReducaoZ.ToString("0000")));

            // Under this mode COO is written with 9 digits, otherwise with 6. The value must fit
            // the width, because the "0" format pads but never truncates.
            if (Melnorel.RenlaZa.ECF.ControleECF.ECFConvenio0909)
                dadosReducaoZ.Add(new XElement("COO", rz.ContadorOrdemOperacao.ToString("000000000")));
            else
                dadosReducaoZ.Add(new XElement("COO", rz.ContadorOrdemOperacao.ToString("000000")));

            dadosReducaoZ.Add(new XElement("CRO", rz.ContadorReinicioOperacao.ToString("000")));
            // Amounts go out as integer cents, zero-padded with no separator. For example, 1234.56
            // * 100 formats as 00000000123456 (14 digits), and GT uses 18 digits. The custom
            // format rounds the double to a whole number, which absorbs float error such as
            // 123455.99999.
            dadosReducaoZ.Add(new XElement("VendaBrutaDiaria", (rz.TotalVendaBruta * 100.0).ToString(new String('0', 14))));
            dadosReducaoZ.Add(new XElement("GT", (rz.TotalGeral * 100.0).ToString(new String('0', 18))));
                        
            XElement totalizadoresParciais = new XElement("TotalizadoresParciais");

            // The same date is passed as both start and end, which limits the query to the single
            // day being reduced.
            IList<Data.Venda> vendas = Venda.RecuperarVendasPorPeriodoECF_ParaXMLReducaoZ(dataMovimento, dataMovimento, rz.ECF.Id);

            foreach (Data.Venda v in vendas)
            {
                // Items from every sale are merged into one list before grouping, so the totals
                // cover the whole day for this ECF.
                itensVenda = itensVenda.Concat(v.Itens).ToList();
            }

            foreach (var x in itensVenda.GroupBy(i => i.TipoTributacao))
            {
                tipoItemVenda = string.Empty;

                switch (x.Key)
                {
                    case TiposTributacaoItemVenda.ICMSCOD00:
                    case TiposTributacaoItemVenda.ICMSCOD10:
                    case TiposTributacaoItemVenda.ICMSCOD20:
                    case TiposTributacaoItemVenda.ICMSCOD60:
                        tipoItemVenda = "Produto";
                        break;
                    case TiposTributacaoItemVenda.ISSQN:
                    case TiposTributacaoItemVenda.RetencaoISSQN:
                    case TiposTributacaoItemVenda.ISSQNIntegral:
                    case TiposTributacaoItemVenda.ISSQNIntragralIPI:
                        tipoItemVenda = "Servico";
                        break;
                    default:
                        // Tax types not listed here get no totalizer and no product lines at all.
                        continue;
                }                

                // Only ICMSCOD00 and ISSQN items are split by their tax percentage. Every other
                // type falls under key 0, so it yields one totalizer for the whole tax type.
                foreach (var y in x.GroupBy(i => i.TipoTributacao == TiposTributacaoItemVenda.ICMSCOD00 || i.TipoTributacao == TiposTributacaoItemVenda.ISSQN ? i.PercentualImposto : 0))
                {                    
                    // The ECF rate index comes from the first item of the group, so all items in
                    // one rate group are expected to share it.
                    codigoAliquota = obterCodigoTributacaoFisco(x.Key,y.First().IndiceAliquotaECF,y.Key);
                    // The partial total counts only finalized items inside finalized sales.
                    // Cancelled amounts are reported per product in ValorCancelamento instead.
                    valorTotal = y.Where(i => i.Situacao == SituacoesItemVenda.Finalizado && i.Venda.Situacao == SituacoesVenda.Finalizada).Sum(i => i.ValorTotal);

                    totalizadorParcial = new XElement("TotalizadorParcial");
                    totalizadorParcial.Add(new XElement("Nome", codigoAliquota));
                    totalizadorParcial.Add(new XElement("Valor", Util.ToString(valorTotal, "0.00", true)));

                    XElement produtosServicos = new XElement("ProdutosServicos");

                    foreach (var z in y.GroupBy(i => new { i.CodigoFiscal}))
                    {
                        string codigoGTIN = string.Empty;
                        string codigoCEST = string.Empty;
                        string codigoNCM = string.Empty;

                        // An item counts as cancelled if the item itself was cancelled or its sale
                        // was cancelled or deleted. Items in any other state fall into neither
                        // list and are left out of every sum.
                        List<ItemVenda> itensCancelados = z.Where(i => i.Situacao == SituacoesItemVenda.Cancelado || i.Venda.Situacao == SituacoesVenda.Cancelada || i.Venda.Situacao == SituacoesVenda.Excluida).ToList();
                        List<ItemVenda> itensNaoCancelados = z.Where(i => i.Situacao == SituacoesItemVenda.Finalizado &&  i.Venda.Situacao == SituacoesVenda.Finalizada ).ToList();
                        double quantidadeTotal = itensNaoCancelados.Sum(i => i.Quantidade);
                        double valorTotalLiquido = itensNaoCancelados.Sum(i => i.ValorTotal);

                        double valorDesconto = itensNaoCancelados.Where(i => i.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto).Sum(i => i.ValorDescontoAcrescimo);
                        double valorAcrescimo = (itensNaoCancelados.Where(i => i.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo).Sum(i => i.ValorDescontoAcrescimo));

                        double valorCancelado = itensCancelados.Sum(i => i.ValorTotal);

                        // The first item of the group supplies the description, unit and fiscal
                        // codes for every line sharing this CodigoFiscal.
                        ItemVenda item = z.FirstOrDefault();

                        if (item != null)
                        {
                            XElement produto = new XElement(tipoItemVenda);

                            produto.Add(new XElement("Descricao", item.DescricaoItem));

                            // Items with neither a product nor a fuel record get no CodigoGTIN,
                            // CodigoCEST or CodigoNCMSH elements.
                            if (item.Produto != null && item.Produto.Id > 0)
                            {
                                if (item.Produto.CodigosBarras != null)
                                {
                                    // Only a barcode flagged as GTIN is used; when there are
                                    // several, the first one wins.
                                    if (item.Produto.CodigosBarras.Any(c => c.PadraoGTIN))
                                    {
                                        codigoGTIN = item.Produto.CodigosBarras.First(c => c.PadraoGTIN).CodigoBarra;
                                    }
                                }

                                codigoCEST = item.Produto.CodigoCEST;
                                codigoNCM = item.Produto.CodigoNCM;

                                if (Util.IsNullOrTrimEmpty(codigoNCM))
                                {
                                    // An empty NCM is written as "00" so that the element is never
                                    // blank.
                                    codigoNCM = "00";
                                }

                                produto.Add(new XElement("CodigoGTIN", codigoGTIN ?? String.Empty));
                                produto.Add(new XElement("CodigoCEST", codigoCEST ?? String.Empty));
                                produto.Add(new XElement("CodigoNCMSH", codigoNCM));
                            }
                            else if (item.Combustivel != null && item.Combustivel.Id > 0)
                            {                       
                                // Fuel has no barcode, so CodigoGTIN stays empty in this branch.
                                codigoCEST = item.Combustivel.CodigoCEST;
                                codigoNCM = item.Combustivel.CodigoNCM;

                                if (Util.IsNullOrTrimEmpty(codigoNCM))
                                {
                                    codigoNCM = "00";
                                }

                                produto.Add(new XElement("CodigoGTIN", codigoGTIN ?? String.Empty));
                                produto.Add(new XElement("CodigoCEST", codigoCEST ?? String.Empty));
                                produto.Add(new XElement("CodigoNCMSH", codigoNCM));
                            }

                            produto.Add(new XElement("CodigoProprio", item.CodigoFiscal));
                            produto.Add(new XElement("Quantidade", Util.ToString(quantidadeTotal, "0.00", true)));
                            produto.Add(new XElement("Unidade", item.SiglaUnidadeMedida));
                            produto.Add(new XElement("ValorDesconto", Util.ToString(valorDesconto, "0.00", true)));
                            produto.Add(new XElement("ValorAcrescimo", Util.ToString(valorAcrescimo, "0.00", true)));
                            produto.Add(new XElement("ValorCancelamento", Util.ToString(valorCancelado, "0.00", true)));
                            produto.Add(new XElement("ValorTotalLiquido", Util.ToString(valorTotalLiquido, "0.00", true)));

                            produtosServicos.Add(produto);
                        }

                    }

                    totalizadorParcial.Add(produtosServicos);
                    totalizadoresParciais.Add(totalizadorParcial);
                }
            }

            dadosReducaoZ.Add(totalizadoresParciais);

            ecf.Add(dadosReducaoZ);
            mensagem.Add(estabelecimento);
            mensagem.Add(pafEcf);
            mensagem.Add(ecf);

            reducaoZ.Add(mensagem);

            XDocument xmlDoc = new XDocument(reducaoZ);

            #endregion            

            string conteudoXML = xmlDoc.ToString(SaveOptions.DisableFormatting);
            // The file name is read back from the NumeroFabricacao and DataReferencia elements, so
            // it can only be built after those elements exist in the document.
            string nomeArquivo = obterNomeArquivoXML_PAFECF(TiposArquivoXmlPAF.PAFECFReducaoZ, xmlDoc);

            // The file is first filed as pending, unsigned. Signing and transmission happen later,
            // in tratarEnvioArquivoPAF.
            return salvarArquivoXmlPAF(TiposArquivoXmlPAF.PAFECFReducaoZ, SituacaoTransmissaoArquivoXmlPAF.ArquivoXMLPendente, conteudoXML, false, nomeArquivo);
        }

        #endregion
    }
}
