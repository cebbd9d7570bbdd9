/*
 * Builds the daily Z-reduction XML for PAF-ECF from the fiscal printer reading and that day's
 * sales, grouping sold items by taxation type, tax rate and fiscal code into partial totalizers,
 * and stores it as a pending file through salvarArquivoXmlPAF. When a stored file is handled for
 * sending, tratarEnvioArquivoPAF rewrites its credential number, strips any old signature, signs
 * it and passes it to enviarArquivoPAF, then saves it to the transmitted or pending folder. The
 * folder paths are static fields shared across the partial class, and criarPastasXMLsPAFECF
 * creates them before every save. An empty web-service address from definirURLEnvioXMLsPAFECF
 * skips signing and sending, and the file is then treated as sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        #region ECF

        /// <summary>
        /// Gera o arquivo XML para o PAF-ECF
        /// </summary>
        /// <param name="rz">Redução Z</param>
        private static bool gerarXMLReducaoZ_PAFECF(ReducaoZ rz)
        {
            // These working variables are declared once and overwritten on every pass of the
            // grouping loops below.
            string tipoItemVenda = string.Empty;
            XElement totalizadorParcial = null;
            string codigoAliquota = string.Empty;
            double valorTotal = 0.0;

            // Starts empty and grows by one sale's items at a time, so it ends up holding every
            // item of every sale returned for the day.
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

            // The COO width depends on the printer mode: 1234 becomes "000001234" under
            // ECFConvenio0909 and "001234" otherwise.
            if (ControleECF.ECFConvenio0909)
                dadosReducaoZ.Add(new XElement("COO", rz.ContadorOrdemOperacao.ToString("000000000")));
            else
                dadosReducaoZ.Add(new XElement("COO", rz.ContadorOrdemOperacao.ToString("000000")));

            dadosReducaoZ.Add(new XElement("CRO", rz.ContadorReinicioOperacao.ToString("000")));
            // Amounts are written as whole cents, zero-padded: a gross sale of 1234.56 becomes
            // 123456 and then "00000000123456" (14 digits); GT uses 18 digits the same way.
            dadosReducaoZ.Add(new XElement("VendaBrutaDiaria", (rz.TotalVendaBruta * 100.0).ToString(new String('0', 14))));
            dadosReducaoZ.Add(new XElement("GT", (rz.TotalGeral * 100.0).ToString(new String('0', 18))));
                        
            XElement totalizadoresParciais = new XElement("TotalizadoresParciais");

            // Start and end are both the movement date, so only that single day's sales on this
            // ECF are read.
            IList<Data.Venda> vendas = Venda.RecuperarVendasPorPeriodoECF_ParaXMLReducaoZ(dataMovimento, dataMovimento, rz.ECF.Id);

            foreach (Data.Venda v in vendas)
            {
                itensVenda = itensVenda.Concat(v.Itens).ToList();
            }

            // Items are grouped first by taxation type, and the switch maps each group to the
            // element name used for its entries.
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
                    // Here continue applies to the enclosing foreach, so taxation types not listed
                    // above produce no totalizer and no product entries at all.
                    default:
                        continue;
                }                

                // The second grouping key is the tax rate only for ICMSCOD00 and ISSQN, and 0 for
                // every other type: ICMSCOD00 items at 18 and 12 percent give two totalizers,
                // while all ICMSCOD10 items fall into one.
                foreach (var y in x.GroupBy(i => i.TipoTributacao == TiposTributacaoItemVenda.ICMSCOD00 || i.TipoTributacao == TiposTributacaoItemVenda.ISSQN ? i.PercentualImposto : 0))
                {                    
                    // The totalizer name comes from the taxation type, the rate key and the ECF
                    // rate index of the group's first item; indexes of the other items in the
                    // group are not consulted.
                    codigoAliquota = obterCodigoTributacaoFisco(x.Key,y.First().IndiceAliquotaECF,y.Key);
                    // The totalizer value counts only items that are finalized on sales that are
                    // finalized; cancelled items still get their own product entries below, but
                    // they add nothing here.
                    valorTotal = y.Where(i => i.Situacao == SituacoesItemVenda.Finalizado && i.Venda.Situacao == SituacoesVenda.Finalizada).Sum(i => i.ValorTotal);

                    totalizadorParcial = new XElement("TotalizadorParcial");
                    totalizadorParcial.Add(new XElement("Nome", codigoAliquota));
                    totalizadorParcial.Add(new XElement("Valor", Util.ToString(valorTotal, "0.00", true)));

                    XElement produtosServicos = new XElement("ProdutosServicos");

                    // The anonymous type with a single member compares by value, so each distinct
                    // fiscal code yields one Produto or Servico element summing all its items.
                    foreach (var z in y.GroupBy(i => new { i.CodigoFiscal}))
                    {
                        string codigoGTIN = string.Empty;
                        string codigoCEST = string.Empty;
                        string codigoNCM = string.Empty;

                        // An item counts as cancelled if it or its sale was cancelled, or if its
                        // sale was excluded; it counts as not cancelled only when both it and its
                        // sale are finalized, so items in any other state fall into neither list.
                        List<ItemVenda> itensCancelados = z.Where(i => i.Situacao == SituacoesItemVenda.Cancelado || i.Venda.Situacao == SituacoesVenda.Cancelada || i.Venda.Situacao == SituacoesVenda.Excluida).ToList();
                        List<ItemVenda> itensNaoCancelados = z.Where(i => i.Situacao == SituacoesItemVenda.Finalizado &&  i.Venda.Situacao == SituacoesVenda.Finalizada ).ToList();
                        double quantidadeTotal = itensNaoCancelados.Sum(i => i.Quantidade);
                        double valorTotalLiquido = itensNaoCancelados.Sum(i => i.ValorTotal);

                        // Discounts and surcharges are summed separately, and only over the
                        // non-cancelled items, according to each item's TipoDescontoAcrescimo.
                        double valorDesconto = itensNaoCancelados.Where(i => i.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto).Sum(i => i.ValorDescontoAcrescimo);
                        double valorAcrescimo = (itensNaoCancelados.Where(i => i.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo).Sum(i => i.ValorDescontoAcrescimo));

                        double valorCancelado = itensCancelados.Sum(i => i.ValorTotal);

                        // Description, unit and product or fuel links are taken from the group's
                        // first item, so items sharing a fiscal code are assumed to share these
                        // values.
                        ItemVenda item = z.FirstOrDefault();

                        if (item != null)
                        {
                            // The element name is the "Produto" or "Servico" chosen by the switch
                            // for the outer group.
                            XElement produto = new XElement(tipoItemVenda);

                            produto.Add(new XElement("Descricao", item.DescricaoItem));

                            // Only a linked product with a positive Id gets GTIN, CEST and NCM
                            // elements; the GTIN is the first barcode flagged PadraoGTIN, or empty
                            // when there is none.
                            if (item.Produto != null && item.Produto.Id > 0)
                            {
                                if (item.Produto.CodigosBarras != null)
                                {
                                    if (item.Produto.CodigosBarras.Any(c => c.PadraoGTIN))
                                    {
                                        codigoGTIN = item.Produto.CodigosBarras.First(c => c.PadraoGTIN).CodigoBarra;
                                    }
                                }

                                codigoCEST = item.Produto.CodigoCEST;
                                codigoNCM = item.Produto.CodigoNCM;

                                // A blank NCM is written as "00" rather than as an empty element.
                                if (Util.IsNullOrTrimEmpty(codigoNCM))
                                {
                                    codigoNCM = "00";
                                }

                                produto.Add(new XElement("CodigoGTIN", codigoGTIN ?? String.Empty));
                                produto.Add(new XElement("CodigoCEST", codigoCEST ?? String.Empty));
                                produto.Add(new XElement("CodigoNCMSH", codigoNCM));
                            }
                            else if (item.Combustivel != null && item.Combustivel.Id > 0)
                            {                       
                                // Fuel has no barcode lookup, so its CodigoGTIN element is written
                                // with the empty string set at the top of the group.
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

                            // Items linked to neither a product nor a fuel skip the GTIN, CEST and
                            // NCM elements and go straight to these common fields.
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

                    // The totalizer is attached after all of its products, and it is added even
                    // when no product element was produced.
                    totalizadorParcial.Add(produtosServicos);
                    totalizadoresParciais.Add(totalizadorParcial);
                }
            }

            // Assembly runs inside out: totalizers go into DadosReducaoZ, that goes into Ecf, and
            // Mensagem holds Estabelecimento, PafEcf and Ecf in that order under the root
            // ReducaoZ.
            dadosReducaoZ.Add(totalizadoresParciais);

            ecf.Add(dadosReducaoZ);
            mensagem.Add(estabelecimento);
            mensagem.Add(pafEcf);
            mensagem.Add(ecf);

            reducaoZ.Add(mensagem);

            XDocument xmlDoc = new XDocument(reducaoZ);

            #endregion            

            // Saved without indentation, so the stored text matches what later gets signed and
            // sent.
            string conteudoXML = xmlDoc.ToString(SaveOptions.DisableFormatting);
            // The name is read back from the built document's NumeroFabricacao and DataReferencia,
            // giving ReducaoZ-{serial}-{yyyy-MM-dd}.xml.
            string nomeArquivo = obterNomeArquivoXML_PAFECF(TiposArquivoXmlPAF.PAFECFReducaoZ, xmlDoc);

            // Stored as a pending, non-response file; the return value is only whether the save
            // succeeded, not whether anything was transmitted.
            return salvarArquivoXmlPAF(TiposArquivoXmlPAF.PAFECFReducaoZ, SituacaoTransmissaoArquivoXmlPAF.ArquivoXMLPendente, conteudoXML, false, nomeArquivo);
        }

        /// <summary>
        /// Sends the content to the web service's Validar operation with the two validation flags,
        /// and only when a sending address is configured.
        /// </summary>
        private static void validarXML_PAFECF(string conteudoXML, bool validarPAFECFeECF, bool validarAssinaturaDigital)
        {
            string urlWS = definirURLEnvioXMLsPAFECF();

            if (!Util.IsNullOrTrimEmpty(urlWS))
            {
                WSEnvioArquivosPAF.ValidarRequest request = new WSEnvioArquivosPAF.ValidarRequest(new WSEnvioArquivosPAF.ValidarRequestBody(validarPAFECFeECF, validarAssinaturaDigital, conteudoXML));
                // The client uses the "RecepcaoSoap" endpoint configuration with its address
                // replaced by the configured URL.
                WSEnvioArquivosPAF.RecepcaoSoap cliente = new WSEnvioArquivosPAF.RecepcaoSoapClient("RecepcaoSoap", urlWS);
                WSEnvioArquivosPAF.ValidarResponse resposta;
                try
                {
                    // The channel is closed on success and aborted on any failure before the
                    // exception is rethrown, so a faulted channel is never closed normally.
                    resposta = cliente.Validar(request);
                    ((WSEnvioArquivosPAF.RecepcaoSoapClient)cliente).Close();
                }
                catch
                {
                    ((WSEnvioArquivosPAF.RecepcaoSoapClient)cliente).Abort();
                    throw;
                }

                if (resposta.Body != null)
                {
                    string resultado = resposta.Body.ValidarResult;
                }
            }
        }

        /// <summary>
        /// Asks the web service for the processing status of a receipt number; with no configured
        /// address it returns an empty string without any call.
        /// </summary>
        private static string consultarSituacaoProcessamentoXML_PAFECF(string recibo)
        {
            string urlWS = definirURLEnvioXMLsPAFECF();

            if (Util.IsNullOrTrimEmpty(urlWS))
            {
                return string.Empty;
            }
            else
            {
                // As in validarXML_PAFECF, Close runs only after a successful call and Abort on
                // failure, and the exception is rethrown to the caller.
                WSEnvioArquivosPAF.RecepcaoSoapClient cliente = new WSEnvioArquivosPAF.RecepcaoSoapClient("RecepcaoSoap", urlWS);
                try
                {
                    string retorno = cliente.Consultar(recibo);
                    cliente.Close();
                    return retorno;
                }
                catch
                {
                    cliente.Abort();
                    throw;
                }
            }
        }

        /// <summary>
        /// Obtém o número de credenciamento do PAF-ECF no arquivo NumeroCredenciamentoPAFECF.cfg
        /// </summary>
        /// <returns>Número de credenciamento do PAF-EFC</returns>
        private static string obterNumeroCredenciamentoPAFECF()
        {
            // The .cfg file sits beside the executable and holds a Versao key plus one credential
            // key per state, selected by appending the client's state code.
            string caminhoArquivo = Path.Combine(Util.PastaExecutavel, "NumeroCredenciamentoPAFECF.cfg");

            // An empty result here and in every branch below leaves the NumeroCredenciamento
            // element empty rather than stopping XML generation.
            if (!File.Exists(caminhoArquivo))
            {
                return string.Empty;
            }

            string versaoEC = Util.LerCFG(caminhoArquivo, "Versao").Trim();
            string numeroCredenciamentoPAFECF = Util.LerCFG(caminhoArquivo, "Numero Credenciamento " + ObterUFClienteRegistro()).Trim();

            if (Util.IsNullOrTrimEmpty(versaoEC) || Util.IsNullOrTrimEmpty(numeroCredenciamentoPAFECF))
            {
                return string.Empty;
            }
            else
            {
                try
                {
                    Version v = new Version(versaoEC);
                    if (v != Sistema.Versao)
                    {
                        return string.Empty;
                    }
                    else
                    {
                        return numeroCredenciamentoPAFECF;
                    }
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.ERRO, "ERRO ao ler o número de credenciamento do PAF-ECF: " + Util.GetExceptionDetails(ex));
                    return string.Empty;
                }
            }
        }

        #endregion

        #region Métodos compartilhados e gerais

        /// <summary>
        /// Salva arquivo XML PAF
        /// </summary>
        /// <param name="tipoArquivoXmlPAF">Tipo de arquivo XML PAF</param>
        /// <param name="situacaoTransmissaoArquivoXmlPAF">Situação de transmissão do arquivo XML PAF</param>
        /// <param name="conteudoArquivo">Conteúdo do arquivo</param>
        /// <param name="isArquivoResposta">Indica se é um arquivo de resposta</param>
        /// <param name="nomeArquivo">Nome do arquivo</param>
        /// <returns><b>true</b> caso tenha conseguido salvar o arquivo. <b>false</b> caso contrário.</returns>
        private static bool salvarArquivoXmlPAF(TiposArquivoXmlPAF tipoArquivoXmlPAF, SituacaoTransmissaoArquivoXmlPAF situacaoTransmissaoArquivoXmlPAF, string conteudoArquivo, bool isArquivoResposta, string nomeArquivo)
        {
            // Chooses the folder from the file type, the response flag and the transmission state,
            // writes the file there if absent and, for transmitted files, deletes the pending
            // copy.
            try
            {
                if (!criarPastasXMLsPAFECF())
                {
                    return false;
                }
                else
                {
                    string caminhoArquivo = string.Empty;
                    string caminhoArquivoExcluir = string.Empty;

                    // Every type other than PAFECFReducaoZ is routed to the monthly stock folders.
                    if (tipoArquivoXmlPAF == TiposArquivoXmlPAF.PAFECFReducaoZ)
                    {
                        if (isArquivoResposta)
                        {
                            caminhoArquivo = pastaRecibosPAFReducaoZ;
                        }
                        else if (situacaoTransmissaoArquivoXmlPAF == SituacaoTransmissaoArquivoXmlPAF.ArquivoXMLTransmitido)
                        {
                            caminhoArquivo = pastaArquivosPAFReducaoZTransmitidos;
                            // Only the transmitted case sets a file to delete, because the pending
                            // copy is then no longer needed.
                            caminhoArquivoExcluir = pastaArquivosPAFReducaoZPendentes;
                        }
                        else
                        {
                            caminhoArquivo = pastaArquivosPAFReducaoZPendentes;
                        }
                    }
                    else
                    {
                        if (isArquivoResposta)
                        {
                            caminhoArquivo = pastaRecibosPAFEstoqueMensal;
                        }
                        else if (situacaoTransmissaoArquivoXmlPAF == SituacaoTransmissaoArquivoXmlPAF.ArquivoXMLTransmitido)
                        {
                            caminhoArquivo = pastaArquivosPAFEstoqueMensalTransmitidos;
                            caminhoArquivoExcluir = pastaArquivosPAFEstoqueMensalPendentes;
                        }
                        else
                        {
                            caminhoArquivo = pastaArquivosPAFEstoqueMensalPendentes;
                        }
                    }

                    if (isArquivoResposta)
                    {
                        // Response files keep the original name with a suffix: ReducaoZ-X-D.xml
                        // becomes ReducaoZ-X-D-Recibo.xml.
                        nomeArquivo = nomeArquivo.Replace(".xml", "-Recibo.xml");
                    }

                    caminhoArquivo = Path.Combine(caminhoArquivo, nomeArquivo);
                    // When no deletion folder was chosen this is just the bare file name, and it
                    // is used only in the transmitted case, where a folder is always set.
                    caminhoArquivoExcluir = Path.Combine(caminhoArquivoExcluir, nomeArquivo);

                    // An existing file is never overwritten, so saving the same name twice keeps
                    // the first content and still returns true.
                    if (!File.Exists(caminhoArquivo))
                    {
                        using (StreamWriter sw = File.CreateText(caminhoArquivo))
                        {
                            sw.Write(conteudoArquivo);
                            sw.Close();
                        }
                    }

                    // The pending copy is removed only after the transmitted copy has been written
                    // or was already there, so the file stays in at least one folder.
                    if (!isArquivoResposta && (situacaoTransmissaoArquivoXmlPAF == SituacaoTransmissaoArquivoXmlPAF.ArquivoXMLTransmitido && File.Exists(caminhoArquivoExcluir)))
                    {
                        File.Delete(caminhoArquivoExcluir);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any I/O failure, including a failed deletion, is logged and reported as false.
                Util.GerarLog(TiposLog.ERRO, "ERRO ao salvar arquivo xml PAF (2): " + Util.GetExceptionDetails(ex));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing for folders that already exist, so this can run
        /// before every save.
        /// </summary>
        private static bool criarPastasXMLsPAFECF()
        {
            try
            {
                System.IO.Directory.CreateDirectory(pastaArquivosPAFReducaoZPendentes);
                System.IO.Directory.CreateDirectory(pastaArquivosPAFReducaoZTransmitidos);
                System.IO.Directory.CreateDirectory(pastaArquivosPAFEstoqueMensalPendentes);
                System.IO.Directory.CreateDirectory(pastaArquivosPAFEstoqueMensalTransmitidos);
                System.IO.Directory.CreateDirectory(pastaRecibosPAFReducaoZ);
                System.IO.Directory.CreateDirectory(pastaRecibosPAFEstoqueMensal);
                return true;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.ERRO, "ERRO ao criar pastas para os XMLs PAF (1): " + Util.GetExceptionDetails(ex));
                return false;
            }
        }

        private static string assinarArquivoXml(string caminhoArquivo, string arquivoXml, string tagAssinar, string tagDestino)
        {
            string resultado = string.Empty;

            // Parsing only checks that the text is well-formed XML and throws before any signing
            // if it is not.
            XDocument.Parse(arquivoXml);

            // Content that already contains a signature is returned unchanged, and the file is not
            // rewritten.
            if (!arquivoXml.Contains("<Signature"))
            {
                //Assinar arquivo
                resultado = ComunicacaoPFSOA.AssinarArquivoXml(arquivoXml, tagAssinar, tagDestino);
                
                if (!Util.IsNullOrTrimEmpty(resultado))
                {
                    // The signed text gets an XML declaration prepended and overwrites the file;
                    // an empty result leaves the file untouched and returns empty, which makes the
                    // caller skip sending.
                    resultado = (new XDeclaration("1.0", "utf-8", null)).ToString() + resultado;
                    System.IO.File.WriteAllText(caminhoArquivo, resultado);
                }
            }
            else
            {
                resultado = arquivoXml;
            }

            return resultado;
        }

        /// <summary>
        /// Returns whether the file was saved to its next folder, while enviouArquivo reports
        /// whether it counts as sent.
        /// </summary>
        private static bool tratarEnvioArquivoPAF(string caminhoArquivo, TiposArquivoXmlPAF tipoArquivoXmlPAF, out bool enviouArquivo)
        {
            // The stored credential number is replaced by the current configured value before the
            // file is read, so files created under another version or state are corrected.
            corrigirNumeroCredenciamentoPAFECF_XML(caminhoArquivo);

            XDocument doc = XDocument.Parse(System.IO.File.ReadAllText(caminhoArquivo));
            enviouArquivo = false;
            bool salvouArquivo = false;
            string conteudoXmlResposta = string.Empty;

            string conteudoXml = doc.ToString(SaveOptions.DisableFormatting);
            // The unsigned content is what gets saved as transmitted when no sending address is
            // configured.
            string conteudoXmlEnvio = conteudoXml;

            // Monthly stock files use "Estoque" as the destination tag, and every other type uses
            // "ReducaoZ".
            string tagDestino = "ReducaoZ";

            if (tipoArquivoXmlPAF == TiposArquivoXmlPAF.PAFECFEstoqueMensal)
            {
                tagDestino = "Estoque";
            }

            //Se não tem URL de envio, nem tenta enviar o arquivo
            if (Util.IsNullOrTrimEmpty(definirURLEnvioXMLsPAFECF()))
            {
                // Without an address the file is treated as sent, so it moves to the transmitted
                // folder unsigned.
                enviouArquivo = true;
            }
            else
            {
                // A signature left on the file by an earlier attempt is removed first, so the
                // content is signed again over the current credential number.
                retirarAssinaturaXML(caminhoArquivo);
                // Read again from disk because removing the signature rewrote the file.
                conteudoXml = XDocument.Parse(System.IO.File.ReadAllText(caminhoArquivo)).ToString(SaveOptions.DisableFormatting);
                conteudoXmlEnvio = assinarArquivoXml(caminhoArquivo, conteudoXml, "Mensagem", tagDestino);

                // An empty signing result leaves enviouArquivo false, so the file is kept as
                // pending.
                if (!Util.IsNullOrTrimEmpty(conteudoXmlEnvio))
                {
                    bool excluirAssinatura;

                    // Along with the sent result, the call returns the response content and a flag
                    // asking for the signature to be removed, which is done on the file on disk.
                    enviouArquivo = enviarArquivoPAF(tipoArquivoXmlPAF, XDocument.Parse(conteudoXmlEnvio), caminhoArquivo, out conteudoXmlResposta, out excluirAssinatura);

                    if (excluirAssinatura)
                    {
                        retirarAssinaturaXML(caminhoArquivo);
                    }
                }
            }

            string nomeArquivo = Path.GetFileName(caminhoArquivo);

            if (enviouArquivo)
            {
                // The transmitted copy holds the signed content, and a receipt is stored only when
                // that save succeeded and a response was returned.
                salvouArquivo = salvarArquivoXmlPAF(tipoArquivoXmlPAF, SituacaoTransmissaoArquivoXmlPAF.ArquivoXMLTransmitido, conteudoXmlEnvio, false, nomeArquivo);

                if (salvouArquivo && !Util.IsNullOrTrimEmpty(conteudoXmlResposta))
                {
                    salvouArquivo = salvarArquivoXmlPAF(tipoArquivoXmlPAF, SituacaoTransmissaoArquivoXmlPAF.ArquivoXMLTransmitido, conteudoXmlResposta, true, nomeArquivo);
                }
            }
            else
            {
                // A file not sent is saved again as pending with its credential-corrected,
                // unsigned content.
                salvouArquivo = salvarArquivoXmlPAF(tipoArquivoXmlPAF, SituacaoTransmissaoArquivoXmlPAF.ArquivoXMLPendente, conteudoXml, false, nomeArquivo);
            }

            return salvouArquivo;
        }

        private static void corrigirNumeroCredenciamentoPAFECF_XML(string caminhoArquivo)
        {
            // The configured number may be empty, in which case the tag is written empty.
            Util.EditarTagXML_MetodoSimples(caminhoArquivo, "NumeroCredenciamento", obterNumeroCredenciamentoPAFECF());
        }

        private static void retirarAssinaturaXML(string caminhoArquivo)
        {
            // Works on raw text: it takes the first "<Signature" and the first "</Signature>" and
            // removes that span plus the two characters after the closing tag.
            string xml = File.ReadAllText(caminhoArquivo);

            int posicaoInicial = xml.IndexOf("<Signature");

            if (posicaoInicial > -1)
            {
                int posicaoFinal = xml.IndexOf("</Signature>");
                // With the tag starting at 100 and the closing tag at 900, 900 - 100 + 12 + 2 =
                // 814 characters are removed.
                xml = xml.Remove(posicaoInicial, (posicaoFinal - posicaoInicial) + "</Signature>".Length + 2);
                // Reparsing checks that the remainder is still well-formed, and saving rewrites
                // the file with default formatting; a file without a signature is left untouched.
                XDocument.Parse(xml).Save(caminhoArquivo);
            }
        }

        /// <summary>
        /// Builds the file name from values in the document, using the first matching element:
        /// EstoqueMensal-{DataReferencia}.xml, ReducaoZ-{NumeroFabricacao}-{DataReferencia}.xml, or
        /// null for any other type.
        /// </summary>
        private static string obterNomeArquivoXML_PAFECF(TiposArquivoXmlPAF tipoArquivoXmlPAF, XDocument xmlDoc)
        {
            if (tipoArquivoXmlPAF == TiposArquivoXmlPAF.PAFECFEstoqueMensal)
            {
                return string.Format("EstoqueMensal-{0}.xml", xmlDoc.Descendants("DataReferencia").FirstOrDefault().Value);
            }
            else if (tipoArquivoXmlPAF == TiposArquivoXmlPAF.PAFECFReducaoZ)
            {
                return string.Format("ReducaoZ-{0}-{1}.xml", xmlDoc.Descendants("NumeroFabricacao").FirstOrDefault().Value, xmlDoc.Descendants("DataReferencia").FirstOrDefault().Value);
            }
            else
            {
                return null;
            }
        }

        #endregion

    }
}
