/*
 * NFCe members the POS WiFi / SmartPOS receipts (part 005) call: the default DANFE model, the
 * series of this terminal and the DANFE text built from the NFC-e XML.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public static partial class NFCe
    {
        /// <summary>
        /// Supplies the default DANFE model, this terminal's NFC-e series, and a plain-text DANFE
        /// rebuilt from a note's XML. The text builder parses the XML, strips its namespaces, and
        /// appends sections in a fixed order: issuer, items, totals and payments, consumer and
        /// access key, protocol, QR code, then the additional information. A missing element prints
        /// as an empty string instead of throwing, but the XML must contain an infNFe element.
        /// </summary>
        public static ModelosImpressaoDanfeNFCe ObterModeloImpressaoPadraoDanfe()
        {
            // The selection is reset to the default first and then the shared selected-model value
            // is read, so later printing also sees that reset.
            RetornarSelecaoModeloImpressaoDanfeParaModeloPadrao();
            return ModeloImpressaoDanfeSelecionado;
        }

        public static short ObterSerieNFCeParaTerminalAtual()
        {
            // The series is looked up for the PDV terminal type and this machine's terminal
            // number.
            return obterSerieNFCeTerminal(TipoTerminal.PDV, (int)Sistema.NumeroTerminal);
        }

        /// <summary>
        /// Texto do DANFE NFC-e lido do XML (emitente, itens, totais, pagamentos, chave, consumidor),
        /// com o QR Code entre as tags de formatação e a mensagem de interesse do contribuinte depois dele.
        /// </summary>
        public static string MontarTextoDanfeNFCePeloXml(Data.Venda venda, string xmlNFCe, int numeroColunas, FormatacoesTextoImpressao formatacao)
        {
            // Zero or negative widths fall back to 48 columns, which also sets the length of the
            // dashed separator lines.
            if (numeroColunas <= 0)
                numeroColunas = 48;

            XDocument xml = XDocument.Parse(xmlNFCe);
            // Without removing namespaces, Descendants("infNFe") would match nothing in a
            // namespaced document and First would throw.
            Util.RemoverTodosNamespaceXml(xml);
            XElement infNFe = xml.Descendants("infNFe").First();
            // Yields the child's text, or an empty string when either the parent or the child is
            // missing.
            Func<XElement, string, string> valor = (e, nome) => e?.Element(nome)?.Value ?? string.Empty;
            // XML decimals use a dot, so "12.5" becomes "12,5" before conversion, and N2 in pt-BR
            // prints 12.5 as "12,50".
            Func<string, string> moeda = v => Util.ToDouble(v.Replace(".", ",")).ToString("N2", new CultureInfo("pt-BR"));
            string linha = new string('-', numeroColunas);
            StringBuilder sb = new StringBuilder();

            XElement emit = infNFe.Element("emit");
            XElement ender = emit?.Element("enderEmit");
            sb.AppendLine(valor(emit, "xNome"));
            sb.AppendLine("CNPJ: " + valor(emit, "CNPJ") + " IE: " + valor(emit, "IE"));
            sb.AppendLine(valor(ender, "xLgr") + ", " + valor(ender, "nro") + " " + valor(ender, "xBairro") + " " + valor(ender, "xMun") + "/" + valor(ender, "UF"));
            sb.AppendLine(linha);
            sb.AppendLine("DANFE NFC-e - Documento Auxiliar da Nota Fiscal de Consumidor Eletrônica");
            sb.AppendLine(linha);

            foreach (XElement det in infNFe.Elements("det"))
            {
                XElement prod = det.Element("prod");
                sb.AppendLine(valor(prod, "cProd") + " " + valor(prod, "xProd"));
                // Each item takes two lines: code and description, then quantity, unit and unit
                // price, with the item total justified to the right edge.
                sb.AppendLine(Util.JustificarTexto(numeroColunas, valor(prod, "qCom") + " " + valor(prod, "uCom") + " x " + moeda(valor(prod, "vUnCom")), moeda(valor(prod, "vProd"))));
            }

            XElement total = infNFe.Element("total")?.Element("ICMSTot");
            sb.AppendLine(linha);
            // This counts det elements, not the sum of their quantities.
            sb.AppendLine(Util.JustificarTexto(numeroColunas, "Qtde. total de itens", infNFe.Elements("det").Count().ToString()));
            sb.AppendLine(Util.JustificarTexto(numeroColunas, "Valor total R$", moeda(valor(total, "vProd"))));
            if (Util.ToDouble(valor(total, "vDesc").Replace(".", ",")) > 0)
                sb.AppendLine(Util.JustificarTexto(numeroColunas, "Desconto R$", moeda(valor(total, "vDesc"))));
            sb.AppendLine(Util.JustificarTexto(numeroColunas, "Valor a pagar R$", moeda(valor(total, "vNF"))));
            sb.AppendLine(Util.JustificarTexto(numeroColunas, "FORMA PAGAMENTO", "VALOR PAGO R$"));
            // Descendants lists every detPag in the note, each tPag code turned into a
            // description.
            foreach (XElement detPag in infNFe.Descendants("detPag"))
                sb.AppendLine(Util.JustificarTexto(numeroColunas, Fiscal.ObterDescricaoFormaPagamento(TiposDocumentoFiscal.NFCe, valor(detPag, "tPag")), moeda(valor(detPag, "vPag"))));
            if (infNFe.Element("pag")?.Element("vTroco") != null)
                sb.AppendLine(Util.JustificarTexto(numeroColunas, "Troco R$", moeda(valor(infNFe.Element("pag"), "vTroco"))));
            sb.AppendLine(linha);

            XElement ide = infNFe.Element("ide");
            // Stripping the "NFe" prefix from the Id attribute leaves only the access key digits.
            string chave = ((string)infNFe.Attribute("Id") ?? string.Empty).Replace("NFe", "");
            XElement dest = infNFe.Element("dest");
            // CPF and CNPJ are concatenated since only one is expected; with no dest element the
            // consumer prints as unidentified.
            string documentoConsumidor = dest == null ? null : (valor(dest, "CPF") + valor(dest, "CNPJ"));
            sb.AppendLine(Util.IsNullOrTrimEmpty(documentoConsumidor) ? "CONSUMIDOR NÃO IDENTIFICADO" : "CONSUMIDOR CPF/CNPJ: " + documentoConsumidor);
            sb.AppendLine("NFC-e nº " + valor(ide, "nNF") + " Série " + valor(ide, "serie") + " " + valor(ide, "dhEmi"));
            sb.AppendLine("Consulte pela Chave de Acesso em");
            // urlChave and qrCode are searched in the whole document, not under infNFe.
            sb.AppendLine(xml.Descendants("urlChave").FirstOrDefault()?.Value ?? string.Empty);
            sb.AppendLine(chave);
            XElement prot = xml.Descendants("infProt").FirstOrDefault();
            if (prot != null)
                sb.AppendLine("Protocolo de autorização: " + valor(prot, "nProt") + " " + valor(prot, "dhRecbto"));

            // Append keeps the tags and QR content on one line, so the whole content sits between
            // the activate and deactivate tags.
            sb.Append(Util.TagAtivarFormatacaoQRCode);
            sb.Append(xml.Descendants("qrCode").FirstOrDefault()?.Value ?? string.Empty);
            sb.AppendLine(Util.TagDesativarFormatacaoQRCode);

            // The taxpayer-interest text follows the QR code and is printed only when not blank.
            string infCpl = valor(infNFe.Element("infAdic"), "infCpl");
            if (!Util.IsNullOrTrimEmpty(infCpl))
                sb.AppendLine(infCpl);

            return sb.ToString();
        }
    }
}
