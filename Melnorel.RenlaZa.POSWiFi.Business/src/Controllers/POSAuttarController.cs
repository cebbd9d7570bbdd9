/*
 * Serves the Wi-Fi POS terminals under api/pos-auttar. A test endpoint answers with a fixed
 * result. Private helpers map pending fuelings to checkout records, resolve terminal codes to
 * stored ids, find a pre-sale by terminal and transaction id, and turn its stored fiscal XML into
 * printable receipt data. Receipt building first detects the document kind from the XML elements.
 * It then either cuts the text made by the NFC-e or CF-e SAT printers into a header and a footer,
 * or, in the V1 helpers, reads each tag into structured fields. Terminal ids are cached in the
 * shared ControladorPOSAuttar.Terminais dictionary, which sits beside the company, store and POS
 * codes the checkouts use.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.POSWiFi.Business.Auttar;
using Melnorel.RenlaZa.POSWiFi.Business.Filters;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Xml.Linq;
using NFCe = Melnorel.RenlaZa.Business.NFCe;

namespace Melnorel.RenlaZa.POSWiFi.Business.Controllers
{
    /// <summary>
    /// All routes here sit under api/pos-auttar, so the test action answers at
    /// api/pos-auttar/teste, and the filter attribute applies to every action.
    /// </summary>
    [RoutePrefix("api/pos-auttar")]
    [ValidacaoConexaoBancoDadosFilter]
    public class POSAuttarController : ApiController
    {
        /// <summary>
        /// Read from the shared ControladorPOSAuttar.POS each time a controller instance is
        /// created, so each request sees the value held there at that moment.
        /// </summary>
        private POS pos = ControladorPOSAuttar.POS;

        public POSAuttarController()
        {
        }

        /// <summary>
        /// Answers 200 with a fixed Resultado text; the action itself reads no terminal, fueling or
        /// fiscal data.
        /// </summary>
        [Route("teste")]
        public HttpResponseMessage GetTesteComunicacao()
        {
            return Request.CreateResponse(HttpStatusCode.OK, new { Resultado = "PFPOSWifi OK" });
        }

        /// <summary>
        /// Maps each pending fueling of the given nozzle to a CheckoutAuttar; the inconsistency
        /// message comes straight from Operacao.ObterAbastecimentosPendentes, and an empty source
        /// list yields an empty, non-null list.
        /// </summary>
        private IList<CheckoutAuttar> obterAbastecimentosPendentes(int numeroBico, out string mensagemInconsistencia)
        {
            IList<CheckoutAuttar> listaAbastecimentos = new List<CheckoutAuttar>();
            mensagemInconsistencia = string.Empty;

            IList<AbastecimentoPendente> listaAbastecimentosPendentes = Operacao.ObterAbastecimentosPendentes(numeroBico, out mensagemInconsistencia);
            if (listaAbastecimentosPendentes.Count > 0)
            {
                foreach (AbastecimentoPendente abastecimentoPendente in listaAbastecimentosPendentes)
                {
                    // Development mode sends a fixed StoreCnpj instead of the registered PDV
                    // serial; the employee code is sent only when a Funcionario with Id above zero
                    // is linked, otherwise null; the amount is repeated in the detail, whose pump
                    // code is the nozzle Id as text.
                    listaAbastecimentos.Add(new CheckoutAuttar()
                    {
                        Id = abastecimentoPendente.Id.ToString(),
                        DocumentNumber = null,
                        CompanyCode = ControladorPOSAuttar.CodigoEmpresa,
                        StoreCode = ControladorPOSAuttar.CodigoLoja,
                        StoreCnpj = Sistema.ModoDesenvolvimento ? "00330000003001" : Sistema.Registro.NumeroSerieRegistroPdv,
                        PosCode = ControladorPOSAuttar.CodigoPDVAuttar,
                        Amount = abastecimentoPendente.ValorTotal,
                        PrintReceipt = false,
                        IdEmployee = abastecimentoPendente.Funcionario != null && abastecimentoPendente.Funcionario.Id > 0 ? abastecimentoPendente.Funcionario.Codigo.ToString() : null,
                        CheckoutDetails = new CheckoutDetails()
                        {
                            FuelPumpCode = abastecimentoPendente.Bico.Id.ToString(),
                            Amount = abastecimentoPendente.ValorTotal,
                            Quantity = abastecimentoPendente.Quantidade,
                            Vendor = abastecimentoPendente.NomeAtendente
                        }
                    });
                }
            }

            return listaAbastecimentos;
        }

        /// <summary>
        /// Trims and upper-cases the code, so ' ab1 ' and 'AB1' share one id; a null or blank code
        /// becomes the empty string and is then handled like any other code.
        /// </summary>
        private int obterNumeroTerminal(string terminal)
        {
            terminal = !Util.IsNullOrTrimEmpty(terminal) ? terminal.Trim().ToUpper() : string.Empty;

            // A cache hit avoids the database query; the dictionary is reached through the
            // ControladorPOSAuttar type, so it outlives this request.
            lock (ControladorPOSAuttar.Terminais)
            if (ControladorPOSAuttar.Terminais.ContainsKey(terminal))
            {
                return ControladorPOSAuttar.Terminais[terminal];
            }
            else
            {
                TerminalPOSTEF terminalPOSTEF = Sistema.Sessao.QueryOver<TerminalPOSTEF>()
                    .Where(x => x.Terminal == terminal)
                    .Take(1).SingleOrDefault();

                // An unknown terminal gets a new TerminalPOSTEF saved the first time it is seen,
                // so unknown codes are registered rather than rejected.
                if (terminalPOSTEF == null)
                {
                    terminalPOSTEF = new TerminalPOSTEF() { Terminal = terminal };
                    DAO.Salvar(terminalPOSTEF);
                }

                // The id read after DAO.Salvar is what gets cached and returned, and later calls
                // with the same code hit the dictionary; Dictionary.Add throws ArgumentException
                // if the key is already present.
                ControladorPOSAuttar.Terminais.Add(terminal, terminalPOSTEF.Id);
                return terminalPOSTEF.Id;
            }
        }

        /// <summary>
        /// Works in two steps: a projected query fetches only the Id, then DAO.RecuperarUnico loads
        /// the entity. When nothing matches, SingleOrDefault gives 0, so the load runs with id 0.
        /// </summary>
        private PreVendaTEF obterPreVendaTEF(int numeroTerminal, string business_transaction_id)
        {
            int id = Sistema.Sessao.QueryOver<PreVendaTEF>()
                .Where(p => p.NumeroTerminal == numeroTerminal)
                .And(p => p.NIDTransacaoTEF == business_transaction_id)
                .Select(p => p.Id).Take(1).SingleOrDefault<int>();

            return DAO.RecuperarUnico<PreVendaTEF>(id);
        }

        /// <summary>
        /// Returns null when there is no pre-sale or its fiscal text is blank. The XML is parsed
        /// here only to detect its kind; each builder parses the raw text again.
        /// </summary>
        private ComprovanteDocumentoFiscalAuttar preencherComprovanteDocumentoFiscal(PreVendaTEF preVendaTEF)
        {
            if (preVendaTEF == null || Util.IsNullOrTrimEmpty(preVendaTEF.TextoDocumentoFiscal))
                return null;

            ComprovanteDocumentoFiscalAuttar retorno = null;
            XDocument doc = XDocument.Parse(preVendaTEF.TextoDocumentoFiscal);
            // If the XML carries namespaces, they must be stripped so that the unqualified names
            // passed to Descendants match; otherwise neither NFe nor CFe is found and the result
            // is null.
            Util.RemoverTodosNamespaceXml(doc);

            //NFCe
            if (doc.Descendants("NFe").Count() > 0)
                retorno = preencherComprovanteNFCe(preVendaTEF.TextoDocumentoFiscal);
            //CF-e-SAT
            else if (doc.Descendants("CFe").Count() > 0)
                retorno = preencherComprovanteCFeSAT(preVendaTEF.TextoDocumentoFiscal);

            // Stays null when the document has neither an NFe nor a CFe element.
            return retorno;
        }

        /// <summary>
        /// Builds structured NFC-e receipt fields straight from the XML tags. Single values come
        /// from Util.ObterValorTagCFeSAT by tag and parent name, while items, the recipient and
        /// payments are walked on the namespace-free XDocument.
        /// </summary>
        private ComprovanteDocumentoFiscalAuttarV1 preencherComprovanteNFCeV1(string xml)
        {
            // A period as the decimal separator keeps parsing independent of server culture:
            // '12.50' becomes 12.5 even on a comma-decimal locale.
            NumberFormatInfo format = new NumberFormatInfo();
            format.NumberDecimalSeparator = ".";

            XDocument doc = XDocument.Parse(xml);
            Util.RemoverTodosNamespaceXml(doc);

            ComprovanteDocumentoFiscalAuttarV1 objetoRetorno = new ComprovanteDocumentoFiscalAuttarV1();
            // dhEmi is parsed with the current server culture and reformatted to day/month/year
            // with 24-hour time.
            objetoRetorno.Timestamp = DateTime.Parse(Util.ObterValorTagCFeSAT(xml, "dhEmi", "ide")).ToString("dd/MM/yyyy HH:mm:ss");
            objetoRetorno.DocumentNumber = Util.ToInt32(Util.ObterValorTagCFeSAT(xml, "nNF", "ide", true));
            objetoRetorno.DocumentSeries = Util.ToInt32(Util.ObterValorTagCFeSAT(xml, "serie", "ide", true));

            objetoRetorno.StoreCnpj = Util.ObterValorTagCFeSAT(xml, "CNPJ", "emit");
            objetoRetorno.StateRegistration = Util.ObterValorTagCFeSAT(xml, "IE", "emit");
            objetoRetorno.StoreName = Util.ObterValorTagCFeSAT(xml, "xNome", "emit");

            // Address parts are joined with ', ' in a fixed order and blank ones are skipped:
            // parts A, B, blank, C give 'A, B, C'. A blank street leaves the text starting with ',
            // '.
            StringBuilder sbEndereco = new StringBuilder();
            string xPto = string.Empty;

            xPto = Util.ObterValorTagCFeSAT(xml, "xLgr", "enderEmit");
            if (!Util.IsNullOrTrimEmpty(xPto))
                sbEndereco.Append(xPto);

            xPto = Util.ObterValorTagCFeSAT(xml, "nro", "enderEmit");
            if (!Util.IsNullOrTrimEmpty(xPto))
                sbEndereco.Append(", ").Append(xPto);

            xPto = Util.ObterValorTagCFeSAT(xml, "xCpl", "enderEmit");
            if (!Util.IsNullOrTrimEmpty(xPto))
                sbEndereco.Append(", ").Append(xPto);

            xPto = Util.ObterValorTagCFeSAT(xml, "xBairro", "enderEmit");
            if (!Util.IsNullOrTrimEmpty(xPto))
                sbEndereco.Append(", ").Append(xPto);

            xPto = Util.ObterValorTagCFeSAT(xml, "xMun", "enderEmit");
            if (!Util.IsNullOrTrimEmpty(xPto))
                sbEndereco.Append(", ").Append(xPto);

            xPto = Util.ObterValorTagCFeSAT(xml, "CEP", "enderEmit");
            if (!Util.IsNullOrTrimEmpty(xPto))
                sbEndereco.Append(", ").Append(xPto);

            objetoRetorno.StoreAddress = sbEndereco.ToString();

            // Totals come from ICMSTot: vProd is the gross amount, vDesc the discount and vNF the
            // payable amount. Each is parsed with the period format above.
            objetoRetorno.TotalAmount = Convert.ToDouble(Util.ObterValorTagCFeSAT(xml, "vProd", "ICMSTot", true), format);
            objetoRetorno.Discount = Convert.ToDouble(Util.ObterValorTagCFeSAT(xml, "vDesc", "ICMSTot", true), format);
            objetoRetorno.PayableAmount = Convert.ToDouble(Util.ObterValorTagCFeSAT(xml, "vNF", "ICMSTot", true), format);

            // The access key is the infNFe Id attribute with 'NFe' removed, so 'NFe123' becomes
            // '123'. First throws if there is no infNFe element.
            objetoRetorno.AccessKey = doc.Descendants("infNFe").First().Attribute("Id").Value.Trim().Replace("NFe", "");
            // CDATA markers are stripped from the qrCode text so only its content is kept.
            objetoRetorno.AccessUrl = Util.ObterValorTagCFeSAT(xml, "qrCode").Replace("<![CDATA[", "").Replace("]]>", "");
            objetoRetorno.WebsiteUrl = Util.ObterValorTagCFeSAT(xml, "urlChave");

            // When urlChave is absent, the consultation URL from the system's general information
            // is used.
            if (Util.IsNullOrTrimEmpty(objetoRetorno.WebsiteUrl))
                objetoRetorno.WebsiteUrl = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.UrlConsultaQRCodeNFCe);

            string strCNPJ = "";
            // CNPJ wins over CPF when both exist, and either one is formatted and prefixed. No
            // recipient, or one with neither, yields 'NÃO IDENTIFICADO'.
            if (doc.Descendants("dest").FirstOrDefault() != null)
            {
                XElement destinatario = doc.Descendants("dest").First();

                if (destinatario.Element("CNPJ") != null)
                    strCNPJ = "- CNPJ " + Util.FormatarCNPJ(destinatario.Element("CNPJ").Value.Trim());
                else if (destinatario.Element("CPF") != null)
                    strCNPJ = "- CPF " + Util.FormatarCPF(destinatario.Element("CPF").Value.Trim());
            }

            if (Util.IsNullOrTrimEmpty(strCNPJ))
                strCNPJ = "NÃO IDENTIFICADO";

            objetoRetorno.ConsumerIdentification = strCNPJ;

            objetoRetorno.AuthorizationProtocol = Util.ObterValorTagCFeSAT(xml, "nProt", "infProt");
            objetoRetorno.AuthorizationTimestamp = Util.ObterValorTagCFeSAT(xml, "dhRecbto", "infProt");
            // The authorization time is reformatted only when present, so a receipt without
            // infProt keeps the returned value instead of failing to parse.
            if (!Util.IsNullOrTrimEmpty(objetoRetorno.AuthorizationTimestamp))
                objetoRetorno.AuthorizationTimestamp = DateTime.Parse(objetoRetorno.AuthorizationTimestamp).ToString("dd/MM/yyyy HH:mm:ss");

            // tpEmis 1 is treated as normal emission; any other value marks the receipt as
            // contingency.
            if (Util.ToInt32(Util.ObterValorTagCFeSAT(xml, "tpEmis", "ide")) == 1)
                objetoRetorno.Contingency = false;
            else
                objetoRetorno.Contingency = true;

            // infCpl is looked up with no parent, and repeated spacing is collapsed.
            objetoRetorno.AditionalInformation = Util.RemoverEspacamentoDuplo(Util.ObterValorTagCFeSAT(xml, "infCpl", null));

            int countItems = 0;
            objetoRetorno.Items = new List<Item>();
            // One Item is made per det element, so ItemsCount equals the number of det elements
            // walked. A det without prod, or a prod missing xProd, uTrib, vUnCom, qCom or vProd,
            // throws NullReferenceException.
            foreach (XElement det in doc.Descendants("det"))
            {
                countItems++;
                Item itemVenda = new Item();
                XElement produto = det.Element("prod");
                itemVenda.Number = det.Attribute("nItem").Value;
                // cEAN is used when present and non-blank. If the resulting code holds no digits,
                // for example blank or letters only, cProd replaces it.
                if (produto.Element("cEAN") != null && !Util.IsNullOrTrimEmpty(produto.Element("cEAN").Value))
                    itemVenda.Code = produto.Element("cEAN").Value.Trim();

                if (Util.IsNullOrTrimEmpty(Util.ObterApenasNumeros(itemVenda.Code)))
                    itemVenda.Code = produto.Element("cProd").Value.Trim();

                itemVenda.Description = produto.Element("xProd").Value.Trim();
                // NFC-e items use uTrib for the unit, whereas the CF-e builder uses uCom.
                itemVenda.Unit = produto.Element("uTrib").Value;
                itemVenda.UnitPrice = Convert.ToDouble(produto.Element("vUnCom").Value, format);
                itemVenda.Quantity = Convert.ToDouble(produto.Element("qCom").Value, format);
                itemVenda.TotalAmount = Convert.ToDouble(produto.Element("vProd").Value, format);

                objetoRetorno.Items.Add(itemVenda);
            }
            objetoRetorno.ItemsCount = countItems;

            objetoRetorno.Payments = new List<Payment>();
            // Payments are read from detPag elements when any exist; otherwise tPag and vPag are
            // read directly under each pag. Each tPag code becomes a description through
            // Fiscal.ObterDescricaoFormaPagamento.
            if (Util.IsNullOrEmpty(doc.Descendants("detPag")))
            {
                foreach (XElement pag in doc.Descendants("pag"))
                {
                    Payment pagamento = new Payment();
                    pagamento.Method = Fiscal.ObterDescricaoFormaPagamento(TiposDocumentoFiscal.NFCe, pag.Element("tPag").Value);
                    pagamento.Amount = Convert.ToDouble(pag.Element("vPag").Value, format);

                    objetoRetorno.Payments.Add(pagamento);
                }
            }
            else
            {
                foreach (XElement detPag in doc.Descendants("detPag"))
                {
                    Payment pagamento = new Payment();
                    pagamento.Method = Fiscal.ObterDescricaoFormaPagamento(TiposDocumentoFiscal.NFCe, detPag.Element("tPag").Value);
                    pagamento.Amount = Convert.ToDouble(detPag.Element("vPag").Value, format);

                    objetoRetorno.Payments.Add(pagamento);
                }
            }

            objetoRetorno.Tipo = TiposDocumentoFiscalPOSAuttar.NFCe;
            // NFC-e receipts carry no tribute text here.
            objetoRetorno.Tributes = string.Empty;

            return objetoRetorno;
        }

        /// <summary>
        /// Builds the same structured receipt from CF-e SAT tags. Number and series come from nCFe
        /// and nserieSAT, the payable amount from vCFe under Total, payments from MP elements, and
        /// each item also gets a tribute value.
        /// </summary>
        private ComprovanteDocumentoFiscalAuttarV1 preencherComprovanteCFeSATV1(string xml)
        {
            NumberFormatInfo format = new NumberFormatInfo();
            format.NumberDecimalSeparator = ".";

            XDocument doc = XDocument.Parse(xml);
            Util.RemoverTodosNamespaceXml(doc);
            // dataHorario first holds the emission date and time, then is reused for each address
            // part.
            string dataHorario = string.Empty;

            ComprovanteDocumentoFiscalAuttarV1 objetoRetorno = new ComprovanteDocumentoFiscalAuttarV1();
            // dEmi (yyyyMMdd) and hEmi (HHmmss) are joined into 14 digits and parsed exactly; any
            // other length, such as a missing part, makes ParseExact throw.
            dataHorario = Util.ObterValorTagCFeSAT(xml, "dEmi", "ide");
            dataHorario += Util.ObterValorTagCFeSAT(xml, "hEmi", "ide");
            objetoRetorno.Timestamp = DateTime.ParseExact(dataHorario, "yyyyMMddHHmmss", null).ToString("dd/MM/yyyy HH:mm:ss");
            objetoRetorno.DocumentNumber = Util.ToInt32(Util.ObterValorTagCFeSAT(xml, "nCFe", "ide", true));
            objetoRetorno.DocumentSeries = Util.ToInt32(Util.ObterValorTagCFeSAT(xml, "nserieSAT", "ide", true));

            objetoRetorno.StoreCnpj = Util.ObterValorTagCFeSAT(xml, "CNPJ", "emit");
            objetoRetorno.StateRegistration = Util.ObterValorTagCFeSAT(xml, "IE", "emit");
            objetoRetorno.StoreName = Util.ObterValorTagCFeSAT(xml, "xNome", "emit");

            StringBuilder sbEndereco = new StringBuilder();
            dataHorario = Util.ObterValorTagCFeSAT(xml, "xLgr", "enderEmit");
            if (!Util.IsNullOrTrimEmpty(dataHorario))
                sbEndereco.Append(dataHorario);

            dataHorario = Util.ObterValorTagCFeSAT(xml, "nro", "enderEmit");
            if (!Util.IsNullOrTrimEmpty(dataHorario))
                sbEndereco.Append(", ").Append(dataHorario);

            dataHorario = Util.ObterValorTagCFeSAT(xml, "xCpl", "enderEmit");
            if (!Util.IsNullOrTrimEmpty(dataHorario))
                sbEndereco.Append(", ").Append(dataHorario);

            dataHorario = Util.ObterValorTagCFeSAT(xml, "xBairro", "enderEmit");
            if (!Util.IsNullOrTrimEmpty(dataHorario))
                sbEndereco.Append(", ").Append(dataHorario);

            dataHorario = Util.ObterValorTagCFeSAT(xml, "xMun", "enderEmit");
            if (!Util.IsNullOrTrimEmpty(dataHorario))
                sbEndereco.Append(", ").Append(dataHorario);

            dataHorario = Util.ObterValorTagCFeSAT(xml, "CEP", "enderEmit");
            if (!Util.IsNullOrTrimEmpty(dataHorario))
                sbEndereco.Append(", ").Append(dataHorario);

            objetoRetorno.StoreAddress = sbEndereco.ToString();

            objetoRetorno.TotalAmount = Convert.ToDouble(Util.ObterValorTagCFeSAT(xml, "vProd", "ICMSTot", true), format);
            objetoRetorno.Discount = Convert.ToDouble(Util.ObterValorTagCFeSAT(xml, "vDesc", "ICMSTot", true), format);
            objetoRetorno.PayableAmount = Convert.ToDouble(Util.ObterValorTagCFeSAT(xml, "vCFe", "Total", true), format);

            // The key is the infCFe Id without 'CFe', so 'CFe123' gives '123'. The QR code text
            // comes from ComunicacaoSAT.ObterQRCodeCFeSAT, not from an XML tag.
            objetoRetorno.AccessKey = doc.Descendants("infCFe").First().Attribute("Id").Value.Trim().Replace("CFe", "");
            objetoRetorno.AccessUrl = ComunicacaoSAT.ObterQRCodeCFeSAT(xml);

            string strCNPJ = "";
            if (doc.Descendants("dest").FirstOrDefault() != null)
            {
                XElement destinatario = doc.Descendants("dest").First();

                // A CNPJ is formatted behind a '- CNPJ ' prefix. A CPF is stored as its trimmed
                // raw value, with no prefix or formatting.
                if (destinatario.Element("CNPJ") != null)
                    strCNPJ = "- CNPJ " + Util.FormatarCNPJ(destinatario.Element("CNPJ").Value.Trim());
                else if (destinatario.Element("CPF") != null)
                    strCNPJ = destinatario.Element("CPF").Value.Trim();
            }

            if (Util.IsNullOrTrimEmpty(strCNPJ))
                strCNPJ = "NÃO IDENTIFICADO";

            objetoRetorno.ConsumerIdentification = strCNPJ;

            objetoRetorno.AditionalInformation = Util.RemoverEspacamentoDuplo(Util.ObterValorTagCFeSAT(xml, "infCpl", null));
            // The whole infCpl text also serves as the tribute text.
            objetoRetorno.Tributes = objetoRetorno.AditionalInformation;

            int countItems = 0;
            objetoRetorno.Items = new List<Item>();
            foreach (XElement det in doc.Descendants("det"))
            {
                countItems++;
                Item itemVenda = new Item();
                XElement produto = det.Element("prod");
                // Each det must carry an imposto element with vItem12741, whose value becomes the
                // item's Tribute. A missing one throws when its Value is read.
                XElement imposto = det.Element("imposto");
                itemVenda.Number = det.Attribute("nItem").Value;
                if (produto.Element("cEAN") != null && !Util.IsNullOrTrimEmpty(produto.Element("cEAN").Value))
                    itemVenda.Code = produto.Element("cEAN").Value.Trim();

                if (Util.IsNullOrTrimEmpty(Util.ObterApenasNumeros(itemVenda.Code)))
                    itemVenda.Code = produto.Element("cProd").Value.Trim();

                itemVenda.Description = produto.Element("xProd").Value.Trim();
                itemVenda.Unit = produto.Element("uCom").Value;
                itemVenda.UnitPrice = Convert.ToDouble(produto.Element("vUnCom").Value, format);
                itemVenda.Quantity = Convert.ToDouble(produto.Element("qCom").Value, format);
                itemVenda.TotalAmount = Convert.ToDouble(produto.Element("vProd").Value, format);
                itemVenda.Tribute = Convert.ToDouble(imposto.Element("vItem12741").Value, format);

                objetoRetorno.Items.Add(itemVenda);
            }
            objetoRetorno.ItemsCount = countItems;

            objetoRetorno.Payments = new List<Payment>();
            // Each MP element is one payment: cMP gives the method code, described for CF-e SAT,
            // and vMP gives the amount.
            foreach (XElement mp in doc.Descendants("MP"))
            {
                Payment pagamento = new Payment();
                pagamento.Method = Fiscal.ObterDescricaoFormaPagamento(TiposDocumentoFiscal.CFeSAT, mp.Element("cMP").Value);
                pagamento.Amount = Convert.ToDouble(mp.Element("vMP").Value, format);

                objetoRetorno.Payments.Add(pagamento);
            }

            objetoRetorno.Tipo = TiposDocumentoFiscalPOSAuttar.CFeSAT;

            return objetoRetorno;
        }

        /// <summary>
        /// Builds the NFC-e receipt from the printed DANFE text rather than from single tags. The
        /// text before the QR code start tag becomes the header, the text after the QR code end tag
        /// becomes the footer, and Url carries the QR code content on its own.
        /// </summary>
        private ComprovanteDocumentoFiscalAuttar preencherComprovanteNFCe(string xml)
        {
            // The column width comes from the NFC-e DANFE profile and sets every line limit,
            // placeholder width and separator length below; the CF-e builder reads the same
            // profile.
            int numeroColunas = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroColunasDanfeNFCe));
            string quebraLinha = "\n";

            XDocument doc = XDocument.Parse(xml);
            Util.RemoverTodosNamespaceXml(doc);

            ComprovanteDocumentoFiscalAuttar objetoRetorno = new ComprovanteDocumentoFiscalAuttar();

            // The print model is set on NFCe before the text is built, so the DANFE uses this
            // model; the setting is assigned on the type and stays in effect after this call.
            NFCe.ModeloImpressaoDanfeSelecionado = ModelosImpressaoDanfeNFCe.SemRecibo128;
            string strRetorno;

            string danfe = NFCe.MontarTextoDanfeNFCePeloXml(null, xml, numeroColunas, FormatacoesTextoImpressao.SemFormatacao);
            
            // IndexOf returns -1 when the QR code tag is absent, and Substring then throws
            // ArgumentOutOfRangeException.
            strRetorno = danfe.Substring(0, danfe.IndexOf(Util.TagAtivarFormatacaoQRCode));
            // The access key is split and formatting tags are removed before lines are cut, so the
            // column limit applies to text without tags.
            strRetorno = Util.DividirChaveAcessoSAT(strRetorno, true, numeroColunas, true);
            strRetorno = Util.RemoverTagsFormatacaoTextoCFWin(strRetorno, quebraLinha);
            // The @@tipo_via@@ placeholder is blanked with as many spaces as there are columns,
            // for example 48 spaces for a 48-column profile.
            strRetorno = strRetorno.Replace("@@tipo_via@@", new string(' ', numeroColunas));
            // Splitting on \r and \n as separate characters also yields an empty entry between
            // each \r and \n, and those entries reach LimitarColunasImpressaoPorLinha too. Its
            // CRLF output is then turned into \n.
            strRetorno = Util.LimitarColunasImpressaoPorLinha(strRetorno.Split("\r\n".ToCharArray()), numeroColunas);
            objetoRetorno.Header = strRetorno.Replace("\r\n", quebraLinha);

            // posFim is the index just past the QR code end tag, where the footer starts.
            int posFim = danfe.IndexOf(Util.TagDesativarFormatacaoQRCode) + Util.TagDesativarFormatacaoQRCode.Length;
            string footer = danfe.Substring(posFim, danfe.Length - posFim);
            footer = Util.LimitarColunasImpressaoPorLinha(footer.Split("\r\n".ToCharArray()), numeroColunas);
            objetoRetorno.Footer = Util.RemoverTagsFormatacaoTextoCFWin(footer, quebraLinha);
            // A dashed line of numeroColunas characters closes the receipt.
            objetoRetorno.Footer = objetoRetorno.Footer + quebraLinha + new string('-', numeroColunas);

            objetoRetorno.AccessKey = doc.Descendants("infNFe").First().Attribute("Id").Value.Trim().Replace("NFe", "");
            objetoRetorno.Url = Util.ObterValorTagCFeSAT(xml, "qrCode").Replace("<![CDATA[", "").Replace("]]>", "");

            // Type 1 marks an NFC-e receipt; the CF-e builder sends 2.
            objetoRetorno.Type = 1;

            if (Util.ToInt32(Util.ObterValorTagCFeSAT(xml, "tpEmis", "ide")) == 1)
                objetoRetorno.Contingency = false;
            else
                objetoRetorno.Contingency = true;

            return objetoRetorno;
        }

        /// <summary>
        /// Builds the CF-e SAT receipt from the generated extract text. Everything before the Code
        /// 128 barcode tag becomes the header, the footer is only a dashed line, and the QR code
        /// content goes in Url.
        /// </summary>
        private ComprovanteDocumentoFiscalAuttar preencherComprovanteCFeSAT(string xml)
        {
            int numeroColunas = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroColunasDanfeNFCe));
            string quebraLinha = "\n";

            XDocument doc = XDocument.Parse(xml);
            Util.RemoverTodosNamespaceXml(doc);

            ComprovanteDocumentoFiscalAuttar objetoRetorno = new ComprovanteDocumentoFiscalAuttar();

            // When no extract model is configured, the simplified model is used so that a text is
            // still produced.
            ModelosImpressaoExtratoCFeSAT modeloImpressao = ComunicacaoSAT.ObterModeloImpressaoExtratoCFeSAT();
            if (modeloImpressao == ModelosImpressaoExtratoCFeSAT.Nenhum)
                modeloImpressao = ModelosImpressaoExtratoCFeSAT.Simplificado;

            string strRetorno;
            string danfe = ComunicacaoSAT.GerarTextoExtratoCFeSAT(xml, false, null, modeloImpressao, numeroColunas);

            // A missing barcode tag makes IndexOf return -1 and Substring throw.
            strRetorno = danfe.Substring(0, danfe.IndexOf(Util.TagAtivarFormatacaoCodeBar128));
            strRetorno = Util.DividirChaveAcessoSAT(strRetorno, true, numeroColunas, true);
            strRetorno = Util.RemoverTagsFormatacaoTextoCFWin(strRetorno, quebraLinha);
            objetoRetorno.Header = Util.LimitarColunasImpressaoPorLinha(strRetorno.Split("\r\n".ToCharArray()), numeroColunas).Replace("\r\n", quebraLinha);

            objetoRetorno.Footer = new string('-', numeroColunas);

            objetoRetorno.AccessKey = doc.Descendants("infCFe").First().Attribute("Id").Value.Trim().Replace("CFe", "");
            objetoRetorno.Url = ComunicacaoSAT.ObterQRCodeCFeSAT(xml);
            
            objetoRetorno.Type = 2;
            // Contingency is always false for CF-e SAT; no tag is read for it.
            objetoRetorno.Contingency = false;

            return objetoRetorno;
        }
    }
}
