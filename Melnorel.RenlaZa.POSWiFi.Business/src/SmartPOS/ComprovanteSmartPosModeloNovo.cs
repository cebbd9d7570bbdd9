/*
 * Turns the XML of a SAT CF-e, an NFC-e or an NF-e, together with the matching Venda, into ordered
 * lists of print commands for the payment terminal. Each command is a CupomFiscalResponse.Commands
 * whose command is addText, addImage, addBarCode or addQrCode and whose value holds the text lines
 * or the single payload string. Public entry points call private builders in a fixed order (logo,
 * header, body, footer, barcode, QR code, footer logo), and a command's position in the list is
 * its print position. Every builder parses the XML string it receives again, so builders share no
 * state beyond static settings such as Sistema flags, profile values and the NHibernate session.
 * The credit-sale slips also read the customer from the database and, when the sale carries a
 * signature, append it as an image.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using Venda = Melnorel.RenlaZa.Data.Venda;
using PDV = Melnorel.RenlaZa.Business.PDV;
using Cliente = Melnorel.RenlaZa.Data.Cliente;
using Veiculo = Melnorel.RenlaZa.Data.Veiculo;


namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    /// <summary>
    /// All members are static and the class keeps no fields, so any builder can be called on its
    /// own as long as it receives the full XML text it expects.
    /// </summary>
    class ComprovanteSmartPosModeloNovo
    {
        #region Extrato CFe

        /// <summary>
        /// Returns seven commands for a SAT sale receipt, in print order. venda must not be null,
        /// because venda.AdquirenteSmartPos is read for the QR code and the footer logo.
        /// _layoutColumns sets the width of the dashed separators and the width that long texts,
        /// such as the access key and the tax notes, are wrapped to.
        /// </summary>
        public static List<CupomFiscalResponse.Commands> gerarExtratoCFeVendaModeloNovo(Venda venda, String arquivoCFeSAT, int _layoutColumns)
        {
            var lstComandos = new List<CupomFiscalResponse.Commands>();
            /// 1. Montar LOGO cupom SAT e NFCe
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoCFeVendaModeloNovo - Montando Logo cupom SAT");
            // When the logo file is missing, this still adds an empty command with neither command
            // nor value set, so the list always holds seven entries.
            lstComandos.Add(gerarLogoCFe());

            /// 2. Montar cabeçalho do cupom SAT
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoCFeVendaModeloNovo - Montando Cabeçalho cupom SAT");
            lstComandos.Add(gerarCabecalhoExtratoCFeModeloNovo(arquivoCFeSAT));

            //3. Montar corpo do cupom SAT
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoCFeVendaModeloNovo - Montando Corpo cupom SAT");
            // The body re-parses the same XML. Its per-item lines and totals come from the det,
            // total and pgto elements; the Venda only supplies pump numbers.
            lstComandos.Add(gerarCorpoExtratoCFeVendaModeloNovo(venda, arquivoCFeSAT, _layoutColumns, venda.AdquirenteSmartPos));

            /// 4. Montar rodapé do cupom SAT
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoCFeVendaModeloNovo - Montando Rodapé cupom SAT");
            // cancelamento is false here, so the footer reads the access key from the CFe root
            // element rather than from CFeCanc.
            lstComandos.Add(gerarRodapeExtratoCFeModeloNovo(arquivoCFeSAT, _layoutColumns, false));

            /// 5. Gerar imagem Código de Barras SAT e NFCe
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoCFeVendaModeloNovo - Montando Código de Barras cupom SAT");
            // The barcode payload is the access key with its "CFe" prefix removed, the same digits
            // the footer printed as text just above.
            lstComandos.Add(gerarCodBarrasCFeVenda(venda, arquivoCFeSAT, _layoutColumns, false));


            // 6. Gerar imagem QR code SAT e NFCe
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoCFeVendaModeloNovo - Montando QRCode cupom SAT");
            lstComandos.Add(gerarQRCodeCFeVenda(venda, arquivoCFeSAT, _layoutColumns, venda.AdquirenteSmartPos));

            /// 7. Montar logo rodapé cupom SAT e NFCe
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoCFeVendaModeloNovo - Montando logo rodapé cupom SAT");
            // The footer image depends on the acquirer name carried by the sale. See
            // gerarLogoBeltaroRodape.
            lstComandos.Add(gerarLogoBeltaroRodape(venda.AdquirenteSmartPos));
            return lstComandos;
        }

        /// <summary>
        /// Loads Beltaro.png from Util.PastaConfig and returns it as a single base64 string inside
        /// an addImage command. If the file does not exist, the method returns a fresh command with
        /// command and value left unset, and callers add it to the list anyway.
        /// </summary>
        private static CupomFiscalResponse.Commands gerarLogoCFe()
        {
            var imgLogo = new CupomFiscalResponse.Commands();

            List<string> base64 = new List<string>();
            string logobase64 = "";
            if (System.IO.File.Exists(System.IO.Path.Combine(Util.PastaConfig, "Beltaro.png")))
            {
                // The whole file is read into memory and encoded, so a larger PNG produces a
                // proportionally longer payload string in the response.
                var bytes = System.IO.File.ReadAllBytes(Util.PastaConfig + "\\Beltaro.png");
                logobase64 = Convert.ToBase64String(bytes);
            }
            else
            {
                return imgLogo;
            }
            base64.Add(logobase64);
            imgLogo.command = "addImage";
            imgLogo.value = base64;

            return imgLogo;
        }

        /// <summary>
        /// Same file, encoding and missing-file behaviour as gerarLogoCFe, kept as a separate entry
        /// point for the NF-e receipt.
        /// </summary>
        private static CupomFiscalResponse.Commands gerarLogoNFe()
        {
            var imgLogo = new CupomFiscalResponse.Commands();

            List<string> base64 = new List<string>();
            string logobase64 = "";
            if (System.IO.File.Exists(System.IO.Path.Combine(Util.PastaConfig, "Beltaro.png")))
            {
                var bytes = System.IO.File.ReadAllBytes(Util.PastaConfig + "\\Beltaro.png");
                logobase64 = Convert.ToBase64String(bytes);
            }
            else
            {
                return imgLogo;
            }
            base64.Add(logobase64);
            imgLogo.command = "addImage";
            imgLogo.value = base64;

            return imgLogo;
        }

        /// <summary>
        /// Builds the centred issuer block of the SAT receipt from the first emit element: legal
        /// name, trade name when present, one address line, CNPJ and IE. xNome, enderEmit with
        /// xLgr, xBairro, xMun and CEP, CNPJ and IE must all exist, because their Value is read
        /// without a null check.
        /// </summary>
        private static CupomFiscalResponse.Commands gerarCabecalhoExtratoCFeModeloNovo(String xmlCFeSAT)
        {
            var cabecalho = new CupomFiscalResponse.Commands();
            var center = new List<string>();

            // The SAT XML is queried by bare element names without any namespace step, unlike the
            // NF-e and NFC-e builders.
            var xml = XDocument.Parse(xmlCFeSAT);

            var emit = xml.Descendants("emit").First();

            string numeroEmitente = "";
            string complementoEmitente = "";

            center.Add(emit.Element("xNome").Value.Trim());
            if ((emit.Element("xFant") != null) && (emit.Element("xFant").Value.Trim() != null))
                center.Add(emit.Element("xFant").Value.Trim());
            // nro and xCpl are optional. When they are absent, the empty strings stay in place and
            // the address line still carries their ", " separators.
            if ((emit.Element("enderEmit").Element("nro") != null) && (!Util.IsNullOrEmpty(emit.Element("enderEmit").Element("nro").Value)))
                numeroEmitente = emit.Element("enderEmit").Element("nro").Value.Trim();
            if ((emit.Element("enderEmit").Element("xCpl") != null) && (!Util.IsNullOrEmpty(emit.Element("enderEmit").Element("xCpl").Value)))
                complementoEmitente = emit.Element("enderEmit").Element("xCpl").Value.Trim();
            string strInscMun = "";
            if ((emit.Element("IM") != null) && (!Util.IsNullOrEmpty(emit.Element("IM").Value.Trim())))
                strInscMun = "IM " + emit.Element("IM").Value.Trim();

            // Everything goes on one line, joined with ", ". Example: with xLgr "RUA A", no nro,
            // no xCpl, xBairro "CENTRO" and xMun "CIDADE", the line is "RUA A, , , CENTRO, CIDADE,
            // " followed by the CEP as formatted by Util.FormatarCEP.
            center.Add(emit.Element("enderEmit").Element("xLgr").Value.Trim() + ", " + numeroEmitente + ", " + complementoEmitente + ", " + emit.Element("enderEmit").Element("xBairro").Value.Trim() + ", " + emit.Element("enderEmit").Element("xMun").Value.Trim() + ", " + Util.FormatarCEP(emit.Element("enderEmit").Element("CEP").Value.Trim()));
            center.Add("CNPJ " + Util.FormatarCNPJ(emit.Element("CNPJ").Value.Trim()));
            center.Add("IE " + emit.Element("IE").Value.Trim());
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarCabecalhoExtratoCFe - Cabeçalho cupom SAT gerado");

            cabecalho.command = "addText";
            cabecalho.value = center;

            return cabecalho;
        }

        /// <summary>
        /// Builds the main left-aligned text block of the SAT receipt: receipt number, consumer ID,
        /// one group of lines per item, totals, payment methods, change, tax authority notes and
        /// taxpayer notes. adiquirente is accepted but not read in the body.
        /// </summary>
        private static CupomFiscalResponse.Commands gerarCorpoExtratoCFeVendaModeloNovo(Venda venda, String xmlCFeSAT, int _layoutColumns, string adiquirente)
        {
            var corpo = new CupomFiscalResponse.Commands();
            var left = new List<string>();

            String strSeparador = new String('-', _layoutColumns);


            System.Globalization.NumberFormatInfo provider = new System.Globalization.NumberFormatInfo();
            provider.NumberDecimalSeparator = ".";

            Double subtotal = 0;
            var xml = XDocument.Parse(xmlCFeSAT);

            var ide = xml.Descendants("ide").First();
            string numeroCFe = ide.Element("nCFe").Value.Trim();
            // In development mode the real receipt number is replaced with "000000" and a test
            // banner is added, so test prints cannot be taken for real receipts.
            if (Sistema.ModoDesenvolvimento)
                numeroCFe = "000000";

            left.Add(strSeparador);
            left.Add("Extrato " + numeroCFe);
            left.Add("CUPOM FISCAL ELETRÔNICO - SAT");

            if (Sistema.ModoDesenvolvimento)
            {
                left.Add("=  T E S T E  =");
                left.Add(strSeparador);
            }

            // dest must exist in the XML, because First() throws otherwise. CNPJ takes priority
            // over CPF, and when neither is present the line reads "Não informado".
            var dest = xml.Descendants("dest").First();
            string cpfCnpjConsumidor = "";
            if (dest.Element("CNPJ") != null)
                cpfCnpjConsumidor = Util.FormatarCNPJ(dest.Element("CNPJ").Value.Trim());
            else if (dest.Element("CPF") != null)
                cpfCnpjConsumidor = Util.FormatarCPF(dest.Element("CPF").Value.Trim());
            else
                cpfCnpjConsumidor = "Não informado";
            left.Add("CPF/CNPJ do Consumidor: " + cpfCnpjConsumidor);
            left.Add(strSeparador);
            left.Add("#|CD|DSC|QT|UN|VL UN R$|VL IT R$");
            left.Add(strSeparador);

            // Each det element is one item, processed in document order, so the printed order
            // follows the fiscal item order.
            foreach (var det in xml.Descendants("det"))
            {
                var prod = det.Element("prod");
                var imposto = det.Element("imposto");

                // The item type is derived from the product code alone and selects how quantity
                // and unit price are formatted below.
                TipoItemVenda tipoItemVenda = PDV.ObterTipoItemVenda(prod.Element("cProd").Value.Trim());

                string codigoProduto = "";
                // The presence of cEAN alone decides here: an empty cEAN element yields an empty
                // code. cProd is used only when the element is missing.
                if (prod.Element("cEAN") != null)
                    codigoProduto = prod.Element("cEAN").Value.Trim();
                else
                    codigoProduto = prod.Element("cProd").Value.Trim();


                /*
                Quantidade 
                KG 9.999def1 - Litros9.999def1 - MT 9.999def1 
                Unidade 99def0 (em caso de venda de combustíveis, onde a quantidade é fracionada, no campo qtdDecimal na tabela CFJ, o cliente pode indicar mais que 4 casas decimais, por exemplo, 10,30852 litros
                */
                string qtde;
                string valorUnitVendaEmLitros = null;

                // For TipoItem items the quantity is rounded to three decimals, so 10.30852 prints
                // as "10.309". The unit price is rounded to three decimals and then printed with
                // the number of decimals given by the profile value. For example, 5.4999 rounds to
                // 5.5 and prints as "5.500" when the profile holds 3.
                if (tipoItemVenda == TipoItemVenda.TipoItem)
                {
                    qtde = Math.Round(Convert.ToDouble(prod.Element("qCom").Value.Trim(), provider), 3).ToString("0.000");
                    // The profile is read again for every item of this type, so a change in its
                    // value applies from the next item printed.
                    string qtdDecimalTabelaCFJ = LeituraPerfis.LerValorPerfilGenerico((PerfisLogicos)465).ToString();
                    valorUnitVendaEmLitros = Math.Round(Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), provider), 3).ToString("N" + qtdDecimalTabelaCFJ);
                }
                else
                {
                    // Every digit of the XML unit price text is turned into '0' to form a custom
                    // format. The printed price therefore keeps the same digit layout as the XML:
                    // "12.50" gives the format "00.00" and prints 12.50 with two decimals, while
                    // "3.990" gives "0.000" and keeps three decimals.
                    var format = Regex.Replace(prod.Element("vUnCom").Value.Trim(), "[0-9]", "0");
                    // Math.Abs means a negative quantity in the XML is printed without its sign.
                    // The default ToString prints only the decimals the value actually has.
                    qtde = Math.Abs(Convert.ToDouble(prod.Element("qCom").Value.Trim(), provider)).ToString();
                    valorUnitVendaEmLitros = Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), provider).ToString(format);
                }

                // nItem is the link between the XML item and the Venda item.
                // NumeroItemDocumentoFiscal must hold the same number for the pump prefix to be
                // found.
                int numeroItemDocumentoFiscal = Convert.ToInt32(det.Attribute("nItem").Value.Trim());
                string descricaoItem = prod.Element("xProd").Value.Trim();
                if (venda != null)
                {
                    // When the matching sale item has a pump with a positive Id, the description
                    // gets a "B" prefix with the Id padded to two digits. Pump 3 gives "B03-"
                    // followed by the description.
                    var itemVenda = venda.Itens.FirstOrDefault(i => i.NumeroItemDocumentoFiscal == numeroItemDocumentoFiscal);
                    if (itemVenda != null && itemVenda.Bico != null && itemVenda.Bico.Id > 0)
                        descricaoItem = "B" + itemVenda.Bico.Id.ToString("00") + "-" + descricaoItem;
                }

                // When vItem12741 is present, its value is rounded to two decimals and appended in
                // parentheses, so 1.234 prints as "(1.23)". The footer line starting with "*Valor
                // aproximado dos tributos do item" explains these figures.
                string msgItem12741 = "";
                if (imposto.Element("vItem12741") != null)
                    msgItem12741 = "(" + Math.Round(Convert.ToDouble(imposto.Element("vItem12741").Value.Trim(), provider), 2).ToString("0.00") + ")";

                // Example of the result: item 1, code "12", description "B03-DIESEL", quantity
                // "20.000", unit "L" and price "5.990" give "001 12 B03-DIESEL 20.000 L X  5.990".
                left.Add(string.Format("{0:000}", numeroItemDocumentoFiscal) + " " + codigoProduto + " " + descricaoItem + " " + qtde + " " + prod.Element("uCom").Value.Trim() + " X  " + valorUnitVendaEmLitros + msgItem12741);

                Double valorItemBruto = Convert.ToDouble(prod.Element("vProd").Value.Trim(), provider);
                string valItemBruto = valorItemBruto.ToString("0.00");

                left.Add("Total item: " + valItemBruto);

                // The net item value starts at the gross vProd. Discount and surcharge lines, and
                // the net value line, are printed only when vDesc or vOutro exists for this item.
                Double subtotalItem = valorItemBruto;
                if ((prod.Element("vDesc") != null) || (prod.Element("vOutro") != null))
                {
                    if (prod.Element("vDesc") != null)
                    {
                        Double desconto = Convert.ToDouble(prod.Element("vDesc").Value.Trim(), provider);
                        subtotalItem = Math.Round(subtotalItem - desconto, 2);
                        // The "-" in the format is a literal, so a discount of 1.5 prints as
                        // "-1.50". The surcharge format adds a literal "+" in the same way.
                        left.Add("Desconto: " + String.Format("{0:-0.00}", desconto));
                    }

                    if (prod.Element("vOutro") != null)
                    {
                        Double acrescimo = Convert.ToDouble(prod.Element("vOutro").Value.Trim(), provider);
                        subtotalItem = Math.Round(subtotalItem + acrescimo, 2);
                        left.Add("Acréscimo: " + String.Format("{0:+0.00}", acrescimo));
                    }

                    left.Add("Valor líquido: " + String.Format("{0:0.00}", subtotalItem));
                }

                // The running subtotal is rounded to cents after each item so floating-point
                // residue does not build up. Items of 47.50 and 10.00 give 57.50.
                subtotal = Math.Round(subtotal + subtotalItem, 2);
            }
            left.Add(strSeparador);
            var total = xml.Descendants("total").First();

            // The computed subtotal is printed only when the document has a DescAcrEntr element.
            // Only one of the subtotal discount or surcharge is printed; when both exist, the
            // discount wins.
            if (total.Element("DescAcrEntr") != null)
            {
                left.Add("Subtotal: " + String.Format("{0:0.00}", subtotal));
                if (total.Element("DescAcrEntr").Element("vDescSubtot") != null)
                    left.Add("Descontos" + String.Format("{0:-0.00}", Convert.ToDouble(total.Element("DescAcrEntr").Element("vDescSubtot").Value.Trim(), provider)));
                else if (total.Element("DescAcrEntr").Element("vAcresSubtot") != null)
                    left.Add("Acréscimos" + String.Format("{0:+0.00}", Convert.ToDouble(total.Element("DescAcrEntr").Element("vAcresSubtot").Value.Trim(), provider)));
            }

            // The grand total shown is the vCFe value from the XML, not the subtotal computed
            // above, so what the fiscal document states is what gets printed.
            var vCFe = Convert.ToDouble(total.Element("vCFe").Value.Trim(), provider);
            left.Add("TOTAL R$: " + String.Format("{0:0.00}", vCFe));

            var pag = xml.Descendants("pgto").First();

            // Each MP element becomes one line. Its cMP code is turned into a readable payment
            // method name by Fiscal.ObterDescricaoFormaPagamento, read as a SAT code.
            foreach (var mp in pag.Elements("MP"))
            {
                left.Add(Fiscal.ObterDescricaoFormaPagamento(TiposDocumentoFiscal.SAT, mp.Element("cMP").Value.Trim()) + ": " + string.Format("{0:0.00}", Convert.ToDouble(mp.Element("vMP").Value.Trim(), provider)));
            }

            // vTroco must exist under pgto. The change line is printed only for a positive value,
            // so a change of zero leaves no line.
            double valTroco = Convert.ToDouble(pag.Element("vTroco").Value.Trim());
            if (valTroco > 0)
                left.Add("Troco R$: " + String.Format("{0:0.00}", Convert.ToDouble(pag.Element("vTroco").Value.Trim(), provider)));

            var obfisco = xml.Descendants("obsFisco");
            if ((obfisco != null) && (obfisco.Any()))
            {
                foreach (var obsfisco in obfisco)
                {
                    // Each tax authority note is wrapped to the layout width before its lines are
                    // added, so one long xTexto may become several printed lines.
                    IList<string> linhas = Util.DividirTextoEmLinhas(obsfisco.Element("xTexto").Value.Trim(), _layoutColumns);
                    foreach (var linha in linhas)
                    {
                        left.Add(linha);
                    }
                }
            }
            left.Add(strSeparador);
            left.Add("OBSERVAÇÕES DO CONTRIBUINTE");
            // Only the first infCpl is used. "::" inside it is replaced with a space on each
            // wrapped line.
            var obsContrib = xml.Descendants("infCpl").FirstOrDefault();
            if (obsContrib != null)
            {
                var linhas = Util.DividirTextoEmLinhas(obsContrib.Value, _layoutColumns);
                foreach (var linha in linhas)
                {
                    left.Add(linha.Replace("::", " "));
                }
            }
            left.Add(strSeparador);

            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarCorpoExtratoCFeVenda - Corpo cupom SAT gerado");

            corpo.command = "addText";
            corpo.value = left;

            return corpo;
        }


        /// <summary>
        /// Builds the centred footer of the SAT receipt: SAT serial number, issue date and time,
        /// access key in two forms and, for a sale, the QR code app text and the tax footnote.
        /// cancelamento selects the root element, CFeCanc or CFe, that the key is read from.
        /// </summary>
        private static CupomFiscalResponse.Commands gerarRodapeExtratoCFeModeloNovo(String xmlCFeSAT, int _layoutColumns, bool cancelamento)
        {
            var rodape = new CupomFiscalResponse.Commands();
            var center = new List<string>();
            var xml = XDocument.Parse(xmlCFeSAT);

            var ide = xml.Descendants("ide").First();
            var destinatario = xml.Descendants("dest").First();
            // dEmi and hEmi are joined into one 14-digit string and parsed exactly as
            // yyyyMMddHHmmss. Any other length or any non-digit in them makes ParseExact throw.
            DateTime emissao = DateTime.ParseExact(ide.Element("dEmi").Value.Trim() + ide.Element("hEmi").Value.Trim(), "yyyyMMddHHmmss", null);

            string cfeNode = cancelamento ? "CFeCanc" : "CFe";
            // The Id attribute starts with "CFe"; removing it leaves only the key characters that
            // are printed and encoded.
            var strChaveCFe = xml.Element(cfeNode).Element("infCFe").Attribute("Id").Value.Trim().Replace("CFe", "");
            var strChaveCFeFormatado = "";
            var _ch = "";
            // Characters are gathered four at a time, and each full group is appended followed by
            // two spaces. Only complete groups are appended, so a 44-character key gives 11
            // groups.
            foreach (var ch in strChaveCFe.ToCharArray())
            {
                _ch += ch.ToString();
                if (_ch.Length == 4)
                {
                    strChaveCFeFormatado = strChaveCFeFormatado + _ch + new String(' ', 2); // 2 espaços
                    _ch = "";
                }
            }
            // Drops the two spaces after the last group. The key must have at least four
            // characters, or this Substring gets a negative length and throws.
            strChaveCFeFormatado = strChaveCFeFormatado.Substring(0, strChaveCFeFormatado.Length - 2);

            if (cancelamento)
            {
                center.Add("DADOS DO CUPOM FISCAL ELETRÔNICO DE CANCELAMENTO");
            }
            center.Add("SAT No. " + ide.Element("nserieSAT").Value.Trim());
            center.Add(emissao.ToString("dd/MM/yyyy - HH:mm:ss"));

            // The grouped key is wrapped to the layout width first, then the plain key is printed
            // again, wrapped, so both the readable and the continuous forms appear.
            IList<string> linhasSATCHV = Util.DividirTextoEmLinhas(strChaveCFeFormatado, _layoutColumns);
            foreach (var linha in linhasSATCHV)
            {
                center.Add(linha);
            }
            StringBuilder barras = new StringBuilder();
            IList<string> linhasBarras = Util.DividirTextoEmLinhas(strChaveCFe, _layoutColumns);
            foreach (var linha in linhasBarras)
            {
                center.Add(linha);
            }

            string strCodigoQRCode = ComunicacaoSAT.ObterQRCodeCFeSAT(xmlCFeSAT);
            if (!cancelamento)
            {
                // The QR code app text and the tax footnote belong only to a sale. A cancellation
                // footer ends with the key lines.
                List<string> linhasAplicativoQrCode = ComunicacaoSAT.ObterTextoAplicativoQrCode(_layoutColumns);
                if (!Util.IsNullOrEmpty(linhasAplicativoQrCode))
                {
                    foreach (string linha in linhasAplicativoQrCode)
                    {
                        center.Add(linha);
                    }
                }
                center.Add("*Valor aproximado dos tributos do item");
            }
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarRodapeExtratoCFe - Rodapé cupom SAT gerado");

            rodape.command = "addText";
            rodape.value = center;

            return rodape;
        }

        /// <summary>
        /// Returns an addBarCode command whose value holds the access key without its "CFe" prefix,
        /// wrapped by Util.DividirTextoEmLinhas to layoutColumns. The venda argument is not read.
        /// </summary>
        private static CupomFiscalResponse.Commands gerarCodBarrasCFeVenda(Venda venda, String xmlCFeSAT, int layoutColumns, bool cancelamento)
        {
            var codigoBarras = new CupomFiscalResponse.Commands();
            var center = new List<string>();
            var xml = XDocument.Parse(xmlCFeSAT);

            string cfeNode = cancelamento ? "CFeCanc" : "CFe";
            var barras = xml.Element(cfeNode).Element("infCFe").Attribute("Id").Value.Trim().Replace("CFe", "");
            var linhas = Util.DividirTextoEmLinhas(barras, layoutColumns);
            foreach (var linha in linhas)
            {
                center.Add(linha);
            }
            codigoBarras.command = "addBarCode";
            codigoBarras.value = center;

            return codigoBarras;
        }
        private static CupomFiscalResponse.Commands gerarCodBarrasNFeVenda(Venda venda, String xmlNFe, int layoutColumns)
        {
            var codigoBarras = new CupomFiscalResponse.Commands();
            var center = new List<string>();
            var xml = XDocument.Parse(xmlNFe);
            Util.RemoverTodosNamespaceXml(xml);

            var barras = xml.Descendants("infNFe").First().Attribute("Id").Value.Trim().Replace("NFe", "");
            var linhas = Util.DividirTextoEmLinhas(barras, layoutColumns);
            foreach (var linha in linhas)
                center.Add(linha);

            codigoBarras.command = "addBarCode";
            codigoBarras.value = center;

            return codigoBarras;
        }

        /// <summary>
        /// Returns an addQrCode command with a single value: the QR code content that
        /// ComunicacaoSAT.ObterQRCodeCFeSAT builds from the whole SAT XML.
        /// </summary>
        private static CupomFiscalResponse.Commands gerarQRCodeCFeVenda(Venda venda, String xmlCFeSAT, int layoutColumns, string adquirenteSmartPos)
        {
            var codqrcode = new CupomFiscalResponse.Commands();
            var center = new List<string>();

            center.Add(ComunicacaoSAT.ObterQRCodeCFeSAT(xmlCFeSAT));

            codqrcode.command = "addQrCode";
            codqrcode.value = center;

            return codqrcode;
        }

        #endregion

        #region Extrato NTF

        /// <summary>
        /// Builds the non-fiscal credit-sale slip for a SAT sale: a customer header, the item lines
        /// with their total and, only when the sale holds a customer signature, that signature as
        /// an image. venda and venda.Cliente must not be null, because both are dereferenced
        /// without checks.
        /// </summary>
        public static List<CupomFiscalResponse.Commands> gerarExtratoNotaPrazoCFeVendaModeloNovo(Venda venda, String arquivoCFeSAT, int _layoutColumns)
        {
            var lstComandos = new List<CupomFiscalResponse.Commands>();
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoCFeVenda - Montando Cabeçalho Nota Prazo SAT");
            lstComandos.Add(DefinirCabecalhoComplementarCupomModeloNovo(venda, _layoutColumns, arquivoCFeSAT));

            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoCFeVenda - Montando Corpo Nota Prazo SAT");
            lstComandos.Add(DefinirTextoComplementarCupomSATModeloNovo(venda, _layoutColumns, arquivoCFeSAT));

            if (venda.assinaturaClienteSmartPos != null)
            {
                Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoCFeVenda - Montando Assinatura Nota Prazo SAT");
                lstComandos.Add(DefinirAssinaturaCupomSATModeloNovo(venda, _layoutColumns, arquivoCFeSAT));
            }

            return lstComandos;
        }

        /// <summary>
        /// Builds the slip header from the sale and the customer record. The record is loaded
        /// through the static NHibernate session with a query limited to one row, so Sistema.Sessao
        /// must be open when this runs.
        /// </summary>
        public static CupomFiscalResponse.Commands DefinirCabecalhoComplementarCupomModeloNovo(Venda venda, int _layoutColumns, String xmlCFeSAT)
        {
            var strSeparador = new String('-', _layoutColumns);
            var commands = new CupomFiscalResponse.Commands();
            var left = new List<string>();
            System.Globalization.NumberFormatInfo provider = new System.Globalization.NumberFormatInfo();
            provider.NumberDecimalSeparator = ".";
            // SingleOrDefault returns null when no customer row exists, and the next lines read
            // Cliente.EnderecoPrincipal without a check, so the customer Id on the sale must exist
            // in the database.
            Cliente Cliente = Sistema.Sessao.QueryOver<Cliente>().Where(c => c.Id == venda.Cliente.Id).Take(1).SingleOrDefault();

            Veiculo veiculo = Sistema.Sessao.QueryOver<Veiculo>().Where(v => v.Pessoa.Id == venda.Cliente.Id).Take(1).SingleOrDefault();
            left.Add($"REFERENTE A VENDA A PRAZO (CF-e {venda.NumeroDocumentoFiscal}");
            left.Add($"ILMO SR: ({venda.Cliente.Id}) {venda.Cliente.Nome}");
            // The address line is printed only when a main address exists. Its city must then be
            // set, because Cidade.Nome and Cidade.UF are read directly.
            if (Cliente.EnderecoPrincipal != null)
                left.Add("ENDEREC: " + Cliente.EnderecoPrincipal.Logradouro + ", " + Cliente.EnderecoPrincipal.Numero + " - " + Cliente.EnderecoPrincipal.Bairro + " - " + Cliente.EnderecoPrincipal.Cidade.Nome + "/" + Cliente.EnderecoPrincipal.Cidade.UF);
            // A document number longer than 11 characters is labelled CNPJ, anything else CPF. An
            // 11-digit CPF and a 14-digit CNPJ fall on each side of that limit.
            if (Cliente.NumeroCPFCNPJ != null)
                if (Cliente.NumeroCPFCNPJ.Length > 11)
                    left.Add("CNPJ: " + Cliente.NumeroCPFCNPJ);
                else
                    left.Add("CPF: " + Cliente.NumeroCPFCNPJ);
            string placaVeiculo = "";
            string quilometragem = "";
            string marcaVeiculo = "";

            if (venda.PlacaVeiculo != "")
                placaVeiculo = "PLACA: " + venda.PlacaVeiculo + " ";
            if (venda.Kilometragem > 0)
                quilometragem = string.Format("KM: {0} ", venda.Kilometragem);
            if (venda.MarcaVeiculo != "")
                marcaVeiculo = "MARCA: " + venda.MarcaVeiculo + " ";
            left.Add(placaVeiculo + quilometragem + marcaVeiculo);
            if (venda.Motorista != "")
            {
                left.Add("USUARIO: " + venda.Motorista + " ");
            }
            // FuncionarioResponsavel, Caixa and FuncionarioAtendente must all be set on the sale,
            // because each is dereferenced to build the staff and till line.
            left.Add(string.Format("FUNC: {0} TN: {1} PDV: {2} ATEND: {3}", venda.FuncionarioResponsavel.Nome, venda.Caixa.Turno, venda.Caixa.NumeroPDV, venda.FuncionarioAtendente.Id));


            left.Add(strSeparador);
            // The column legend is written with fixed spacing and is not adjusted to
            // _layoutColumns.
            left.Add("QTDE DESCRICAO        UNIT. VALOR R$");
            left.Add(strSeparador);

            commands.command = "addText";
            commands.value = left;

            return commands;
        }
        /// <summary>
        /// Builds the item block of the SAT credit-sale slip: quantity, description and unit price
        /// per item, then gross, discount, surcharge and net values, ending with the vCFe total
        /// from the XML. Quantity and price follow the same rules as the SAT receipt body, so the
        /// two prints agree.
        /// </summary>
        public static CupomFiscalResponse.Commands DefinirTextoComplementarCupomSATModeloNovo(Venda venda, int _layoutColumns, String xmlCFeSAT)
        {
            var rodape = new CupomFiscalResponse.Commands();
            var left = new List<string>();

            var strSeparador = new String('-', _layoutColumns);

            System.Globalization.NumberFormatInfo provider = new System.Globalization.NumberFormatInfo();
            provider.NumberDecimalSeparator = ".";
            var xml = XDocument.Parse(xmlCFeSAT);

            // total is looked up before the item loop, and the document must contain it, because
            // First() throws otherwise.
            var total = xml.Descendants("total").First();

            foreach (var det in xml.Descendants("det"))
            {
                var prod = det.Element("prod");
                var imposto = det.Element("imposto");

                TipoItemVenda tipoItemVenda = PDV.ObterTipoItemVenda(prod.Element("cProd").Value.Trim());

                string codigoProduto = "";
                if (prod.Element("cEAN") != null)
                    codigoProduto = prod.Element("cEAN").Value.Trim();
                else
                    codigoProduto = prod.Element("cProd").Value.Trim();


                /*
                Quantidade 
                KG 9.999def1 - Litros9.999def1 - MT 9.999def1 
                Unidade 99def0 (em caso de venda de combustíveis, onde a quantidade é fracionada, no campo qtdDecimal na tabela CFJ, o cliente pode indicar mais que 4 casas decimais, por exemplo, 10,30852 litros
                */
                string qtde;
                string valorUnitVendaEmLitros = null;

                if (tipoItemVenda == TipoItemVenda.TipoItem)
                {
                    qtde = Math.Round(Convert.ToDouble(prod.Element("qCom").Value.Trim(), provider), 3).ToString("0.000");
                    string qtdDecimalTabelaCFJ = LeituraPerfis.LerValorPerfilGenerico((PerfisLogicos)465).ToString();
                    valorUnitVendaEmLitros = Math.Round(Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), provider), 3).ToString("N" + qtdDecimalTabelaCFJ);
                }
                else
                {
                    var format = Regex.Replace(prod.Element("vUnCom").Value.Trim(), "[0-9]", "0");
                    qtde = Math.Abs(Convert.ToDouble(prod.Element("qCom").Value.Trim(), provider)).ToString();
                    valorUnitVendaEmLitros = Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), provider).ToString(format);
                }

                int numeroItemDocumentoFiscal = Convert.ToInt32(det.Attribute("nItem").Value.Trim());
                string descricaoItem = prod.Element("xProd").Value.Trim();
                if (venda != null)
                {
                    var itemVenda = venda.Itens.FirstOrDefault(i => i.NumeroItemDocumentoFiscal == numeroItemDocumentoFiscal);
                    if (itemVenda != null && itemVenda.Bico != null && itemVenda.Bico.Id > 0)
                        descricaoItem = "B" + itemVenda.Bico.Id.ToString("00") + "-" + descricaoItem;
                }

                // A shorter item line than on the fiscal receipt, without item number, code or
                // unit. Example: "20.000 B03-DIESEL 5.990".
                left.Add(qtde + " " + descricaoItem + " " + valorUnitVendaEmLitros);

                Double valorItemBruto = Convert.ToDouble(prod.Element("vProd").Value.Trim(), provider);
                string valItemBruto = valorItemBruto.ToString("0.00");

                // An empty string becomes a blank printed line, separating the item line from its
                // values.
                left.Add("");
                left.Add("Total Bruto: " + valItemBruto);

                Double subtotalItem = valorItemBruto;
                if ((prod.Element("vDesc") != null) || (prod.Element("vOutro") != null))
                {
                    if (prod.Element("vDesc") != null)
                    {
                        Double desconto = Convert.ToDouble(prod.Element("vDesc").Value.Trim(), provider);
                        subtotalItem = Math.Round(subtotalItem - desconto, 2);
                        left.Add(" | Desconto: " + String.Format("{0:-0.00}", desconto));
                    }

                    if (prod.Element("vOutro") != null)
                    {
                        Double acrescimo = Convert.ToDouble(prod.Element("vOutro").Value.Trim(), provider);
                        subtotalItem = Math.Round(subtotalItem + acrescimo, 2);
                        left.Add(" | Acréscimo: " + String.Format("{0:+0.00}", acrescimo));
                    }

                    left.Add("Total liquido: " + String.Format("{0:0.00}", subtotalItem));
                }
            }

            left.Add(strSeparador);
            // The total comes from vCFe in the XML, not from summing the net item values as the
            // NFC-e and NF-e version of this slip does.
            var vCFe = Convert.ToDouble(total.Element("vCFe").Value.Trim(), provider);
            left.Add("TOTAL R$: " + String.Format("{0:0.00}", vCFe));

            left.Add(strSeparador);

            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/DefinirCabecalhoComplementarCupom - Texto complementar gerado");

            rodape.command = "addText";
            rodape.value = left;
            return rodape;
        }

        /// <summary>
        /// Wraps the sale's assinaturaClienteSmartPos string unchanged in an addImage command, the
        /// same command the logos use for their base64 payloads. The callers add it only when that
        /// string is not null. The layout and XML arguments are not read.
        /// </summary>
        static CupomFiscalResponse.Commands DefinirAssinaturaCupomSATModeloNovo(Venda venda, int layoutColumns, String arquivoCFeSAT)
        {
            var rodape = new CupomFiscalResponse.Commands();
            var center = new List<string>();
            #region Assinatura

            center.Add(venda.assinaturaClienteSmartPos);

            rodape.command = "addImage";
            rodape.value = center;
            #endregion
            return rodape;
        }

        #endregion

        #region Extrato NF

        /// <summary>
        /// Returns four commands for an NF-e receipt: logo, simplified DANFE header, body and
        /// footer logo. No barcode or QR code command is produced for this document type. Header
        /// and body are requested with compressed formatting, but they do not read that argument.
        /// </summary>
        public static List<CupomFiscalResponse.Commands> gerarExtratoNFeVenda(Venda venda, string xmlNFe, int layoutColumns)
        {
            var lstComandos = new List<CupomFiscalResponse.Commands>();


            /// 1. Montar LOGO nfe
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoNFeVenda - Montando Logo NFe");
            lstComandos.Add(gerarLogoNFe());

            /// 2. Montar Cabeçalho NFE
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoNFeVenda - Montando Cabeçalho NFe");
            lstComandos.Add(gerarCabecalhoDanfeNFe(venda, xmlNFe, layoutColumns, FormatacoesTextoImpressao.Comprimida));

            /// 3. Montar Corpo NFE
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoNFeVenda - Montando Corpo NFe");
            lstComandos.Add(gerarCorpoDanfeNFe(venda, xmlNFe, layoutColumns, FormatacoesTextoImpressao.Comprimida));

            // 4. Montar logo rodapé cupom SAT e NFCe
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoNFeVenda - Montando Rodapé NFe");
            lstComandos.Add(gerarLogoBeltaroRodape(venda.AdquirenteSmartPos));

            return lstComandos;
        }

        /// <summary>
        /// Returns five commands for an NFC-e receipt: logo, header, body, QR code and footer logo.
        /// The footer text, including access key and protocol, is part of the body command, so the
        /// QR code follows right after it.
        /// </summary>
        public static List<CupomFiscalResponse.Commands> gerarExtratoNFCeVendaModeloNovo(Venda venda, string xmlNFCe, int layoutColumns)
        {
            var lstComandos = new List<CupomFiscalResponse.Commands>();

            /// 1. Montar LOGO cupom NFCe
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoNFCeVendaModeloNovo - Montando Logo cupom NFCe");
            lstComandos.Add(gerarLogoCFe());

            /// 2. Montar Cabeçalho cupom NFCe
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoNFCeVendaModeloNovo - Montando Cabeçalho cupom NFCe");
            lstComandos.Add(gerarCabecalhoDanfeNFCeModeloNovo(venda, xmlNFCe, layoutColumns, FormatacoesTextoImpressao.Comprimida));

            /// 3. Montar Corpo cupom NFCe
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoNFCeVendaModeloNovo - Montando Corpo cupom NFCe");
            lstComandos.Add(gerarCorpoDanfeNFCeVendaModeloNovo(venda, xmlNFCe, layoutColumns, FormatacoesTextoImpressao.Comprimida));


            /// 4. Montar Rodapé cupom NFCe
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoNFCeVendaModeloNovo - Montando Rodapé cupom NFCe");

            // 4. Gerar imagem QR code SAT e NFCe
            lstComandos.Add(gerarQrCodeNFCeModeloNovo(xmlNFCe, layoutColumns));


            // 5. Montar logo rodapé cupom SAT e NFCe
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoNFCeVendaModeloNovo - Montando logo rodapé cupom NFCe");
            lstComandos.Add(gerarLogoBeltaroRodape(venda.AdquirenteSmartPos));

            return lstComandos;
        }

        /// <summary>
        /// Chooses the footer image by exact, case-sensitive comparison of the acquirer name. Two
        /// acquirer names each have their own PNG file, and any other value, null included, uses
        /// logoRodape.png. A missing file returns an empty command with command and value unset, as
        /// the header logo methods do.
        /// </summary>
        private static CupomFiscalResponse.Commands gerarLogoBeltaroRodape(string adquirente)
        {
            var imgLogo = new CupomFiscalResponse.Commands();

            List<string> base64 = new List<string>();
            string logobase64 = "";
            if (adquirente == "CIELO")
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(Util.PastaConfig, "logoRodapeCielo.png")))
                {
                    var bytes = System.IO.File.ReadAllBytes(Util.PastaConfig + "\\logoRodapeCielo.png");
                    logobase64 = Convert.ToBase64String(bytes);
                }
                else
                {
                    return imgLogo;
                }
            }
            else if (adquirente == "REDE")
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(Util.PastaConfig, "logoRodapeRede.png")))
                {
                    var bytes = System.IO.File.ReadAllBytes(Util.PastaConfig + "\\logoRodapeRede.png");
                    logobase64 = Convert.ToBase64String(bytes);
                }
                else
                {
                    return imgLogo;
                }
            }
            else
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(Util.PastaConfig, "logoRodape.png")))
                {
                    var bytes = System.IO.File.ReadAllBytes(Util.PastaConfig + "\\logoRodape.png");
                    logobase64 = Convert.ToBase64String(bytes);
                }
                else
                {
                    return imgLogo;
                }
            }

            base64.Add(logobase64);
            imgLogo.command = "addImage";
            imgLogo.value = base64;

            return imgLogo;
        }

        /// <summary>
        /// Builds the top of the simplified DANFE: title, number and series, issue time and, when
        /// the document is authorised, the protocol and the grouped access key.
        /// </summary>
        public static CupomFiscalResponse.Commands gerarCabecalhoDanfeNFe(Venda venda, string xmlNFe, int numeroColunasImpressao, FormatacoesTextoImpressao formatacaoComprimida)
        {
            var corpo = new CupomFiscalResponse.Commands();
            var center = new List<string>();
            var strSeparador = new String('-', numeroColunasImpressao);

            var xml = new XDocument();
            // A parse error is only logged. xml then stays an empty document, so the First() call
            // on ide below throws instead.
            try
            {
                xml = XDocument.Parse(xmlNFe);
                // Runs before any lookup; the queries below use element names without a namespace.
                Util.RemoverTodosNamespaceXml(xml);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.SmartPOS, ex.Message);
            }


            center.Add("DANFE Simplificada");

            var ide = xml.Descendants("ide").First();
            center.Add("NFe Numero/Serie: " + ide.Element("nNF").Value + "/" + ide.Element("serie").Value);

            // dhEmi carries a UTC offset, and DateTime.Parse converts such a value to the
            // machine's local time before it is formatted, so the printed time follows the
            // terminal host's time zone.
            center.Add("Emissao: " + DateTime.Parse(ide.Element("dhEmi").Value).ToString("dd/MM/yyyy HH:mm:ss"));
            center.Add(strSeparador);

            var protocolo = xml.Descendants("infProt").FirstOrDefault();
            // The protocol block is printed only when infProt has a non-blank nProt. dhRecbto must
            // then exist, because it is parsed without a check.
            if ((protocolo != null) && (protocolo.Element("nProt") != null) && !Util.IsNullOrTrimEmpty(protocolo.Element("nProt").Value))
            {
                center.Add("PROTOCOLO DE AUTORIZACAO");
                center.Add(protocolo.Element("nProt").Value + " " + DateTime.Parse(protocolo.Element("dhRecbto").Value).ToString("dd/MM/yyyy HH:mm:ss"));
                center.Add("CHAVE DE ACESSO");
                var chaveAcesso = xml.Descendants("infNFe").First().Attribute("Id").Value.Trim().Replace("NFe", "");
                var chaveAcessoFormatado = "";
                var _ch = "";

                // Same grouping as the SAT footer, but with one space between groups. A
                // 44-character key gives 11 groups and, after the trailing space is removed, a
                // 54-character line.
                foreach (var ch in chaveAcesso.ToCharArray())
                {
                    _ch += ch.ToString();
                    if (_ch.Length == 4)
                    {
                        chaveAcessoFormatado = chaveAcessoFormatado + _ch + new String(' ', 1);
                        _ch = "";
                    }
                }
                chaveAcessoFormatado = chaveAcessoFormatado.Substring(0, chaveAcessoFormatado.Length - 1);

                if (!Util.IsNullOrTrimEmpty(chaveAcessoFormatado))
                {
                    var linhas = Util.DividirTextoEmLinhas(chaveAcessoFormatado, numeroColunasImpressao);
                    foreach (var linha in linhas)
                    {
                        center.Add(linha);
                    }
                }
                center.Add(strSeparador);
            }

            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarCabecalhoDanfeNFe - Cabeçalho NFe gerado");
            corpo.command = "addText";
            corpo.value = center;

            return corpo;
        }
        /// <summary>
        /// Builds the NF-e body: issuer and recipient blocks, item lines with discounts and
        /// surcharges, amount due, payment methods and additional information. It needs ide, emit,
        /// dest with enderDest, total/ICMSTot and pag in the document; infAdic with infCpl is optional.
        /// </summary>
        public static CupomFiscalResponse.Commands gerarCorpoDanfeNFe(Venda venda, string xmlNFe, int numeroColunasImpressao, FormatacoesTextoImpressao formatacaoComprimida)
        {

            var corpo = new CupomFiscalResponse.Commands();
            var center = new List<string>();

            var xml = new XDocument();
            try
            {
                xml = XDocument.Parse(xmlNFe);
                Util.RemoverTodosNamespaceXml(xml);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.SmartPOS, ex.Message);
            }


            var ide = xml.Descendants("ide").First();
            var emit = xml.Descendants("emit").First();
            var dest = xml.Descendants("dest").First();

            string numeroEmitente = "";
            string complementoEmitente = "";

            string numeroDestinatario = "";
            string complementoDestinatario = "";

            var strSeparador = new String('-', numeroColunasImpressao);
            var linhasObsFiscoEmitente = new List<string>();

            ////REMETENTE
            if ((emit.Element("enderEmit").Element("nro") != null) && (!Util.IsNullOrEmpty(emit.Element("enderEmit").Element("nro").Value)))
                numeroEmitente = emit.Element("enderEmit").Element("nro").Value.Trim();
            if ((emit.Element("enderEmit").Element("xCpl") != null) && (!Util.IsNullOrEmpty(emit.Element("enderEmit").Element("xCpl").Value)))
                complementoEmitente = emit.Element("enderEmit").Element("xCpl").Value.Trim();

            // The issuer number goes on the street line and the complement on its own line,
            // printed only when it is not blank, unlike the SAT header which joins everything into
            // one line.
            center.Add("DADOS DO EMITENTE");
            center.Add(emit.Element("xNome").Value.Trim());
            center.Add("CNPJ " + Util.FormatarCNPJ(emit.Element("CNPJ").Value.Trim()) + " IE " + emit.Element("IE").Value.Trim());
            center.Add(emit.Element("enderEmit").Element("xLgr").Value.Trim() + ", " + numeroEmitente);
            if (!Util.IsNullOrTrimEmpty(complementoEmitente))
                center.Add(complementoEmitente);
            center.Add(emit.Element("enderEmit").Element("xBairro").Value.Trim() + " - " + Util.FormatarCEP(emit.Element("enderEmit").Element("CEP").Value.Trim()));
            center.Add(emit.Element("enderEmit").Element("xMun").Value.Trim() + " - " + emit.Element("enderEmit").Element("UF").Value.Trim());
            center.Add(strSeparador);

            if ((dest.Element("enderDest").Element("nro") != null) && (!Util.IsNullOrEmpty(dest.Element("enderDest").Element("nro").Value)))
                numeroDestinatario = dest.Element("enderDest").Element("nro").Value.Trim();

            if ((dest.Element("enderDest").Element("xCpl") != null) && (!Util.IsNullOrEmpty(dest.Element("enderDest").Element("xCpl").Value)))
                complementoDestinatario = dest.Element("enderDest").Element("xCpl").Value.Trim();
            ////DESTINATARIO
            center.Add("DADOS DO DESTINATARIO");
            center.Add(dest.Element("xNome").Value.Trim());
            // The recipient is always printed as CNPJ, so dest must contain a CNPJ element. IE is
            // added only when present.
            center.Add("CNPJ " + Util.FormatarCNPJ(dest.Element("CNPJ").Value.Trim()) + (dest.Element("IE") != null ? " IE " + dest.Element("IE").Value : ""));
            center.Add(dest.Element("enderDest").Element("xLgr").Value.Trim() + ", " + numeroDestinatario);
            if (!Util.IsNullOrTrimEmpty(complementoDestinatario))
                center.Add(complementoDestinatario);

            center.Add(dest.Element("enderDest").Element("xBairro").Value.Trim() + " - " + Util.FormatarCEP(dest.Element("enderDest").Element("CEP").Value.Trim()));
            center.Add(dest.Element("enderDest").Element("xMun").Value + " - " + dest.Element("enderDest").Element("UF").Value);

            center.Add(strSeparador);

            // PRODUTOS
            center.Add("DADOS DO PRODUTO/SERVICO");
            center.Add("# COD DESC QTD UN VL UNIT VL TOTAL");
            center.Add(strSeparador);
            System.Globalization.NumberFormatInfo provider = new System.Globalization.NumberFormatInfo();
            provider.NumberDecimalSeparator = ".";
            Double subtotal = 0;
            foreach (var det in xml.Descendants("det"))
            {
                var prod = det.Element("prod");
                var imposto = det.Element("imposto");

                TipoItemVenda tipoItemVenda = PDV.ObterTipoItemVenda(prod.Element("cProd").Value.Trim());

                string codigoProduto = "";
                // cEAN is used only when it contains at least one digit. A value such as "SEM
                // GTIN", used in NF-e for products without a barcode, has no digits and falls back
                // to cProd.
                if ((prod.Element("cEAN") != null) && !Util.IsNullOrTrimEmpty(Util.ObterApenasNumeros(prod.Element("cEAN").Value)))
                    codigoProduto = prod.Element("cEAN").Value.Trim();
                else
                    codigoProduto = prod.Element("cProd").Value.Trim();


                /*
                Quantidade 
                KG 9.999def1 - Litros9.999def1 - MT 9.999def1 
                Unidade 99def0 (em caso de venda de combustíveis, onde a quantidade é fracionada, no campo qtdDecimal na tabela CFJ, o cliente pode indicar mais que 4 casas decimais, por exemplo, 10,30852 litros
                */
                string qtde;
                string valorUnitVendaEmLitros = null;

                if (tipoItemVenda == TipoItemVenda.TipoItem)
                {
                    qtde = Math.Round(Convert.ToDouble(prod.Element("qCom").Value.Trim(), provider), 3).ToString("0.000");
                    string qtdDecimalTabelaCFJ = LeituraPerfis.LerValorPerfilGenerico((PerfisLogicos)465).ToString();
                    valorUnitVendaEmLitros = Math.Round(Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), provider), 3).ToString("N" + qtdDecimalTabelaCFJ);
                }
                else
                {
                    qtde = Math.Abs(Convert.ToDouble(prod.Element("qCom").Value.Trim(), provider)).ToString();
                    // Outside TipoItem, the unit price is rounded to cents and printed with two
                    // decimals, rather than copying the digit layout of the XML as the SAT
                    // builders do.
                    valorUnitVendaEmLitros = Math.Round(Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), provider), 2).ToString("0.00");
                }

                int numeroItemDocumentoFiscal = Convert.ToInt32(det.Attribute("nItem").Value.Trim());
                string descricaoItem = prod.Element("xProd").Value.Trim();
                if (venda != null)
                {
                    var itemVenda = venda.Itens.FirstOrDefault(i => i.NumeroItemDocumentoFiscal == numeroItemDocumentoFiscal);
                    if (itemVenda != null && itemVenda.Bico != null && itemVenda.Bico.Id > 0)
                        descricaoItem = "B" + itemVenda.Bico.Id.ToString("00") + "-" + descricaoItem;
                }

                Double valorItemBruto = Convert.ToDouble(prod.Element("vProd").Value.Trim(), provider);
                var valItemBruto = valorItemBruto.ToString("0.00");


                // The NF-e item line ends with the gross value. Example: "001 12 B03-DIESEL 20.000
                // LX 5.990 R$: 119.80". No space is inserted between the unit and "X".
                center.Add(string.Format("{0:000}", numeroItemDocumentoFiscal) + " " + codigoProduto + " " + descricaoItem + " " + qtde + " " + prod.Element("uCom").Value.Trim() + "X " + valorUnitVendaEmLitros + " R$: " + valItemBruto);



                Double subtotalItem = valorItemBruto;
                if ((prod.Element("vDesc") != null) || (prod.Element("vOutro") != null))
                {
                    if (prod.Element("vDesc") != null)
                    {
                        Double desconto = Convert.ToDouble(prod.Element("vDesc").Value.Trim(), provider);
                        subtotalItem = Math.Round(subtotalItem - desconto, 2);
                        center.Add("Desconto: " + String.Format("{0:-0.00}", desconto));
                    }

                    if (prod.Element("vOutro") != null)
                    {
                        Double acrescimo = Convert.ToDouble(prod.Element("vOutro").Value.Trim(), provider);
                        subtotalItem = Math.Round(subtotalItem + acrescimo, 2);
                        center.Add("Acréscimo: " + String.Format("{0:+0.00}", acrescimo));
                    }

                    center.Add("Valor líquido: " + String.Format("{0:0.00}", subtotalItem));
                }

                subtotal = Math.Round(subtotal + subtotalItem, 2);
            }
            var total = xml.Descendants("total").Elements("ICMSTot").First();

            // The amount due is vNF from ICMSTot, not the subtotal summed in the loop.
            center.Add("Valor a Pagar R$: " + String.Format("{0:0.00}", Convert.ToDouble(total.Element("vNF").Value.Trim(), provider)));
            center.Add(strSeparador);
            center.Add("FORMAS DE PAGAMENTO");
            var pag = xml.Descendants("pag").First();
            if (pag != null)
            {
                // Each detPag becomes one line. Its tPag code is mapped with the NF-e table of
                // Fiscal.ObterDescricaoFormaPagamento.
                foreach (var detpag in pag.Elements("detPag"))
                    center.Add(Fiscal.ObterDescricaoFormaPagamento(TiposDocumentoFiscal.NFe, detpag.Element("tPag").Value.Trim()) + ": " + string.Format("{0:0.00}", Convert.ToDouble(detpag.Element("vPag").Value.Trim(), provider)));
            }


            center.Add(strSeparador);
            center.Add("DADOS ADICIONAIS");
            var adic = xml.Descendants("infAdic").FirstOrDefault();
            if (adic != null && adic.Element("infCpl") != null)
                center.Add(adic.Element("infCpl").Value.Trim());

            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarCorpoDanfeNFe - Corpo NFe gerado");
            corpo.command = "addText";
            corpo.value = center;

            return corpo;
        }

        /// <summary>
        /// Builds the NFC-e header: issuer CNPJ, name and address, the document title and, for
        /// contingency emissions, the authorisation status.
        /// </summary>
        public static CupomFiscalResponse.Commands gerarCabecalhoDanfeNFCeModeloNovo(Venda venda, string xmlNFCe, int numeroColunasImpressao, FormatacoesTextoImpressao formatacaoComprimida)
        {
            var cabecalho = new CupomFiscalResponse.Commands();
            var center = new List<string>();

            var xml = new XDocument();
            try
            {
                xml = XDocument.Parse(xmlNFCe);
                Util.RemoverTodosNamespaceXml(xml);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.SmartPOS, ex.Message);
            }

            var ide = xml.Descendants("ide").First();
            var emit = xml.Descendants("emit").First();

            string numeroEmitente = "";
            string complementoEmitente = "";

            var strSeparador = new String('-', numeroColunasImpressao);
            var linhasObsFiscoEmitente = new List<string>();

            if ((emit.Element("enderEmit").Element("nro") != null) && (!Util.IsNullOrEmpty(emit.Element("enderEmit").Element("nro").Value)))
                numeroEmitente = emit.Element("enderEmit").Element("nro").Value.Trim();
            if ((emit.Element("enderEmit").Element("xCpl") != null) && (!Util.IsNullOrEmpty(emit.Element("enderEmit").Element("xCpl").Value)))
                complementoEmitente = emit.Element("enderEmit").Element("xCpl").Value.Trim();
            // Unlike the SAT header, the CNPJ comes first and the address is split over three
            // lines: street with number, neighbourhood with city, and CEP.
            center.Add("CNPJ " + Util.FormatarCNPJ(emit.Element("CNPJ").Value.Trim()));
            center.Add(emit.Element("xNome").Value.Trim());
            center.Add(emit.Element("enderEmit").Element("xLgr").Value.Trim() + ", " + numeroEmitente);
            if (complementoEmitente != "")
                center.Add(complementoEmitente);
            center.Add(emit.Element("enderEmit").Element("xBairro").Value.Trim() + ", " + emit.Element("enderEmit").Element("xMun").Value.Trim());
            center.Add(Util.FormatarCEP(emit.Element("enderEmit").Element("CEP").Value.Trim()));

            center.Add(strSeparador);
            center.Add("Documento Auxiliar da");
            center.Add("Nota Fiscal de Consumidor Eletrônica");
            center.Add(strSeparador);

            var _linha = new StringBuilder();

            // tpEmis 1 is normal emission, and any other value is printed as a contingency
            // emission. When venda is given, its DocumentoFiscal must be a Data.NFCe instance; the
            // "as" cast otherwise yields null and reading SituacaoAutorizacaoGeracao throws.
            if (Util.ToInt32(ide.Element("tpEmis").Value) != 1)
            {
                center.Add("EMITIDA EM CONTINGÊNCIA");
                if ((venda != null) && (((venda.DocumentoFiscal as Melnorel.RenlaZa.Data.NFCe).SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.AutorizadoGeracao)))
                    center.Add("Autorizada");
                else
                    center.Add("Pendente de autorização");
                center.Add(strSeparador);
            }

            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarCabecalhoDanfeNFCe - Cabeçalho cupom NFCe gerado");
            cabecalho.command = "addText";
            cabecalho.value = center;

            return cabecalho;
        }

        /// <summary>
        /// Builds the NFC-e body: item lines, totals, payments, change, consultation URL, grouped
        /// access key, consumer, number, series, date, protocol, tax authority messages,
        /// contingency and test environment notices, and taxpayer notes.
        /// </summary>
        public static CupomFiscalResponse.Commands gerarCorpoDanfeNFCeVendaModeloNovo(Venda venda, string xmlNFCe, int numeroColunasImpressao, FormatacoesTextoImpressao formatacaoComprimida)
        {
            var corpo = new CupomFiscalResponse.Commands();
            var center = new List<string>();
            var strSeparador = new String('-', numeroColunasImpressao);

            System.Globalization.NumberFormatInfo provider = new System.Globalization.NumberFormatInfo();
            provider.NumberDecimalSeparator = ".";
            Double subtotal = 0;
            var xml = XDocument.Parse(xmlNFCe);
            Util.RemoverTodosNamespaceXml(xml);


            var ide = xml.Descendants("ide").First();

            // PRODUTOS
            Melnorel.RenlaZa.Business.NFCe.ModeloImpressaoDanfeSelecionado = ModelosImpressaoDanfeNFCe.Bobina58mm;
            if (Melnorel.RenlaZa.Business.NFCe.ModeloImpressaoDanfeSelecionado == ModelosImpressaoDanfeNFCe.Bobina58mm)
            {
                center.Add("# COD DESC QTD UN VL UNIT VL TOTAL");
                center.Add(strSeparador);
                foreach (var det in xml.Descendants("det"))
                {
                    var prod = det.Element("prod");
                    var imposto = det.Element("imposto");

                    TipoItemVenda tipoItemVenda = PDV.ObterTipoItemVenda(prod.Element("cProd").Value.Trim());

                    string codigoProduto = "";
                    if ((prod.Element("cEAN") != null) && !Util.IsNullOrTrimEmpty(Util.ObterApenasNumeros(prod.Element("cEAN").Value)))
                        codigoProduto = prod.Element("cEAN").Value.Trim();
                    else
                        codigoProduto = prod.Element("cProd").Value.Trim();


                    /*
                    Quantidade 
                    KG 9.999def1 - Litros9.999def1 - MT 9.999def1 
                    Unidade 99def0 (em caso de venda de combustíveis, onde a quantidade é fracionada, no campo qtdDecimal na tabela CFJ, o cliente pode indicar mais que 4 casas decimais, por exemplo, 10,30852 litros
                    */
                    string qtde;
                    string valorUnitVendaEmLitros = null;

                    // Quantity and price rules match the NF-e body: three-decimal quantity with a
                    // profile-driven price for TipoItem, and a cents price for everything else.
                    if (tipoItemVenda == TipoItemVenda.TipoItem)
                    {
                        qtde = Math.Round(Convert.ToDouble(prod.Element("qCom").Value.Trim(), provider), 3).ToString("0.000");
                        string qtdDecimalTabelaCFJ = LeituraPerfis.LerValorPerfilGenerico((PerfisLogicos)465).ToString();
                        valorUnitVendaEmLitros = Math.Round(Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), provider), 3).ToString("N" + qtdDecimalTabelaCFJ);
                    }
                    else
                    {
                        qtde = Math.Abs(Convert.ToDouble(prod.Element("qCom").Value.Trim(), provider)).ToString();
                        valorUnitVendaEmLitros = Math.Round(Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), provider), 2).ToString("0.00");
                    }

                    int numeroItemDocumentoFiscal = Convert.ToInt32(det.Attribute("nItem").Value.Trim());
                    string descricaoItem = prod.Element("xProd").Value.Trim();
                    if (venda != null)
                    {
                        var itemVenda = venda.Itens.FirstOrDefault(i => i.NumeroItemDocumentoFiscal == numeroItemDocumentoFiscal);
                        if (itemVenda != null && itemVenda.Bico != null && itemVenda.Bico.Id > 0)
                            descricaoItem = "B" + itemVenda.Bico.Id.ToString("00") + "-" + descricaoItem;
                    }

                    Double valorItemBruto = Convert.ToDouble(prod.Element("vProd").Value.Trim(), provider);
                    var valItemBruto = valorItemBruto.ToString("0.00");


                    // Same item line layout as the NF-e body, ending with the gross value after
                    // "R$: ".
                    center.Add(string.Format("{0:000}", numeroItemDocumentoFiscal) + " " + codigoProduto + " " + descricaoItem + " " + qtde + " " + prod.Element("uCom").Value.Trim() + "X " + valorUnitVendaEmLitros + " R$: " + valItemBruto);

                    Double subtotalItem = valorItemBruto;
                    if ((prod.Element("vDesc") != null) || (prod.Element("vOutro") != null))
                    {
                        if (prod.Element("vDesc") != null)
                        {
                            Double desconto = Convert.ToDouble(prod.Element("vDesc").Value.Trim(), provider);
                            subtotalItem = Math.Round(subtotalItem - desconto, 2);
                            center.Add("Desconto: " + String.Format("{0:-0.00}", desconto));
                        }

                        if (prod.Element("vOutro") != null)
                        {
                            Double acrescimo = Convert.ToDouble(prod.Element("vOutro").Value.Trim(), provider);
                            subtotalItem = Math.Round(subtotalItem + acrescimo, 2);
                            center.Add("Acréscimo: " + String.Format("{0:+0.00}", acrescimo));
                        }

                        center.Add("Valor líquido: " + String.Format("{0:0.00}", subtotalItem));
                    }

                    // The computed subtotal is not printed in this method; the totals below come
                    // from ICMSTot.
                    subtotal = Math.Round(subtotal + subtotalItem, 2);
                }

                center.Add(strSeparador);
            }

            var total = xml.Descendants("ICMSTot").First();
            // The item count is the number of det elements, so three det elements print "Qtde.
            // total de itens: 3" whatever their quantities are.
            var qtdItens = xml.Descendants("det").Count();
            center.Add("Qtde. total de itens: " + qtdItens.ToString());
            // The gross total and the breakdown lines are printed only when vDesc or vOutro
            // exists. Each breakdown line also needs a positive value, so a vDesc of 0.00 adds no
            // discount line.
            if ((total.Element("vDesc") != null) || (total.Element("vOutro") != null))
            {
                center.Add("Valor total R$: " + String.Format("{0:0.00}", Convert.ToDouble(total.Element("vProd").Value, provider)));
                if (Util.ToDouble(total.Element("vDesc").Value) > 0)
                    center.Add("Desconto R$: " + String.Format("{0:-0.00}", Convert.ToDouble(total.Element("vDesc").Value.Trim(), provider)));
                if (Util.ToDouble(total.Element("vOutro").Value) > 0)
                    center.Add("Acréscimo R$: " + String.Format("{0:+0.00}", Convert.ToDouble(total.Element("vOutro").Value.Trim(), provider)));
            }

            center.Add("Valor a Pagar R$: " + String.Format("{0:0.00}", Convert.ToDouble(total.Element("vNF").Value.Trim(), provider)));

            // Without any detPag, each pag element is read as holding tPag and vPag directly.
            // Otherwise every detPag is printed, followed by the change when a vTroco element
            // exists, and in that case the change is printed even when it is zero.
            if (Util.IsNullOrEmpty(xml.Descendants("detPag")))
            {
                foreach (var pag in xml.Descendants("pag"))
                {
                    center.Add(Fiscal.ObterDescricaoFormaPagamento(TiposDocumentoFiscal.NFCe, pag.Element("tPag").Value.Trim()) + ": " + string.Format("{0:0.00}", Convert.ToDouble(pag.Element("vPag").Value.Trim(), provider)));
                }
            }
            else
            {
                foreach (var det in xml.Descendants("detPag"))
                    center.Add(Fiscal.ObterDescricaoFormaPagamento(TiposDocumentoFiscal.NFCe, det.Element("tPag").Value.Trim()) + ": " + string.Format("{0:0.00}", Convert.ToDouble(det.Element("vPag").Value.Trim(), provider)));

                if (!Util.IsNullOrEmpty(xml.Descendants("vTroco")))
                    center.Add("Troco R$: " + String.Format("{0:0.00}", Convert.ToDouble(xml.Descendants("vTroco").First().Value.Trim(), provider)));

            }
            center.Add(strSeparador);
            center.Add("Consulte pela Chave de Acesso em");
            var urlAcessoNFCe = string.Empty;
            // urlChave must exist in the document, because First() throws otherwise. Its text is
            // wrapped to the print width, so a long URL spans several lines.
            urlAcessoNFCe = xml.Descendants("urlChave").First().Value;
            if (!Util.IsNullOrTrimEmpty(urlAcessoNFCe))
            {
                var linhasAcessoNFCe = Util.DividirTextoEmLinhas(urlAcessoNFCe, numeroColunasImpressao);
                foreach (var linha in linhasAcessoNFCe)
                {
                    center.Add(linha);
                }
            }
            var chaveAcesso = xml.Descendants("infNFe").First().Attribute("Id").Value.Trim().Replace("NFe", "");
            var chaveAcessoFormatado = "";
            var _ch = "";
            // Same four-character grouping with single spaces as in the NF-e header, so the
            // printed key has the same shape on both receipts.
            foreach (var ch in chaveAcesso.ToCharArray())
            {
                _ch += ch.ToString();
                if (_ch.Length == 4)
                {
                    chaveAcessoFormatado = chaveAcessoFormatado + _ch + new String(' ', 1);
                    _ch = "";
                }
            }
            chaveAcessoFormatado = chaveAcessoFormatado.Substring(0, chaveAcessoFormatado.Length - 1);
            if (!Util.IsNullOrTrimEmpty(chaveAcessoFormatado))
            {
                var linhasChaveAcessoNFCe = Util.DividirTextoEmLinhas(chaveAcessoFormatado, numeroColunasImpressao);
                foreach (var linha in linhasChaveAcessoNFCe)
                {
                    center.Add(linha);
                }
            }
            var strCpfCnpjQRCode = "";
            // CNPJ takes priority over CPF. With no dest element, or a dest without either, the
            // line reads "CONSUMIDOR NÃO IDENTIFICADO".
            XElement eDest = xml.Descendants("dest").FirstOrDefault();
            if (eDest != null)
            {
                var dest = xml.Descendants("dest").First();
                if (dest.Element("CNPJ") != null)
                    strCpfCnpjQRCode = "- CNPJ " + Util.FormatarCNPJ(dest.Element("CNPJ").Value.Trim());
                else if (dest.Element("CPF") != null)
                    strCpfCnpjQRCode = "- CPF " + Util.FormatarCPF(dest.Element("CPF").Value.Trim());
            }
            if (Util.IsNullOrTrimEmpty(strCpfCnpjQRCode))
                strCpfCnpjQRCode = "NÃO IDENTIFICADO";

            center.Add("CONSUMIDOR " + strCpfCnpjQRCode);
            // Number and series are zero-padded to nine and three digits: nNF "123" with serie "1"
            // prints "NFC-e nº 000000123 Série 001".
            center.Add("NFC-e nº " + ide.Element("nNF").Value.PadLeft(9, '0') + " Série " + ide.Element("serie").Value.PadLeft(3, '0'));
            center.Add(DateTime.Parse(ide.Element("dhEmi").Value).ToString("dd/MM/yyyy HH:mm:ss"));
            var protocolo = xml.Descendants("infProt").FirstOrDefault();
            if ((protocolo != null) && (protocolo.Element("nProt") != null) && !Util.IsNullOrTrimEmpty(protocolo.Element("nProt").Value))
            {
                center.Add("Protocolo de autorização: " + protocolo.Element("nProt").Value);
                center.Add("Data de autorização: " + DateTime.Parse(protocolo.Element("dhRecbto").Value).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            // Only when the protocol carries cMsg 200 and the registered state is MS, xMsg is
            // split on '|' and each part gets its own line. Example: "A|B" prints "A" and "B".
            if ((protocolo != null) && (protocolo.Element("cMsg") != null && (protocolo.Element("xMsg") != null)))
            {
                var codigoResposta = protocolo.Element("cMsg").Value;
                var mensagemResposta = protocolo.Element("xMsg").Value;
                if (Util.ToInt16(codigoResposta) == 200 && Sistema.ObterUFRegistro().ToUpper().Equals("MS"))
                {
                    var mensagensFiscoProtocolo = mensagemResposta.Split('|');
                    foreach (var mensagemFisco in mensagensFiscoProtocolo)
                    {
                        center.Add(mensagemFisco);
                    }
                }
            }

            if (xml.Descendants("infAdic").Any())
            {
                // The infAdFisco text is split on "::" with empty parts kept, so "A::B" prints two
                // lines and "A::" prints "A" and a blank line.
                var mensagensFisco = xml.Descendants("infAdic").First().Element("infAdFisco");
                if (mensagensFisco != null)
                {
                    var linhasMensagensFisco = mensagensFisco.Value.Split(new string[] { "::" }, StringSplitOptions.None);
                    foreach (var linha in linhasMensagensFisco)
                    {
                        center.Add(linha);
                    }
                }
            }

            if (Util.ToInt32(ide.Element("tpEmis").Value) != 1)
            {
                center.Add("EMITIDA EM CONTINGÊNCIA");
                if ((venda != null) && (((venda.DocumentoFiscal as Melnorel.RenlaZa.Data.NFCe).SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.AutorizadoGeracao)))
                    center.Add("Autorizada");
                else
                    center.Add("Pendente de autorização");
            }

            // tpAmb 2 is the homologation (test) environment, and receipts issued there carry the
            // notice that they have no fiscal value.
            if (Util.ToInt32(ide.Element("tpAmb").Value) == 2)
            {
                center.Add("EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO - SEM VALOR FISCAL");
            }

            if (xml.Descendants("infAdic").Any())
            {
                var infAdicionaisContribuinte = xml.Descendants("infAdic").First().Element("infCpl");
                if (infAdicionaisContribuinte != null)
                {
                    // The taxpayer notes are cleaned before printing: "ASS:" and every underscore
                    // are removed, then "::" becomes a space. "ASS:____::X" ends up as " X". The
                    // result is added as a single unwrapped line.
                    var linhasInfAdContribuinte = infAdicionaisContribuinte.Value.Replace("ASS:", "").Replace("_", "").Replace("::", " ");
                    center.Add(linhasInfAdContribuinte);
                }
            }

            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarCorpoDanfeNFCeVenda - Corpo cupom NFCe gerado");
            corpo.command = "addText";
            corpo.value = center;

            return corpo;
        }

        /// <summary>
        /// Returns an addQrCode command holding the text of the first qrCode element. CDATA markers
        /// are also removed when they appear as literal text inside that value, leaving only the
        /// URL.
        /// </summary>
        private static CupomFiscalResponse.Commands gerarQrCodeNFCeModeloNovo(string xmlNFCe, int numeroColunasImpressao)
        {
            var qrCODENFCe = new CupomFiscalResponse.Commands();
            var center = new List<string>();

            var xml = XDocument.Parse(xmlNFCe);
            Util.RemoverTodosNamespaceXml(xml);
            string urlQrCode = xml.Descendants("qrCode").First().Value;

            urlQrCode = urlQrCode.Replace("<![CDATA[", "");
            urlQrCode = urlQrCode.Replace("]]>", "");

            center.Add(urlQrCode);

            qrCODENFCe.command = "addQrCode";
            qrCODENFCe.value = center;

            return qrCODENFCe;
        }
        #endregion

        /// <summary>
        /// The NFC-e and NF-e counterpart of the SAT credit-sale slip: a header with the
        /// no-fiscal-value notice, the item block with a computed total and, when the sale holds a
        /// signature, the same signature command the SAT slip uses.
        /// </summary>
        public static List<CupomFiscalResponse.Commands> gerarExtratoNotaPrazoNFCeNFeVendaModeloNovo(Venda venda, String xmlNFCe, int _layoutColumns)
        {
            var lstComandos = new List<CupomFiscalResponse.Commands>();
            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoCFeVenda - Montando Cabeçalho Nota Prazo");
            lstComandos.Add(DefinirCabecalhoComplementarNFCeNFeModeloNovo(venda, _layoutColumns, xmlNFCe));

            Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoCFeVenda - Montando Corpo Nota Prazo");
            lstComandos.Add(DefinirTextoComplementarCupomNFCeNFeModeloNovo(venda, _layoutColumns, xmlNFCe));

            if (venda.assinaturaClienteSmartPos != null)
            {
                Util.GerarLog(TiposLog.SmartPOS, Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoCFeVenda - Montando Assinatura Nota Prazo");
                lstComandos.Add(DefinirAssinaturaCupomSATModeloNovo(venda, _layoutColumns, xmlNFCe));
            }

            return lstComandos;
        }

        /// <summary>
        /// Same customer header as the SAT version, with the same database preconditions, plus a
        /// first line stating that the slip has no fiscal value.
        /// </summary>
        public static CupomFiscalResponse.Commands DefinirCabecalhoComplementarNFCeNFeModeloNovo(Venda venda, int _layoutColumns, String xmlNFCe)
        {
            var strSeparador = new String('-', _layoutColumns);
            var commands = new CupomFiscalResponse.Commands();
            var left = new List<string>();
            System.Globalization.NumberFormatInfo provider = new System.Globalization.NumberFormatInfo();
            provider.NumberDecimalSeparator = ".";
            Cliente Cliente = Sistema.Sessao.QueryOver<Cliente>().Where(c => c.Id == venda.Cliente.Id).Take(1).SingleOrDefault();

            Veiculo veiculo = Sistema.Sessao.QueryOver<Veiculo>().Where(v => v.Pessoa.Id == venda.Cliente.Id).Take(1).SingleOrDefault();

            left.Add("ESSE DOCUMENTO NÃO POSSUI VALOR FISCAL");
            left.Add($"REFERENTE A VENDA A PRAZO (CF-e {venda.NumeroDocumentoFiscal}");
            left.Add($"ILMO SR: ({venda.Cliente.Id}) {venda.Cliente.Nome}");
            if (Cliente.EnderecoPrincipal != null)
                left.Add("ENDEREC: " + Cliente.EnderecoPrincipal.Logradouro + ", " + Cliente.EnderecoPrincipal.Numero + " - " + Cliente.EnderecoPrincipal.Bairro + " - " + Cliente.EnderecoPrincipal.Cidade.Nome + "/" + Cliente.EnderecoPrincipal.Cidade.UF);
            if (Cliente.NumeroCPFCNPJ != null)
                if (Cliente.NumeroCPFCNPJ.Length > 11)
                    left.Add("CNPJ: " + Cliente.NumeroCPFCNPJ);
                else
                    left.Add("CPF: " + Cliente.NumeroCPFCNPJ);
            string placaVeiculo = "";
            string quilometragem = "";
            string marcaVeiculo = "";

            if (venda.PlacaVeiculo != "")
                placaVeiculo = "PLACA: " + venda.PlacaVeiculo + " ";
            if (venda.Kilometragem > 0)
                quilometragem = string.Format("KM: {0} ", venda.Kilometragem);
            if (venda.MarcaVeiculo != "")
                marcaVeiculo = "MARCA: " + venda.MarcaVeiculo + " ";
            left.Add(placaVeiculo + quilometragem + marcaVeiculo);
            if (venda.Motorista != "")
            {
                left.Add("USUARIO: " + venda.Motorista + " ");
            }
            left.Add(string.Format("FUNC: {0} TN: {1} PDV: {2} ATEND: {3}", venda.FuncionarioResponsavel.Nome, venda.Caixa.Turno, venda.Caixa.NumeroPDV, venda.FuncionarioAtendente.Id));


            left.Add(strSeparador);
            left.Add("QTDE DESCRICAO        UNIT. VALOR R$");
            left.Add(strSeparador);

            commands.command = "addText";
            commands.value = left;

            return commands;
        }

        /// <summary>
        /// Builds the item block of the NFC-e/NF-e credit-sale slip. Unlike the SAT version, its
        /// closing total is the sum of the net item values computed here, not a total read from the
        /// XML.
        /// </summary>
        static CupomFiscalResponse.Commands DefinirTextoComplementarCupomNFCeNFeModeloNovo(Venda venda, int layoutColumns, String xmlNFCe)
        {
            var command = new CupomFiscalResponse.Commands();
            var left = new List<string>();

            var strSeparador = new String('-', layoutColumns);
            Double subtotal = 0;
            System.Globalization.NumberFormatInfo provider = new System.Globalization.NumberFormatInfo();
            provider.NumberDecimalSeparator = ".";

            var xml = XDocument.Parse(xmlNFCe);
            Util.RemoverTodosNamespaceXml(xml);

            foreach (var det in xml.Descendants("det"))
            {
                var prod = det.Element("prod");
                var imposto = det.Element("imposto");

                TipoItemVenda tipoItemVenda = PDV.ObterTipoItemVenda(prod.Element("cProd").Value.Trim());

                string codigoProduto = "";
                // cEAN counts only when it contains digits, as in the NF-e body; otherwise cProd
                // is used.
                if ((prod.Element("cEAN") != null) && !Util.IsNullOrTrimEmpty(Util.ObterApenasNumeros(prod.Element("cEAN").Value)))
                    codigoProduto = prod.Element("cEAN").Value.Trim();
                else
                    codigoProduto = prod.Element("cProd").Value.Trim();


                /*
                Quantidade 
                KG 9.999def1 - Litros9.999def1 - MT 9.999def1 
                Unidade 99def0 (em caso de venda de combustíveis, onde a quantidade é fracionada, no campo qtdDecimal na tabela CFJ, o cliente pode indicar mais que 4 casas decimais, por exemplo, 10,30852 litros
                */
                string qtde;
                string valorUnitVendaEmLitros = null;

                if (tipoItemVenda == TipoItemVenda.TipoItem)
                {
                    qtde = Math.Round(Convert.ToDouble(prod.Element("qCom").Value.Trim(), provider), 3).ToString("0.000");
                    string qtdDecimalTabelaCFJ = LeituraPerfis.LerValorPerfilGenerico((PerfisLogicos)465).ToString();
                    valorUnitVendaEmLitros = Math.Round(Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), provider), 3).ToString("N" + qtdDecimalTabelaCFJ);
                }
                else
                {
                    qtde = Math.Abs(Convert.ToDouble(prod.Element("qCom").Value.Trim(), provider)).ToString();
                    valorUnitVendaEmLitros = Math.Round(Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), provider), 2).ToString("0.00");
                }

                int numeroItemDocumentoFiscal = Convert.ToInt32(det.Attribute("nItem").Value.Trim());
                string descricaoItem = prod.Element("xProd").Value.Trim();
                if (venda != null)
                {
                    var itemVenda = venda.Itens.FirstOrDefault(i => i.NumeroItemDocumentoFiscal == numeroItemDocumentoFiscal);
                    if (itemVenda != null && itemVenda.Bico != null && itemVenda.Bico.Id > 0)
                        descricaoItem = "B" + itemVenda.Bico.Id.ToString("00") + "-" + descricaoItem;
                }

                // Quantity, description and unit price on one line. Example: "2 B01-OIL 15.90" for
                // two units of a non-TipoItem product.
                left.Add(qtde + " " + descricaoItem + " " + valorUnitVendaEmLitros);

                Double valorItemBruto = Convert.ToDouble(prod.Element("vProd").Value.Trim(), provider);
                string valItemBruto = valorItemBruto.ToString("0.00");
                left.Add("TOTAL BRUTO: " + String.Format("{0:0.00}", valorItemBruto));

                Double subtotalItem = valorItemBruto;
                if ((prod.Element("vDesc") != null) || (prod.Element("vOutro") != null))
                {
                    if (prod.Element("vDesc") != null)
                    {
                        Double desconto = Convert.ToDouble(prod.Element("vDesc").Value.Trim(), provider);
                        subtotalItem = Math.Round(subtotalItem - desconto, 2);
                        left.Add("DESCONTO: " + String.Format("{0:-0.00}", desconto));
                    }

                    if (prod.Element("vOutro") != null)
                    {
                        Double acrescimo = Convert.ToDouble(prod.Element("vOutro").Value.Trim(), provider);
                        subtotalItem = Math.Round(subtotalItem + acrescimo, 2);
                        left.Add("ACRESCIMO: " + String.Format("{0:+0.00}", acrescimo));
                    }

                    left.Add("VALOR LIQUIDO: " + String.Format("{0:0.00}", subtotalItem));
                }

                // Each net value is vProd minus vDesc plus vOutro, rounded to cents. Items of
                // 50.00 with a 2.50 discount and of 10.00 add up to 57.50.
                subtotal = Math.Round(subtotal + subtotalItem, 2);
            }

            // The total is printed right after the last item, with the separator below it.
            // Example: the two items above print "TOTAL: 57.50".
            left.Add("TOTAL: " + String.Format("{0:0.00}", subtotal));

            left.Add(strSeparador);

            command.command = "addText";
            command.value = left;

            return command;
        }
    }
}
