/*
 * Turns fiscal XML, either a SAT CF-e or an NFC-e, into plain receipt text sized to a given number
 * of printer columns, plus the complementary voucher for credit sales. For SAT,
 * gerarExtratoCFeVenda chains private header, body and footer builders, and each of them reparses
 * the same XML string. The NFC-e header and body are public and are called separately. QR and
 * access-key text go back to the caller through out parameters instead of inside the receipt.
 * Every separator depends on the sale's acquirer string, and every numeric XML value is parsed
 * with a dot decimal separator.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Melnorel.RenlaZa.Business;
using Venda = Melnorel.RenlaZa.Data.Venda;
using PDV = Melnorel.RenlaZa.Business.PDV;
using Cliente = Melnorel.RenlaZa.Data.Cliente;
using Veiculo = Melnorel.RenlaZa.Data.Veiculo;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    /// <summary>
    /// Holds only static methods and declares no fields; the one shared state it touches is the
    /// static NFC-e print model written in gerarCorpoDanfeNFCeVenda.
    /// </summary>
    internal class ComprovanteSmartPos
    {
        /// <summary>
        /// Retorna o extrato completo de uma venda baseando-se no conteúdo completo do CFe.
        /// </summary>
        /// <param name="arquivoCFeSAT">CFe completo com todos os dados relacionados ao documento fiscal.</param>
        public static string gerarExtratoCFeVenda(Venda venda, string arquivoCFeSAT, int _layoutColumns, out string strQrCode, out string strChaveAcesso)
        {
            // Header, body and footer are appended in print order. The footer runs with
            // cancelamento false, so it reads the CFe root and adds the app and tax notes, and
            // strQrCode and strChaveAcesso come straight from it. venda must not be null here,
            // because its AdquirenteSmartPos is read before the body builder runs.
            StringBuilder extrato = new StringBuilder();
            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoCFeVenda - Montando cabeçalho cupom SAT");
            extrato.Append(gerarCabecalhoExtratoCFe(arquivoCFeSAT));
            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoCFeVenda - Montando corpo cupom SAT");
            extrato.Append(gerarCorpoExtratoCFeVenda(venda, arquivoCFeSAT, _layoutColumns, venda.AdquirenteSmartPos));
            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarExtratoCFeVenda - Montando rodapé cupom SAT");
            extrato.Append(gerarRodapeExtratoCFe(arquivoCFeSAT, _layoutColumns, false, out strQrCode, out strChaveAcesso));
            return extrato.ToString();
        }

        /// <summary>
        /// Gera o cabeçalho do ExtratoCFe com os elementos xNome, CNPJ e IE retirados do xml do CFe.
        /// </summary>
        /// <param name="xmlCFeSAT">Xml do CFe original</param>
        /// <returns>O cabeçalho do ExtratoCFe.</returns>
        private static string gerarCabecalhoExtratoCFe(string xmlCFeSAT)
        {
            // The text is built in dadosEmitente in this order: trade name when present, legal
            // name, one comma-joined address line ending with the formatted CEP, then CNPJ, IE and
            // the optional IM. A missing required element such as xNome, xLgr, xBairro, xMun, CEP,
            // CNPJ or IE makes Element return null, and the Value access then throws
            // NullReferenceException.
            StringBuilder endereco = new StringBuilder();
            StringBuilder dadosEmitente = new StringBuilder();
            StringBuilder cabecalho = new StringBuilder();

            XDocument cFeSAT = XDocument.Parse(xmlCFeSAT);
            // First throws InvalidOperationException when the CFe has no emit element, so a
            // document without an emitter never produces a header.
            XElement emitente = cFeSAT.Descendants("emit").First();

            // Adiciona o nome fantasia, caso exista
            if ((emitente.Element("xFant") != null) && (emitente.Element("xFant").Value.Trim() != null))
                dadosEmitente.AppendLine(emitente.Element("xFant").Value.Trim());

            dadosEmitente.AppendLine(emitente.Element("xNome").Value.Trim());

            // The address parts share one line, each followed by ", ". Number and complement are
            // skipped when absent or empty, so a street with no number prints as street, district,
            // city and CEP.
            dadosEmitente.Append(emitente.Element("enderEmit").Element("xLgr").Value.Trim()).Append(", ");

            if (emitente.Element("enderEmit").Element("nro") != null && !Util.IsNullOrEmpty(emitente.Element("enderEmit").Element("nro").Value))
                dadosEmitente.Append(emitente.Element("enderEmit").Element("nro").Value.Trim()).Append(", ");

            if (emitente.Element("enderEmit").Element("xCpl") != null && !Util.IsNullOrEmpty(emitente.Element("enderEmit").Element("xCpl").Value))
                dadosEmitente.Append(emitente.Element("enderEmit").Element("xCpl").Value.Trim()).Append(", ");

            dadosEmitente.Append(emitente.Element("enderEmit").Element("xBairro").Value.Trim()).Append(", ");

            dadosEmitente.Append(emitente.Element("enderEmit").Element("xMun").Value.Trim()).Append(", ");

            // The formatted CEP closes the address line.
            dadosEmitente.AppendLine(Util.FormatarCEP(emitente.Element("enderEmit").Element("CEP").Value.Trim()));

            dadosEmitente.AppendLine("CNPJ " + Util.FormatarCNPJ(emitente.Element("CNPJ").Value.Trim()));

            dadosEmitente.AppendLine("IE " + emitente.Element("IE").Value.Trim());

            // IM is optional: it is printed only when the element exists and is not blank after
            // trimming.
            if ((emitente.Element("IM") != null) && !Util.IsNullOrEmpty(emitente.Element("IM").Value.Trim()))
                dadosEmitente.AppendLine("IM " + emitente.Element("IM").Value.Trim());

            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarCabecalhoExtratoCFe - Cabeçalho cupom SAT gerado");

            return dadosEmitente.ToString();

        }

        /// <summary>
        /// Gera string com as informações do modo de teste do SAT.
        /// </summary>
        /// <param name="extrato">Conteúdo do extrato do CFe de venda.</param>
        /// <param name="_layoutColumns">Quantidades de colunas do layout</param>
        private static void gerarIndicacaoSATModoTeste(StringBuilder extrato, int _layoutColumns, string _adiquirente)
        {
            // The dash line is exactly _layoutColumns wide; for example, 32 columns give 32
            // dashes.
            var linhaSeparadora = new string('-', _layoutColumns);

            // Imprime a identificação de teste do SAT.
            extrato.AppendLine("=  T E S T E  =");
            // This is the acquirer rule used throughout the class. For "CIELO" the separator ends
            // with a line break; for any other acquirer no break is added, so the next text
            // follows the dashes directly in the string.
            if (_adiquirente == "CIELO")
                extrato.AppendLine(linhaSeparadora);
            else
                extrato.Append(linhaSeparadora);

        }

        /// <summary>
        /// Gera o corpo do ExtratoCFe.
        /// </summary>
        /// <param name="xmlCFeSAT">Conteúdo do arquivo CFe de venda.</param>
        /// <returns>O corpo do ExtratoCFe.</returns>
        private static string gerarCorpoExtratoCFeVenda(Venda venda, string xmlCFeSAT, int _layoutColumns, string _adiquirente)
        {
            // Builds the SAT body: document number and title, consumer id, a column header, one
            // block per det item, totals, payments, change, tax notes and taxpayer notes. It
            // parses the XML on its own, independently of the header and footer, and uses
            // _adiquirente only for the separator layout. venda may be null, in which case no
            // nozzle prefix is added.
            StringBuilder extrato = new StringBuilder();
            string linhaSeparadora = new string('-', _layoutColumns);

            NumberFormatInfo pontoDecimal = new NumberFormatInfo();
            pontoDecimal.NumberDecimalSeparator = ".";

            // Running sum of each item's net value, rounded to two places after every addition. It
            // is printed only as the Subtotal line, and only when the total carries DescAcrEntr.
            double subtotal = 0;

            XDocument cFeSAT = XDocument.Parse(xmlCFeSAT);

            // Elemento idenfiticador do CFe
            XElement ide = cFeSAT.Descendants("ide").First();

            // In development mode the real nCFe is replaced by "000000", and the TESTE banner is
            // added after the title.
            string strNumeroCFe = ide.Element("nCFe").Value.Trim();

            // Se estiver em desenvolvimento
            if (Sistema.ModoDesenvolvimento) strNumeroCFe = "000000";

            // The opening separator follows the acquirer rule, so for a non-CIELO acquirer
            // "Extrato" starts right after the dashes.
            if (_adiquirente == "CIELO")
                extrato.AppendLine(linhaSeparadora);
            else
                extrato.Append(linhaSeparadora);

            extrato.AppendLine("Extrato " + strNumeroCFe);
            extrato.AppendLine("CUPOM FISCAL ELETRÔNICO - SAT");

            // Verifica se o SAT está em modo de teste.
            if (Sistema.ModoDesenvolvimento)
                gerarIndicacaoSATModoTeste(extrato, _layoutColumns, _adiquirente);

            // Every CFe is expected to have dest, and First throws if it is missing. Inside dest,
            // CNPJ takes precedence over CPF; with neither, the text "Não informado" is printed.
            XElement dest = cFeSAT.Descendants("dest").First();

            string numeroCNPJ = "";
            if (dest.Element("CNPJ") != null)
                numeroCNPJ = Util.FormatarCNPJ(dest.Element("CNPJ").Value.Trim());
            else if (dest.Element("CPF") != null)
                numeroCNPJ = Util.FormatarCPF(dest.Element("CPF").Value.Trim());
            else
                numeroCNPJ = "Não informado";

            extrato.AppendLine("CPF/CNPJ do Consumidor: " + numeroCNPJ);

            if (_adiquirente == "CIELO") extrato.AppendLine(linhaSeparadora); else extrato.Append(linhaSeparadora);

            StringBuilder cabecalhoItens = new StringBuilder();
            // The column header fields are joined by "|" on one line. The tax column is marked
            // with an asterisk, which the footer explains with the approximate-tax note.
            extrato.Append("#").Append("|");
            extrato.Append("CD").Append("|");
            extrato.Append("DSC").Append("|");
            extrato.Append("QT").Append("|");
            extrato.Append("UN").Append("|");
            extrato.Append("VL UN R$").Append("|");
            extrato.Append("(VL TR R$)*").Append("|");
            extrato.AppendLine("VL IT R$");

            if (_adiquirente == "CIELO") extrato.AppendLine(linhaSeparadora); else extrato.Append(linhaSeparadora);

            // Items are printed in document order. Each det gives a line with number, code,
            // description, quantity, unit, "X", unit value and optional tax, followed by its total
            // and any discount or surcharge lines.
            foreach (XElement det in cFeSAT.Descendants("det"))
            {
                XElement prod = det.Element("prod");
                XElement imposto = det.Element("imposto");
                // The item type comes from PDV.ObterTipoItemVenda applied to cProd, and it decides
                // how quantity and unit value are formatted below.
                TipoItemVenda tipoItemVenda = PDV.ObterTipoItemVenda(prod.Element("cProd").Value.Trim());

                string strItemVendaCodigo;
                // The EAN is used whenever the cEAN element exists, even if it is blank; cProd is
                // used only when the element is absent. The NFC-e builders further down also
                // require the EAN to contain digits.
                if (prod.Element("cEAN") != null)
                    strItemVendaCodigo = prod.Element("cEAN").Value.Trim();
                else
                    strItemVendaCodigo = prod.Element("cProd").Value.Trim();

                string strItemVendaQuantidade;
                string strItemVendaValorUnitario;
                if (tipoItemVenda == TipoItemVenda.PRODUTO)
                {
                    // For products, quantity is rounded to three places and printed with three
                    // decimals, so qCom "1.5" prints as 1.500 with the current culture's
                    // separator. The number of decimals in the unit price comes from the
                    // NumeroCasasDecimaisPrecoVenda profile, read once per item. With a profile
                    // value of 2 the format is "N2", so 5.499 prints as 5.50 with group
                    // separators.
                    strItemVendaQuantidade = Math.Round(Convert.ToDouble(prod.Element("qCom").Value.Trim(), pontoDecimal), 3).ToString("0.000");
                    string strcasasDecimais = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroCasasDecimaisPrecoVenda).ToString();
                    strItemVendaValorUnitario = Math.Round(Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), pontoDecimal), 3).ToString("N" + strcasasDecimais);
                }
                else
                {
                    // Trata o valor caso seja cupom de troca ou cuipom de vale presente
                    string strExpMask = Regex.Replace(prod.Element("vUnCom").Value.Trim(), "[0-9]", "0");
                    // For other item types, quantity is shown as an absolute value. The unit value
                    // uses its own digit layout as a format mask, because every digit of vUnCom
                    // was turned into 0: for vUnCom "12.50" the mask is "00.00", and 12.5 prints
                    // as 12.50.
                    strItemVendaQuantidade = Math.Abs(Convert.ToDouble(prod.Element("qCom").Value.Trim(), pontoDecimal)).ToString();
                    strItemVendaValorUnitario = Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), pontoDecimal).ToString(strExpMask);
                }

                // nItem links the XML item to the sale item through NumeroItemDocumentoFiscal. It
                // is also printed as the three-digit item number, so 7 prints as 007.
                int numeroItemDocumentoFiscal = Convert.ToInt32(det.Attribute("nItem").Value.Trim());

                string strItemVendaDescricao = prod.Element("xProd").Value.Trim();
                if (venda != null)
                {
                    // When the matching sale item has a nozzle with Id above zero, the description
                    // gets a prefix of "B", the Id padded to two digits and a dash. Nozzle 3 gives
                    // "B03-" before the product name; nozzle 123 gives "B123-".
                    ItemVenda itemVenda = venda.Itens.FirstOrDefault(i => i.NumeroItemDocumentoFiscal == numeroItemDocumentoFiscal);
                    if (itemVenda != null && itemVenda.Bico != null && itemVenda.Bico.Id > 0)
                        strItemVendaDescricao = "B" + itemVenda.Bico.Id.ToString("00") + "-" + strItemVendaDescricao;
                }

                extrato.Append(String.Format("{0:000}", numeroItemDocumentoFiscal)).Append(" ");
                extrato.Append(strItemVendaCodigo).Append(" ");
                extrato.Append(strItemVendaDescricao).Append(" ");
                extrato.Append(strItemVendaQuantidade).Append(" ");
                extrato.Append(prod.Element("uCom").Value.Trim()).Append(" ");
                extrato.Append("X ");
                extrato.Append(strItemVendaValorUnitario).Append(" ");

                // The item's approximate tax, vItem12741, is printed in parentheses with two
                // decimals, and only when present, matching the "(VL TR R$)*" column.
                if (imposto.Element("vItem12741") != null)
                    extrato.Append("(" + Math.Round(Convert.ToDouble(imposto.Element("vItem12741").Value.Trim(), pontoDecimal), 2).ToString("0.00") + ")").Append(" ");

                // vProd is the gross item value; the "Total item" line always shows it, before any
                // discount or surcharge.
                double totalItem = Convert.ToDouble(prod.Element("vProd").Value.Trim(), pontoDecimal);
                string itemTotalStr = totalItem.ToString("0.00");

                extrato.AppendLine();
                extrato.AppendLine("Total item: " + itemTotalStr);

                double valorLiquido = totalItem;

                // The net value is computed only when vDesc or vOutro exists: vProd minus vDesc
                // plus vOutro, rounded to two places at each step. With vProd 10.00, vDesc 1.50
                // and vOutro 0.25 the lines read -1.50, +0.25 and 8.75. The "-" and "+" in the
                // formats are literal signs placed before positive amounts.
                if (prod.Element("vDesc") != null || prod.Element("vOutro") != null)
                {
                    if (prod.Element("vDesc") != null)
                    {
                        double valorDesconto = Convert.ToDouble(prod.Element("vDesc").Value.Trim(), pontoDecimal);
                        valorLiquido = Math.Round(valorLiquido - valorDesconto, 2);
                        extrato.AppendLine("Desconto: " + string.Format("{0:-0.00}", valorDesconto));
                    }

                    if (prod.Element("vOutro") != null)
                    {
                        double valorAcrescimo = Convert.ToDouble(prod.Element("vOutro").Value.Trim(), pontoDecimal);
                        valorLiquido = Math.Round(valorLiquido + valorAcrescimo, 2);
                        extrato.AppendLine("Acréscimo: " + string.Format("{0:+0.00}", valorAcrescimo));
                    }
                    extrato.AppendLine("Valor líquido: " + string.Format("{0:0.00}", valorLiquido));
                }

                // Calcula o somatório dos itens da linha
                subtotal = Math.Round(subtotal + valorLiquido, 2);

            }

            if (_adiquirente == "CIELO") extrato.AppendLine(linhaSeparadora); else extrato.Append(linhaSeparadora);

            XElement total = cFeSAT.Descendants("total").First();
            // The Subtotal block appears only when total has DescAcrEntr. It prints the summed net
            // item values, then either the subtotal discount or, only when no discount element
            // exists, the subtotal surcharge, never both.
            if (total.Element("DescAcrEntr") != null)
            {
                extrato.AppendLine();
                extrato.AppendLine("Subtotal: " + string.Format("{0:0.00}", subtotal));
                if (total.Element("DescAcrEntr").Element("vDescSubtot") != null)
                    extrato.AppendLine("Descontos" + string.Format("{0:-0.00}", Convert.ToDouble(total.Element("DescAcrEntr").Element("vDescSubtot").Value.Trim(), pontoDecimal)));
                else if (total.Element("DescAcrEntr").Element("vAcresSubtot") != null)
                    extrato.AppendLine("Acréscimos" + string.Format("{0:+0.00}", Convert.ToDouble(total.Element("DescAcrEntr").Element("vAcresSubtot").Value.Trim(), pontoDecimal)));
            }

            // The grand total is read from vCFe rather than from the running subtotal, so it
            // reflects the value the SAT recorded.
            extrato.AppendLine("TOTAL R$: " + string.Format("{0:0.00}", Convert.ToDouble(total.Element("vCFe").Value.Trim(), pontoDecimal)));

            XElement pgto = cFeSAT.Descendants("pgto").First();
            // One line per MP payment: Fiscal.ObterDescricaoFormaPagamento turns the SAT payment
            // code cMP into text, followed by vMP with two decimals.
            foreach (XElement MP in pgto.Elements("MP"))
            {
                extrato.AppendLine(Fiscal.ObterDescricaoFormaPagamento(TiposDocumentoFiscal.SAT, MP.Element("cMP").Value.Trim()) + ": " + string.Format("{0:0.00}", Convert.ToDouble(MP.Element("vMP").Value.Trim(), pontoDecimal)));
            }

            // The change line is printed only when vTroco is above zero. pgto must contain vTroco,
            // or the Value access throws.
            double trocoValor = Convert.ToDouble(pgto.Element("vTroco").Value.Trim());
            if (trocoValor > 0)
                extrato.AppendLine("Troco R$: " + string.Format("{0:0.00}", Convert.ToDouble(pgto.Element("vTroco").Value.Trim(), pontoDecimal)));

            // Each obsFisco xTexto is wrapped to the column count by Util.DividirTextoEmLinhas and
            // printed line by line. Descendants never returns null, so the Any check alone decides
            // whether anything is printed.
            var obsFiscos = cFeSAT.Descendants("obsFisco");

            if (obsFiscos != null && obsFiscos.Any())
            {
                foreach (var obsFisco in obsFiscos)
                {
                    var texto = Util.DividirTextoEmLinhas(obsFisco.Element("xTexto").Value.Trim(), _layoutColumns);
                    foreach (var linha in texto)
                    {
                        extrato.AppendLine(linha);
                    }
                }
            }

            if (_adiquirente == "CIELO") extrato.AppendLine(linhaSeparadora); else extrato.Append(linhaSeparadora);

            // CabecalhoObservacoesContribuinte
            extrato.AppendLine("OBSERVAÇÕES DO CONTRIBUINTE");

            // Taxpayer notes come from the first infCpl, if any. The text is wrapped before each
            // "::" becomes a space, so every replaced pair makes that printed line one character
            // shorter. The heading is printed even when no infCpl exists.
            XElement observacao = cFeSAT.Descendants("infCpl").FirstOrDefault();
            if (observacao != null)
            {
                var linha = Util.DividirTextoEmLinhas(observacao.Value, _layoutColumns);
                foreach (var texto in linha)
                {
                    extrato.AppendLine(texto.Replace("::", " "));
                }
            }

            if (_adiquirente == "CIELO") extrato.AppendLine(linhaSeparadora); else extrato.Append(linhaSeparadora);

            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarCorpoExtratoCFeVenda - Corpo cupom SAT gerado");

            string corpo = extrato.ToString();

            return corpo;

        }

        /// <summary>
        /// Gera o rodapé da venda, que contém algumas informações fixas e também o QR-Code com os dados do documento fiscal.
        /// </summary>
        /// <param name="xmlCFeSAT">CFe gerado anteriormente onde estão as informações que compõem o rodapé.</param>
        /// <returns>String com informações do rodapé.</returns>
        private static string gerarRodapeExtratoCFe(string xmlCFeSAT, int _layoutColumns, Boolean cancelamento, out string strQrCode, out string strChaveAcesso)
        {
            // Builds the SAT footer: optional cancellation title, SAT serial, emission date and
            // time, the spaced access key and, for sales only, the QR app message and the tax
            // note. It also produces two out values that are not written into the footer text: the
            // wrapped QR content and, when enabled, the unspaced access key.
            StringBuilder rodape = new StringBuilder();

            XDocument cFeSAT = XDocument.Parse(xmlCFeSAT);
            XElement ide = cFeSAT.Descendants("ide").First();
            XElement dest = cFeSAT.Descendants("dest").First();

            // dEmi (eight digits) and hEmi (six digits) are joined and read with the exact pattern
            // yyyyMMddHHmmss. Any other length or a non-digit character makes ParseExact throw
            // FormatException.
            DateTime dEmiRodape = DateTime.ParseExact(ide.Element("dEmi").Value.Trim() + ide.Element("hEmi").Value.Trim(), "yyyyMMddHHmmss", null);

            string strElementCFeSatAssinatura = cancelamento ? "CFeCanc" : "CFe";
            // The root is CFeCanc for a cancellation and CFe for a sale. The key is the infCFe Id
            // attribute with the "CFe" text removed.
            string strChaveNF = cFeSAT.Element(strElementCFeSatAssinatura).Element("infCFe").Attribute("Id").Value.Trim().Replace("CFe", "");

            string strChaveFormatada = "";
            string strSegmento = "";

            // The key is cut into groups of four characters joined by two spaces, and the final
            // two spaces are then removed. A 44-character key gives 11 groups: 11 × 6 = 66
            // characters, 64 after trimming. Characters after the last full group of four are not
            // appended.
            foreach (Char c in strChaveNF.ToCharArray())
            {
                strSegmento += c.ToString();
                if (strSegmento.Length == 4)
                {
                    strChaveFormatada = strChaveFormatada + strSegmento + new string(' ', 2); //2 espaços
                    strSegmento = "";
                }
            }
            strChaveFormatada = strChaveFormatada.Substring(0, strChaveFormatada.Length - 2);

            if (cancelamento)
            {
                rodape.AppendLine("DADOS DO CUPOM FISCAL ELETRÔNICO DE CANCELAMENTO");
            }

            rodape.AppendLine("SAT No. " + ide.Element("nserieSAT").Value.Trim());
            rodape.AppendLine(dEmiRodape.ToString("dd/MM/yyyy - HH:mm:ss"));

            // Chave de Acesso ao CFe
            var txtChaveFormatada = Util.DividirTextoEmLinhas(strChaveFormatada, _layoutColumns);
            // The spaced key is wrapped to the column count, so on a narrow layout it spreads over
            // several lines.
            foreach (var linha in txtChaveFormatada)
            {
                rodape.AppendLine(linha);
            }

            // Adiciona as informações extras caso especificada.
            strChaveAcesso = "";
            // strChaveAcesso is filled only when the ComplementarCupomSATChaveAcesso profile reads
            // "S" in any case; it then holds the unspaced key wrapped to the column width.
            // Otherwise it stays empty.
            if ((LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ComplementarCupomSATChaveAcesso)).ToUpper() == "S")
            {
                StringBuilder alteraChaveAcesso = new StringBuilder();
                var textoLimpo = Util.DividirTextoEmLinhas(strChaveNF, _layoutColumns);
                foreach (var linha in textoLimpo)
                {
                    alteraChaveAcesso.AppendLine(linha);
                }
                strChaveAcesso = alteraChaveAcesso.ToString();
            }

            // The QR content comes from ComunicacaoSAT.ObterQRCodeCFeSAT, is wrapped to the column
            // count and is returned only through strQrCode, so the caller prints it.
            string qrCode = ComunicacaoSAT.ObterQRCodeCFeSAT(xmlCFeSAT);
            var qrCodeTxt = new StringBuilder();
            var txtQrCode = Util.DividirTextoEmLinhas(qrCode, _layoutColumns);
            foreach (var linha in txtQrCode)
            {
                qrCodeTxt.AppendLine(linha);
            }
            strQrCode = qrCodeTxt.ToString();
            if (!cancelamento)
            {
                // For sales only, the app message lines from ComunicacaoSAT are printed when the
                // list is not empty. They are followed by the footnote that explains the asterisk
                // column in the item header.
                List<string> MensagemAplicativo = ComunicacaoSAT.ObterTextoAplicativoQrCode(_layoutColumns);
                if (!Util.IsNullOrEmpty(MensagemAplicativo))
                {
                    foreach (string strLinha in MensagemAplicativo)
                    {
                        rodape.AppendLine(strLinha);
                    }
                }
                rodape.AppendLine("*Valor aproximado dos tributos do item");
            }

            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarRodapeExtratoCFe - Rodapé cupom SAT gerado");

            return rodape.ToString();
        }

        /// <summary>
        /// Builds the shared header of the credit-sale voucher: document number, PDV and emission
        /// time, the credit-sale reference, client block, vehicle data, staff line and item column
        /// header. It returns the live StringBuilder, so DefinirTextoComplementarCupomSAT and
        /// DefinirTextoComplementarCupomNFCe keep appending item lines to it. xmlCFeSAT may hold
        /// either a CFe or an NFC-e, and venda.TipoDocumentoFiscal decides how it is read.
        /// </summary>
        public static StringBuilder DefinirCabecalhoComplementarCupom(Venda venda, int _layoutColumns, string xmlCFeSAT)
        {
            StringBuilder extrato = new StringBuilder();
            string linhaSeparadora = new string('-', _layoutColumns);
            NumberFormatInfo pontoDecimal = new NumberFormatInfo();
            pontoDecimal.NumberDecimalSeparator = ".";

            // Obtém a data de emissão do CFe
            DateTime xmlDataEmissaoSAT()
            {
                // The SAT emission time comes from dEmi plus hEmi in the fixed yyyyMMddHHmmss
                // pattern, as in the SAT footer.
                XDocument cFeSAT = XDocument.Parse(xmlCFeSAT);
                XElement ide = cFeSAT.Descendants("ide").First();
                return DateTime.ParseExact(ide.Element("dEmi").Value.Trim() + ide.Element("hEmi").Value.Trim(), "yyyyMMddHHmmss", null);
            }

            // Obtém a data de emissão da NFC-e
            DateTime xmlDataEmissaoNFCe()
            {
                // Namespaces are removed from the NFC-e XML first, so "ide" can be found by its
                // plain name; dhEmi is then read with DateTime.Parse.
                XDocument nfCe = XDocument.Parse(xmlCFeSAT);
                Util.RemoverTodosNamespaceXml(nfCe);
                XElement ide = nfCe.Descendants("ide").First();
                return DateTime.Parse(ide.Element("dhEmi").Value);
            }

            // Desenha a linha separadora conforme o adquirente
            void escreveLinhaSeparadora()
            {
                // Local helper that makes every separator in this method follow the acquirer rule:
                // a line break after the dashes only for "CIELO".
                if (venda.AdquirenteSmartPos == "CIELO")
                    extrato.AppendLine(linhaSeparadora);
                else
                    extrato.Append(linhaSeparadora);
            }

            DateTime? dataEmissaoLocal;

            // The client is read again through the NHibernate session, using the sale client's Id,
            // to reach the main address and CPF/CNPJ. The name and code on the ILMO SR line still
            // come from venda.Cliente.
            Cliente cliente = Sistema.Sessao.QueryOver<Cliente>().Where(c => c.Id == venda.Cliente.Id).Take(1).SingleOrDefault();

            Veiculo veiculo = Sistema.Sessao.QueryOver<Veiculo>().Where(v => v.Pessoa.Id == venda.Cliente.Id).Take(1).SingleOrDefault();

            // Any document type other than SAT is read as an NFC-e.
            if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.SAT)
                dataEmissaoLocal = xmlDataEmissaoSAT();
            else
                dataEmissaoLocal = xmlDataEmissaoNFCe();

            // Desenha linha separadora final
            escreveLinhaSeparadora();

            // Document number and PDV come from the sale, while date and time come from the fiscal
            // XML. dataEmissaoLocal is assigned on both branches above, so .Value is set.
            extrato.AppendLine(string.Format("Doc: {0} PDV {1} {2} ", venda.NumeroDocumentoFiscal,
                venda.Caixa.NumeroPDV,
                dataEmissaoLocal.Value.ToString("dd/MM/yyyy HH:mm:ss")));

            // Desenha linha separadora final
            escreveLinhaSeparadora();

            // Prints the description of TipoDocumentoFiscal, such as CF-e SAT or NFC-e, together
            // with the document number.
            extrato.AppendLine(string.Format("REFERENTE A VENDA A PRAZO ({0} {1})", venda.TipoDocumentoFiscal.GetDescription(), venda.NumeroDocumentoFiscal));
            extrato.AppendLine(string.Format("ILMO SR: ({0}) {1}", venda.Cliente.Id, venda.Cliente.Nome));

            // The address line is printed only when the client has a main address, as street,
            // number, district and city/UF.
            if (cliente.EnderecoPrincipal != null)
                extrato.AppendLine("ENDEREC: " + cliente.EnderecoPrincipal.Logradouro + ", " + cliente.EnderecoPrincipal.Numero + " - " + cliente.EnderecoPrincipal.Bairro + " - " + cliente.EnderecoPrincipal.Cidade.Nome + "/" + cliente.EnderecoPrincipal.Cidade.UF);

            // A document longer than 11 characters is labelled CNPJ and any other as CPF, so 14
            // digits print as CNPJ and 11 as CPF. The number is printed unformatted.
            if (cliente.NumeroCPFCNPJ != null)
                if (cliente.NumeroCPFCNPJ.Length > 11 && (cliente.NumeroCPFCNPJ != null))
                    extrato.AppendLine("CNPJ: " + cliente.NumeroCPFCNPJ);
                else
                    extrato.AppendLine("CPF: " + cliente.NumeroCPFCNPJ);


            // Plate, KM, hour meter and brand are appended to one line, each followed by a space
            // and each skipped when empty or not above zero. Only a non-empty driver ends that
            // line before the USUARIO line; without one, the FUNC line continues right after these
            // fields.
            if (venda.PlacaVeiculo != "")
                extrato.Append("PLACA: " + venda.PlacaVeiculo + " ");

            if (venda.Kilometragem > 0)
                extrato.Append(string.Format("KM: {0} ", venda.Kilometragem));

            if (venda.Horimetro > 0)
                extrato.Append(string.Format("HORIMETRO: {0} ", venda.Horimetro));

            if (venda.MarcaVeiculo != "")
                extrato.Append("MARCA: " + venda.MarcaVeiculo + " ");

            if (venda.Motorista != "")
            {
                extrato.AppendLine();
                extrato.AppendLine("USUARIO: " + venda.Motorista + " ");
            }

            // Staff line: the responsible employee's name, the register's shift and PDV, and the
            // attendant's Id.
            extrato.AppendLine(string.Format("FUNC: {0} TN: {1} PDV: {2} ATEND: {3}", venda.FuncionarioResponsavel.Nome,
                venda.Caixa.Turno,
                venda.Caixa.NumeroPDV,
                venda.FuncionarioAtendente.Id));

            // Desenha linha separadora final
            escreveLinhaSeparadora();

            // Column header for the item lines the callers append, which follow the order
            // quantity, description, unit value.
            extrato.AppendLine("QTDE DESCRICAO        UNIT. VALOR R$");

            // Desenha linha separadora final
            escreveLinhaSeparadora();

            // The builder is returned without a total or closing separator; the callers add both.
            return extrato;
        }

        /// <summary>
        /// Gera o texto complementar do cupom SAT.
        /// </summary>
        public static string DefinirTextoComplementarCupomSAT(Venda venda, int _layoutColumns, string xmlCFeSAT)
        {
            // SAT voucher: the header from DefinirCabecalhoComplementarCupom, then for each det a
            // line with quantity, description and unit value plus the gross total, with discount,
            // surcharge and net lines when present, then the vCFe total between separators. The
            // builder created here is replaced by the header builder in the next step, so all text
            // goes into that returned instance.
            StringBuilder extrato = new StringBuilder();
            string linhaSeparadora = new string('-', _layoutColumns);
            NumberFormatInfo pontoDecimal = new NumberFormatInfo();
            pontoDecimal.NumberDecimalSeparator = ".";

            extrato = DefinirCabecalhoComplementarCupom(venda, _layoutColumns, xmlCFeSAT);

            XDocument cFeSAT = XDocument.Parse(xmlCFeSAT);

            // total is taken before the loop but read only after it, for vCFe. First throws if the
            // CFe has no total element.
            XElement total = cFeSAT.Descendants("total").First();
            foreach (XElement det in cFeSAT.Descendants("det"))
            {
                XElement prod = det.Element("prod");
                XElement imposto = det.Element("imposto");
                // Type, quantity, unit value and nozzle prefix follow the same rules as the SAT
                // receipt body, so an item prints its values the same way in both.
                TipoItemVenda tipoItemVenda = PDV.ObterTipoItemVenda(prod.Element("cProd").Value.Trim());

                string strItemVendaCodigo;
                if (prod.Element("cEAN") != null)
                    strItemVendaCodigo = prod.Element("cEAN").Value.Trim();
                else
                    strItemVendaCodigo = prod.Element("cProd").Value.Trim();

                string strItemVendaQuantidade;
                string strItemVendaValorUnitario;
                if (tipoItemVenda == TipoItemVenda.PRODUTO)
                {
                    strItemVendaQuantidade = Math.Round(Convert.ToDouble(prod.Element("qCom").Value.Trim(), pontoDecimal), 3).ToString("0.000");
                    string strcasasDecimais = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroCasasDecimaisPrecoVenda).ToString();
                    strItemVendaValorUnitario = Math.Round(Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), pontoDecimal), 3).ToString("N" + strcasasDecimais);
                }
                else
                {
                    // Trata o valor caso seja cupom de troca ou cuipom de vale presente
                    string strExpMask = Regex.Replace(prod.Element("vUnCom").Value.Trim(), "[0-9]", "0");
                    strItemVendaQuantidade = Math.Abs(Convert.ToDouble(prod.Element("qCom").Value.Trim(), pontoDecimal)).ToString();
                    strItemVendaValorUnitario = Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), pontoDecimal).ToString(strExpMask);
                }

                // Define numero do item de venda
                int numeroItemDocumentoFiscal = Convert.ToInt32(det.Attribute("nItem").Value.Trim());

                // Pega descrição do produto
                string strItemVendaDescricao = prod.Element("xProd").Value.Trim();

                if (venda != null)
                {
                    ItemVenda itemVenda = venda.Itens.FirstOrDefault(i => i.NumeroItemDocumentoFiscal == numeroItemDocumentoFiscal);
                    if (itemVenda != null && itemVenda.Bico != null && itemVenda.Bico.Id > 0)
                        strItemVendaDescricao = "B" + itemVenda.Bico.Id.ToString("00") + "-" + strItemVendaDescricao;
                }

                // The voucher item line holds quantity, description and unit value, without the
                // item number, unit or tax.
                extrato.Append(strItemVendaQuantidade).Append(" ");
                extrato.Append(strItemVendaDescricao).Append(" ");
                extrato.Append(strItemVendaValorUnitario);

                double totalItem = Convert.ToDouble(prod.Element("vProd").Value.Trim(), pontoDecimal);
                string itemTotalStr = totalItem.ToString("0.00");

                extrato.AppendLine();
                extrato.AppendLine("Total Bruto: " + itemTotalStr);

                double valorLiquido = totalItem;

                // The net calculation matches the receipt body, but the discount and surcharge
                // lines start with " | ", and no running subtotal is kept because the closing
                // total is vCFe.
                if (prod.Element("vDesc") != null || prod.Element("vOutro") != null)
                {
                    if (prod.Element("vDesc") != null)
                    {
                        double valorDesconto = Convert.ToDouble(prod.Element("vDesc").Value.Trim(), pontoDecimal);
                        valorLiquido = Math.Round(valorLiquido - valorDesconto, 2);
                        extrato.AppendLine(" | Desconto: " + string.Format("{0:-0.00}", valorDesconto));
                    }

                    if (prod.Element("vOutro") != null)
                    {
                        double valorAcrescimo = Convert.ToDouble(prod.Element("vOutro").Value.Trim(), pontoDecimal);
                        valorLiquido = Math.Round(valorLiquido + valorAcrescimo, 2);
                        extrato.AppendLine(" | Acréscimo: " + string.Format("{0:+0.00}", valorAcrescimo));
                    }
                    extrato.AppendLine("Total liquido: " + string.Format("{0:0.00}", valorLiquido));
                }
            }

            if (venda.AdquirenteSmartPos == "CIELO")
                extrato.AppendLine(linhaSeparadora);
            else
                extrato.Append(linhaSeparadora);

            // The voucher total is vCFe as recorded by the SAT, not the sum of the item values.
            extrato.AppendLine("TOTAL R$: " + string.Format("{0:0.00}", Convert.ToDouble(total.Element("vCFe").Value.Trim(), pontoDecimal)));

            // Desenha linha separadora final
            if (venda.AdquirenteSmartPos == "CIELO")
                extrato.AppendLine(linhaSeparadora);
            else
                extrato.Append(linhaSeparadora);

            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/DefinirCabecalhoComplementarCupom - Texto complementar gerado");

            string texto = extrato.ToString();

            return texto;
        }

        /// <summary>
        /// Gera o cabeçalho da DANFE-NFC-e, com os elementos encontrados no emitente e também complemento do cabeçalho caso esteja em contingência ou teste.
        /// </summary>
        /// <param name="xmlNFCe">XML de autorização ou uso denegado da NFC-e.</param>
        /// <param name="formatacaoComprimida">Formatação utilizada para a impressão no modo compactado.</param>
        public static string gerarCabecalhoDanfeNFCe(Venda venda, string xmlNFCe, int numeroColunasImpressao, FormatacoesTextoImpressao formatacaoComprimida, out string taxReceiptContingency)
        {
            // Builds the NFC-e header: emitter CNPJ, name and address, the DANFE title and, when
            // tpEmis is not 1, the contingency notice with the authorization status. venda must
            // not be null, because its acquirer is read unconditionally for the separators.
            // taxReceiptContingency is returned empty on every path.
            StringBuilder danfe = new StringBuilder();

            StringBuilder endereco = new StringBuilder();

            StringBuilder emitente = new StringBuilder();

            XDocument nfCe = new XDocument();
            try
            {
                // A parse error is only logged. nfCe then stays an empty document, and the First
                // call for ide below throws InvalidOperationException.
                nfCe = XDocument.Parse(xmlNFCe);
                // Namespaces are removed so the unqualified names used below, such as "ide" and
                // "emit", match the NFC-e elements.
                Util.RemoverTodosNamespaceXml(nfCe);
            }
            catch (Exception e1)
            {
                // Caso não consiga realizar o parse do xmlNFCe é gerado o log das exceções de conversão
                CacheDados.gravaLogSmartPos(e1.Message);
            }

            XElement ide = nfCe.Descendants("ide").First();

            XElement emit = nfCe.Descendants("emit").First();

            string linhaSeparadora = new string('-', numeroColunasImpressao);

            var txtComprimido = new List<string>();

            // Monta a parte do endereço do emitente
            danfe.AppendLine("CNPJ " + Util.FormatarCNPJ(emit.Element("CNPJ").Value.Trim()));

            // The address layout differs from SAT. Street and number share a line that ends after
            // the number, the complement joins the district line, and city with CEP form the last
            // line. Without a number, the street runs straight into the complement or district.
            danfe.AppendLine(emit.Element("xNome").Value.Trim());

            danfe.Append(emit.Element("enderEmit").Element("xLgr").Value.Trim()).Append(", ");

            if (emit.Element("enderEmit").Element("nro") != null && !Util.IsNullOrEmpty(emit.Element("enderEmit").Element("nro").Value))
                danfe.AppendLine(emit.Element("enderEmit").Element("nro").Value.Trim());

            if (emit.Element("enderEmit").Element("xCpl") != null && !Util.IsNullOrEmpty(emit.Element("enderEmit").Element("xCpl").Value))
                danfe.Append(emit.Element("enderEmit").Element("xCpl").Value.Trim()).Append(", ");

            danfe.AppendLine(emit.Element("enderEmit").Element("xBairro").Value.Trim());

            danfe.Append(emit.Element("enderEmit").Element("xMun").Value.Trim()).Append(", ");

            danfe.AppendLine(Util.FormatarCEP(emit.Element("enderEmit").Element("CEP").Value.Trim()));

            if (venda.AdquirenteSmartPos == "CIELO")
                danfe.AppendLine(linhaSeparadora);
            else
                danfe.Append(linhaSeparadora);


            // Fixed DANFE title on two lines, placed between separators.
            danfe.AppendLine("Documento Auxiliar da");
            danfe.AppendLine("Nota Fiscal de Consumidor Eletrônica");

            if (venda.AdquirenteSmartPos == "CIELO")
                danfe.AppendLine(linhaSeparadora);
            else
                danfe.Append(linhaSeparadora);

            // Monta a parte do complemento de modo de operação
            StringBuilder textoCodigoBarras = new StringBuilder();

            // An out parameter must be assigned before returning. Here it is set to empty before
            // the contingency branch and is not changed afterwards.
            taxReceiptContingency = string.Empty;

            // tpEmis 1 is normal emission, and any other value prints the contingency notice;
            // Util.ToInt32 converts the text.
            if (!(Util.ToInt32(ide.Element("tpEmis").Value) == 1))
            {
                danfe.AppendLine("EMITIDA EM CONTINGÊNCIA");

                // The status comes from the sale's fiscal document, cast to the NFCe entity.
                // AUTORIZADA prints "Autorizada"; any other status, or no sale, prints "Pendente
                // de autorização".
                if (venda != null && ((Melnorel.RenlaZa.Data.NFCe)venda.DocumentoFiscal).SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.Autorizada)
                {
                    danfe.AppendLine("Autorizada");
                }
                else
                {
                    danfe.AppendLine("Pendente de autorização");
                }

                if (venda.AdquirenteSmartPos == "CIELO")
                    danfe.AppendLine(linhaSeparadora);
                else
                    danfe.Append(linhaSeparadora);
            }

            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarCabecalhoDanfeNFCe - Cabeçalho cupom NFCe gerado");

            return danfe.ToString();
        }

        /// <summary>
        /// Gera o corpo da DANFE-NFC-e, o corpo da DANFE é composto pelo QR-CODE e todos os produtos que compõe a venda.
        /// </summary>
        /// <param name="xmlNFCe">XML do objeto de venda aos quais pertencem os valores da danfe.</param>
        /// <param name="strQrCode">Conteúdo do QR-CODE enviado pela referência.</param>
        /// <returns>String com o corpo da DANFE-NFC-e.</returns>
        public static string gerarCorpoDanfeNFCeVenda(Venda venda, string xmlNFCe, int numeroColunasImpressao, FormatacoesTextoImpressao formatacaoComprimida, out string strQrCode)
        {
            // Builds the NFC-e body in this order: item table, totals, payments and change, key
            // query URL and spaced key, consumer, number, series and date, protocol, SEFAZ
            // message, fiscal notes, contingency and homologation notices, and complementary text.
            // The raw QR content is returned through strQrCode and is not printed. Like the
            // header, this method parses the XML itself and strips namespaces.
            StringBuilder danfe = new StringBuilder();

            string linhaSeparadora = new string('-', numeroColunasImpressao);
            NumberFormatInfo pontoDecimal = new NumberFormatInfo();
            pontoDecimal.NumberDecimalSeparator = ".";
            double subtotal = 0d;

            // Carrega o XML do objeto de venda.
            XDocument nfCe = XDocument.Parse(xmlNFCe);
            Util.RemoverTodosNamespaceXml(nfCe);

            // Obtem o elemento que contem o identificador da NFC-e.
            XElement ide = nfCe.Descendants("ide").First();

            // Sets the shared static print model in Business.NFCe to DETALHADO just before
            // checking it. As a result the detailed item table below is always printed, and the
            // value stays set for any other reader.
            Melnorel.RenlaZa.Business.NFCe.ModeloImpressaoDanfeSelecionado = ModelosImpressaoDanfeNFCe.DETALHADO;

            // Verifica se está configurado para impressão de itens detalhados
            if (Melnorel.RenlaZa.Business.NFCe.ModeloImpressaoDanfeSelecionado == ModelosImpressaoDanfeNFCe.DETALHADO)
            {
                // The column header fields are separated by spaces, unlike the "|" used in the SAT
                // receipt.
                danfe.Append("# ");
                danfe.Append("COD ");
                danfe.Append("DESC ");
                danfe.Append("QTD ");
                danfe.Append("UN ");
                danfe.Append("VL UNIT ");
                danfe.AppendLine("VL TOTAL");

                if (venda.AdquirenteSmartPos == "CIELO")
                    danfe.AppendLine(linhaSeparadora);
                else
                    danfe.Append(linhaSeparadora);


                // Navega pelos itens da NFC-e.
                foreach (XElement det in nfCe.Descendants("det"))
                {
                    // Item numbering, the nozzle prefix and the net value follow the SAT body
                    // rules.
                    XElement prod = det.Element("prod");
                    XElement imposto = det.Element("imposto");
                    TipoItemVenda tipoItemVenda = PDV.ObterTipoItemVenda(prod.Element("cProd").Value.Trim());

                    string strItemVendaCodigo;
                    // cEAN is used only when it contains at least one digit. A text such as SEM
                    // GTIN has none, so cProd is printed instead.
                    if (prod.Element("cEAN") != null && !Util.IsNullOrTrimEmpty(Util.ObterApenasNumeros(prod.Element("cEAN").Value)))
                        strItemVendaCodigo = prod.Element("cEAN").Value.Trim();
                    else
                        strItemVendaCodigo = prod.Element("cProd").Value.Trim();

                    string strItemVendaQuantidade;
                    string strItemVendaValorUnitario;
                    if (tipoItemVenda == TipoItemVenda.PRODUTO)
                    {
                        strItemVendaQuantidade = Math.Round(Convert.ToDouble(prod.Element("qCom").Value.Trim(), pontoDecimal), 3).ToString("0.000");
                        string strcasasDecimais = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroCasasDecimaisPrecoVenda).ToString();
                        strItemVendaValorUnitario = Math.Round(Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), pontoDecimal), 3).ToString("N" + strcasasDecimais);
                    }
                    else
                    {
                        strItemVendaQuantidade = Math.Abs(Convert.ToDouble(prod.Element("qCom").Value.Trim(), pontoDecimal)).ToString();
                        // Here non-product items print the unit value rounded to two places with
                        // "0.00", instead of the digit mask used in the SAT builders; quantity is
                        // still an absolute value.
                        strItemVendaValorUnitario = Math.Round(Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), pontoDecimal), 2).ToString("0.00");
                    }


                    // Define numero do item de venda
                    int numeroItemDocumentoFiscal = Convert.ToInt32(det.Attribute("nItem").Value.Trim());

                    string strItemVendaDescricao = prod.Element("xProd").Value.Trim();

                    if (venda != null)
                    {
                        ItemVenda itemVenda = venda.Itens.FirstOrDefault(i => i.NumeroItemDocumentoFiscal == numeroItemDocumentoFiscal);
                        if (itemVenda != null && itemVenda.Bico != null && itemVenda.Bico.Id > 0)
                            strItemVendaDescricao = "B" + itemVenda.Bico.Id.ToString("00") + "-" + strItemVendaDescricao;
                    }

                    // The whole item is assembled in one builder: number, code, description,
                    // quantity, unit, "X", unit value, and "R$: " with the gross total.
                    StringBuilder descricaoProduto = new StringBuilder();
                    descricaoProduto.Append(String.Format("{0:000}", numeroItemDocumentoFiscal)).Append(" ");
                    descricaoProduto.Append(strItemVendaCodigo).Append(" ");
                    descricaoProduto.Append(strItemVendaDescricao).Append(" ");
                    descricaoProduto.Append(strItemVendaQuantidade).Append(" ");
                    descricaoProduto.Append(prod.Element("uCom").Value.Trim()).Append(" ");
                    descricaoProduto.Append("X ");
                    descricaoProduto.Append(strItemVendaValorUnitario).Append(" ");

                    double totalItem = Convert.ToDouble(prod.Element("vProd").Value.Trim(), pontoDecimal);

                    string itemTotalStr = totalItem.ToString("0.00");

                    descricaoProduto.Append("R$: " + itemTotalStr);

                    danfe.AppendLine(descricaoProduto.ToString());

                    // The net value and its discount, surcharge and net lines use the same
                    // arithmetic as the SAT body, so 10.00 with vDesc 1.50 gives 8.50.
                    double valorLiquido = totalItem;

                    if (prod.Element("vDesc") != null || prod.Element("vOutro") != null)
                    {
                        if (prod.Element("vDesc") != null)
                        {
                            double valorDesconto = Convert.ToDouble(prod.Element("vDesc").Value.Trim(), pontoDecimal);
                            valorLiquido = Math.Round(valorLiquido - valorDesconto, 2);
                            danfe.AppendLine("Desconto: " + string.Format("{0:-0.00}", valorDesconto));
                        }

                        if (prod.Element("vOutro") != null)
                        {
                            double valorAcrescimo = Convert.ToDouble(prod.Element("vOutro").Value.Trim(), pontoDecimal);
                            valorLiquido = Math.Round(valorLiquido + valorAcrescimo, 2);
                            danfe.AppendLine("Acréscimo: " + string.Format("{0:+0.00}", valorAcrescimo));
                        }
                        danfe.AppendLine("Valor líquido: " + string.Format("{0:0.00}", valorLiquido));
                    }

                    // Calcula o somatório dos itens da linha
                    subtotal = Math.Round(subtotal + valorLiquido, 2);

                }
                if (venda.AdquirenteSmartPos == "CIELO")
                    danfe.AppendLine(linhaSeparadora);
                else
                    danfe.Append(linhaSeparadora);
            }

            // Obtem o elemento contendo as informações do resumo da NFC-e.
            XElement icmsTot = nfCe.Descendants("ICMSTot").First();

            // Definie a quantidade total de itens da venda.
            int qtdItens = nfCe.Descendants("det").Count();
            // The item count is the number of det elements, not the sum of their quantities: three
            // items of 2.000 each print 3.
            danfe.AppendLine("Qtde. total de itens: " + qtdItens.ToString());

            // Verifica se existe desconto/acréscimo no pagamento da qtdItens.
            if (icmsTot.Element("vDesc") != null || icmsTot.Element("vOutro") != null)
            {
                // When ICMSTot has vDesc or vOutro, the gross vProd is shown first, followed only
                // by the non-zero discount and surcharge. vNF, the amount due, is always printed.
                danfe.AppendLine("Valor total R$: " + string.Format("{0:0.00}", Convert.ToDouble(icmsTot.Element("vProd").Value, pontoDecimal)));
                if (Util.ToDouble(icmsTot.Element("vDesc").Value) > 0)
                {
                    danfe.AppendLine("Desconto R$: " + string.Format("{0:-0.00}", Convert.ToDouble(icmsTot.Element("vDesc").Value.Trim(), pontoDecimal)));
                }
                if (Util.ToDouble(icmsTot.Element("vOutro").Value) > 0)
                {
                    danfe.AppendLine("Acréscimo R$: " + string.Format("{0:+0.00}", Convert.ToDouble(icmsTot.Element("vOutro").Value.Trim(), pontoDecimal)));
                }
            }
            danfe.AppendLine("Valor a Pagar R$: " + string.Format("{0:0.00}", Convert.ToDouble(icmsTot.Element("vNF").Value.Trim(), pontoDecimal)));

            // Observa se existe algum pagamento associado ao documento e localiza pagamento único e detalhado listando os itens conforme o tipo do pagamento.
            if (Util.IsNullOrEmpty(nfCe.Descendants("detPag")))
            {
                // Without detPag, each pag element is read with its own tPag and vPag, and no
                // change line is printed. With detPag, each detPag is listed, and the first vTroco
                // anywhere in the document is printed when one exists.
                foreach (XElement pag in nfCe.Descendants("pag"))
                {
                    danfe.AppendLine(Fiscal.ObterDescricaoFormaPagamento(TiposDocumentoFiscal.NFCe, pag.Element("tPag").Value.Trim()) + ": " + string.Format("{0:0.00}", Convert.ToDouble(pag.Element("vPag").Value.Trim(), pontoDecimal)));
                }
            }
            else
            {
                foreach (XElement detPag in nfCe.Descendants("detPag"))
                {
                    danfe.AppendLine(Fiscal.ObterDescricaoFormaPagamento(TiposDocumentoFiscal.NFCe, detPag.Element("tPag").Value.Trim()) + ": " + string.Format("{0:0.00}", Convert.ToDouble(detPag.Element("vPag").Value.Trim(), pontoDecimal)));

                }

                if (!Util.IsNullOrEmpty(nfCe.Descendants("vTroco")))
                    danfe.AppendLine("Troco R$: " + string.Format("{0:0.00}", Convert.ToDouble(nfCe.Descendants("vTroco").First().Value.Trim(), pontoDecimal)));
            }

            // Inicio do trecho para inserir o QR CODE
            string qrCode = nfCe.Descendants("qrCode").First().Value;

            // Remove trechos das seções CDATA
            qrCode = qrCode.Replace("<![CDATA[", "");
            // The CDATA markers are removed from the qrCode text, which is later returned with
            // only the QR content left.
            qrCode = qrCode.Replace("]]>", "");
            //Fim do trecho para inserir o QR CODE
            // Linha para informações sobre chave de acesso e capitação da SEFAZ
            if (venda.AdquirenteSmartPos == "CIELO")
                danfe.AppendLine(linhaSeparadora);
            else
                danfe.Append(linhaSeparadora);


            // The query instruction is followed by urlChave wrapped to the column width, printed
            // only when not blank. First throws if urlChave is missing.
            danfe.AppendLine("Consulte pela Chave de Acesso em");

            #region Trecho que insere a URL para consulta do QR CODE

            string linkQRCode = nfCe.Descendants("urlChave").First().Value;

            if (!Util.IsNullOrTrimEmpty(linkQRCode))
            {
                var txtqRCode = Util.DividirTextoEmLinhas(linkQRCode, numeroColunasImpressao);

                foreach (var txt in txtqRCode)
                {
                    danfe.AppendLine(txt);
                }

            }

            #endregion

            #region Novo trecho que insere a chave de acesso
            // The key is the infNFe Id attribute with the "NFe" text removed.
            string documentKey = nfCe.Descendants("infNFe").First().Attribute("Id").Value.Trim().Replace("NFe", ""); // Identifica a chave de acesso

            string chaveFormatada = "";
            string segmento = "";

            // Loop para gerar a chave de acesso em grupos de 4 números separados por 1 espaço
            foreach (Char c in documentKey.ToCharArray())
            {
                // The key is split into groups of four separated by one space, and the trailing
                // space is removed. A 44-character key gives 11 × 5 = 55 characters, 54 after
                // trimming, which are then wrapped to the column count.
                segmento += c.ToString();
                if (segmento.Length == 4)
                {
                    chaveFormatada = chaveFormatada + segmento + new string(' ', 1); //1 espaço
                    segmento = "";
                }
            }
            chaveFormatada = chaveFormatada.Substring(0, chaveFormatada.Length - 1);

            if (!Util.IsNullOrTrimEmpty(chaveFormatada))
            {
                var textoChaveAcesso = Util.DividirTextoEmLinhas(chaveFormatada, numeroColunasImpressao);

                foreach (var txt in textoChaveAcesso)
                {
                    danfe.AppendLine(txt);
                }
            }
            #endregion

            #region Trecho que insere o CPF ou CNPJ do cliente
            // Identifica o cpf do consumidor atrelado ao documento fiscal (caso exista).
            string strConsumidor = "";
            // CNPJ takes precedence over CPF. Without dest, or without either element, the line
            // reads "CONSUMIDOR NÃO IDENTIFICADO".
            if (nfCe.Descendants("dest").FirstOrDefault() != null)
            {
                XElement dest = nfCe.Descendants("dest").First();
                if (dest.Element("CNPJ") != null)
                    strConsumidor = "- CNPJ " + Util.FormatarCNPJ(dest.Element("CNPJ").Value.Trim());
                else if (dest.Element("CPF") != null)
                    strConsumidor = "- CPF " + Util.FormatarCPF(dest.Element("CPF").Value.Trim());
            }

            if (Util.IsNullOrTrimEmpty(strConsumidor))
                strConsumidor = "NÃO IDENTIFICADO";

            danfe.AppendLine("CONSUMIDOR " + strConsumidor);

            #endregion

            #region Trecho que insere a identificação e a autorização da NFC-e
            // The number is padded to nine digits and the series to three, so nNF 123 and serie 1
            // print as 000000123 and 001.
            danfe.Append("NFC-e nº " + ide.Element("nNF").Value.PadLeft(9, '0')).Append(" ");
            danfe.AppendLine("Série " + ide.Element("serie").Value.PadLeft(3, '0'));
            // DateTime.Parse converts a dhEmi that carries a UTC offset to the terminal's local
            // time before formatting.
            danfe.AppendLine(DateTime.Parse(ide.Element("dhEmi").Value).ToString("dd/MM/yyyy HH:mm:ss"));

            // Protocolo de autorização, caso exista
            XElement infProt = nfCe.Descendants("infProt").FirstOrDefault();
            // Protocol and authorization date are printed only when infProt has a non-blank nProt,
            // and dhRecbto is then required.
            if (infProt != null && infProt.Element("nProt") != null && !Util.IsNullOrTrimEmpty(infProt.Element("nProt").Value))
            {
                danfe.AppendLine("Protocolo de autorização: " + infProt.Element("nProt").Value);
                danfe.AppendLine("Data de autorização: " + DateTime.Parse(infProt.Element("dhRecbto").Value).ToString("dd/MM/yyyy HH:mm:ss"));
            }

            // Mensagem da SEFAZ ao contribuinte
            if (infProt != null && infProt.Element("cMsg") != null && infProt.Element("xMsg") != null)
            {
                string cMsg = infProt.Element("cMsg").Value;
                string xMsg = infProt.Element("xMsg").Value;
                // The SEFAZ message is printed only for cMsg 200 when the registered UF is MS, one
                // line per "|"-separated part of xMsg.
                if (Util.ToInt16(cMsg) == 200 && Sistema.ObterUFRegistro().ToUpper().Equals("MS") == true)
                {
                    string[] opcoes = xMsg.Split('|');

                    foreach (string texto in opcoes)
                    {
                        danfe.AppendLine(texto);
                    }
                }
            }

            // Informações adicionais de interesse do fisco
            XElement infAdic = nfCe.Descendants("infAdic").FirstOrDefault();
            if (infAdic != null)
            {
                XElement infAdFisco = infAdic.Element("infAdFisco");
                if (infAdFisco != null)
                {
                    // Fiscal notes are split on "::", and each part is printed as its own line
                    // without wrapping.
                    foreach (string linhaFisco in infAdFisco.Value.Split(new string[] { "::" }, StringSplitOptions.None))
                    {
                        danfe.AppendLine(linhaFisco);
                    }
                }
            }
            #endregion

            // Assigned from the unwrapped qrCode, unlike the SAT footer, which wraps its QR text.
            strQrCode = qrCode;

            // Identificação da operação
            if (!(Util.ToInt32(ide.Element("tpEmis").Value) == 1))
            {
                // The same contingency notice and status rule as in the header, repeated near the
                // end of the body.
                danfe.AppendLine("EMITIDA EM CONTINGÊNCIA");
                if (venda != null && ((Melnorel.RenlaZa.Data.NFCe)venda.DocumentoFiscal).SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.Autorizada)
                    danfe.AppendLine("Autorizada");
                else
                    danfe.AppendLine("Pendente de autorização");
            }

            // Testa se é uma operação de testes (homologação)
            if (Util.ToInt32(ide.Element("tpAmb").Value) == 2)
            {
                // tpAmb 2 marks the test environment, so the no-fiscal-value notice is added.
                danfe.AppendLine("EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO - SEM VALOR FISCAL");
            }

            // Adiciona a informação extra.
            if (infAdic != null)
            {
                XElement infCpl = infAdic.Element("infCpl");
                if (infCpl != null)
                {
                    // The complementary text drops every "ASS:" and underscore and turns "::" into
                    // a space. It is printed as one line without wrapping.
                    string complementarTexto = infCpl.Value.Replace("ASS:", "").Replace("_", "").Replace("::", " ");

                    danfe.AppendLine(complementarTexto);
                }
            }

            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ComprovanteSmartPos/gerarCorpoDanfeNFCeVenda - Corpo cupom NFCe gerado");
            string corpo = danfe.ToString();

            return corpo;
        }

        /// <summary>
        /// NFC-e voucher: the header from DefinirCabecalhoComplementarCupom, then items with
        /// quantity, description and unit value, the gross total and any discount, surcharge and
        /// net lines, then a TOTAL computed from the items instead of read from the XML. venda must
        /// not be null, because both the header and the final separator read it.
        /// </summary>
        public static string DefinirTextoComplementarCupomNFCe(Venda venda, int _layoutColumns, string xmlNFCe)
        {
            StringBuilder extrato = new StringBuilder();
            string linhaSeparadora = new string('-', _layoutColumns);
            // Sum of the net item values, rounded to two places after every item.
            double subtotal = 0d;
            NumberFormatInfo pontoDecimal = new NumberFormatInfo();
            pontoDecimal.NumberDecimalSeparator = ".";

            // Replaces the builder created above with the header builder, so the item lines are
            // appended after the header text.
            extrato = DefinirCabecalhoComplementarCupom(venda, _layoutColumns, xmlNFCe);

            XDocument nfCe = XDocument.Parse(xmlNFCe);
            // Namespaces are removed so plain names match; the header has already parsed the same
            // XML separately.
            Util.RemoverTodosNamespaceXml(nfCe);

            foreach (XElement det in nfCe.Descendants("det"))
            {
                XElement prod = det.Element("prod");
                XElement imposto = det.Element("imposto");
                TipoItemVenda tipoItemVenda = PDV.ObterTipoItemVenda(prod.Element("cProd").Value.Trim());

                string strItemVendaCodigo;
                if (prod.Element("cEAN") != null && !Util.IsNullOrTrimEmpty(Util.ObterApenasNumeros(prod.Element("cEAN").Value)))
                    strItemVendaCodigo = prod.Element("cEAN").Value.Trim();
                else
                    strItemVendaCodigo = prod.Element("cProd").Value.Trim();

                string strItemVendaQuantidade;
                string strItemVendaValorUnitario;
                if (tipoItemVenda == TipoItemVenda.PRODUTO)
                {
                    strItemVendaQuantidade = Math.Round(Convert.ToDouble(prod.Element("qCom").Value.Trim(), pontoDecimal), 3).ToString("0.000");
                    string strcasasDecimais = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroCasasDecimaisPrecoVenda).ToString();
                    strItemVendaValorUnitario = Math.Round(Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), pontoDecimal), 3).ToString("N" + strcasasDecimais);
                }
                else
                {
                    // Trata o valor caso seja cupom de troca ou cuipom de vale presente
                    strItemVendaQuantidade = Math.Abs(Convert.ToDouble(prod.Element("qCom").Value.Trim(), pontoDecimal)).ToString();
                    strItemVendaValorUnitario = Math.Round(Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), pontoDecimal), 2).ToString("0.00");
                }

                // Define numero do item de venda
                int numeroItemDocumentoFiscal = Convert.ToInt32(det.Attribute("nItem").Value.Trim());

                // Pega descrição do produto
                string strItemVendaDescricao = prod.Element("xProd").Value.Trim();

                if (venda != null)
                {
                    ItemVenda itemVenda = venda.Itens.FirstOrDefault(i => i.NumeroItemDocumentoFiscal == numeroItemDocumentoFiscal);
                    if (itemVenda != null && itemVenda.Bico != null && itemVenda.Bico.Id > 0)
                        strItemVendaDescricao = "B" + itemVenda.Bico.Id.ToString("00") + "-" + strItemVendaDescricao;
                }

                // Quantity, description and unit value end with a line break. The "TOTAL BRUTO"
                // line is then added to the same builder without one, and the AppendLine that
                // writes the builder into extrato supplies that break.
                StringBuilder descricaoProduto = new StringBuilder();
                descricaoProduto.Append(strItemVendaQuantidade).Append(" ");
                descricaoProduto.Append(strItemVendaDescricao).Append(" ");
                descricaoProduto.AppendLine(strItemVendaValorUnitario);

                double totalItem = Convert.ToDouble(prod.Element("vProd").Value.Trim(), pontoDecimal);
                string itemTotalStr = totalItem.ToString("0.00");

                descricaoProduto.Append("TOTAL BRUTO: " + string.Format("{0:0.00}", totalItem));

                double valorLiquido = totalItem;

                extrato.AppendLine(descricaoProduto.ToString());

                // Same discount and surcharge rule as the other builders, with upper-case labels.
                if (prod.Element("vDesc") != null || prod.Element("vOutro") != null)
                {
                    if (prod.Element("vDesc") != null)
                    {
                        double valorDesconto = Convert.ToDouble(prod.Element("vDesc").Value.Trim(), pontoDecimal);
                        valorLiquido = Math.Round(valorLiquido - valorDesconto, 2);
                        extrato.AppendLine("DESCONTO: " + string.Format("{0:-0.00}", valorDesconto));
                    }

                    if (prod.Element("vOutro") != null)
                    {
                        double valorAcrescimo = Convert.ToDouble(prod.Element("vOutro").Value.Trim(), pontoDecimal);
                        valorLiquido = Math.Round(valorLiquido + valorAcrescimo, 2);
                        extrato.AppendLine("ACRESCIMO: " + string.Format("{0:+0.00}", valorAcrescimo));
                    }
                    extrato.AppendLine("VALOR LIQUIDO: " + string.Format("{0:0.00}", valorLiquido));
                }

                // Calcula o somatório dos itens da linha
                subtotal = Math.Round(subtotal + valorLiquido, 2);

            }

            // The total is the sum of net item values, not vNF, so items of 8.75 and 5.00 print
            // TOTAL: 13.75.
            extrato.AppendLine("TOTAL: " + string.Format("{0:0.00}", subtotal));

            // Desenha linha separadora final
            if (venda.AdquirenteSmartPos == "CIELO")
                extrato.AppendLine(linhaSeparadora);
            else
                extrato.Append(linhaSeparadora);

            string texto = extrato.ToString();

            return texto;
        }

    }
}
