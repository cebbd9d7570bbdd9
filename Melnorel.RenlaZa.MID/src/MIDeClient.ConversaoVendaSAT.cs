/*
 * Builds a dynamic record for the consumer invoice service from a sale receipt XML string. Most
 * scalar values are read from the raw string through Util.ObterValorTagCFeSAT, scoped by tag
 * name, an optional parent group and, for items, the nItem number. The parsed XDocument is used
 * only to walk the det and pgto elements and to read nested notes and payment entries directly.
 * Each det becomes one ExpandoObject, and its tax group tags are chosen first and then passed as
 * the parent for the value lookups that follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Melnorel.RenlaZa.MID
{
    public static partial class MIDeClient
    {
        /// <summary>
        /// Returns an ExpandoObject whose members are added as the XML is read, so any member that
        /// is never assigned is simply absent from the result.
        /// </summary>
        private static dynamic xmlVendaSATParaJsonMIDe(string dadosVenda)
        {
            dynamic objRetorno = new System.Dynamic.ExpandoObject();

            // XDocument.Parse throws on malformed XML before any member is set, so no partial
            // record is returned.
            var xml = XDocument.Parse(dadosVenda);

            var strNumCaixa = Util.ObterValorTagCFeSAT(dadosVenda, "numeroCaixa");
            objRetorno.tipoemissao = "1";
            objRetorno.devolvexml = true;
            // The cash box number is read once as text, converted to an integer for the protocol,
            // and stored unchanged as numerocaixa.
            objRetorno.Protocolo = GerarProtocolo(Util.ToInt32(strNumCaixa));
            objRetorno.numerocaixa = strNumCaixa;
            objRetorno.CNPJ = Util.ObterValorTagCFeSAT(dadosVenda, "CNPJ", "emit");
            objRetorno.cRegTribISSQN = Util.ObterValorTagCFeSAT(dadosVenda, "cRegTribISSQN", "emit");
            objRetorno.indRatISSQN = Util.ObterValorTagCFeSAT(dadosVenda, "indRatISSQN");

            string strConsumidor = Util.ObterValorTagCFeSAT(dadosVenda, "CPF", "dest");
            // CPF takes precedence over CNPJ. When both are empty, TipoIDCons and IDCons are never
            // added to the record.
            if (!Util.IsNullOrTrimEmpty(strConsumidor))
            {
                objRetorno.TipoIDCons = 1;
                objRetorno.IDCons = strConsumidor;
            }
            else
            {
                strConsumidor = Util.ObterValorTagCFeSAT(dadosVenda, "CNPJ", "dest");
                if (!Util.IsNullOrTrimEmpty(strConsumidor))
                {
                    objRetorno.TipoIDCons = 2;
                    objRetorno.IDCons = strConsumidor;
                }
            }

            objRetorno.xNome = Util.ObterValorTagCFeSAT(dadosVenda, "xNome", "dest");

            IEnumerable<XElement> items = xml.Descendants("det");
            int num = 0;
            string strTag, strTagPis, strTagCofins;
            var listaItensRetorno = new List<System.Dynamic.ExpandoObject>();
            dynamic item;
            IList<dynamic> obsFisco;
            // All decimal amounts are parsed with "." as the separator whatever the machine
            // culture, so "12.50" becomes 12.5.
            System.Globalization.NumberFormatInfo numberFormatInfo = new System.Globalization.NumberFormatInfo();
            numberFormatInfo.NumberDecimalSeparator = ".";

            foreach (XElement itemXML in items)
            {
                // Attribute("nItem") returns null when the attribute is missing, and .Value then
                // throws. Every det must carry it, because num scopes every item lookup below.
                num = Util.ToInt32(itemXML.Attribute("nItem").Value);
                item = new System.Dynamic.ExpandoObject();
                item.nItem = num;
                item.cProd = Util.ObterValorTagCFeSAT(dadosVenda, "cProd", nItem: num);
                item.xProd = Util.ObterValorTagCFeSAT(dadosVenda, "xProd", nItem: num);
                item.cEAN = Util.ObterValorTagCFeSAT(dadosVenda, "cEAN", nItem: num);
                item.NCM = Util.ObterValorTagCFeSAT(dadosVenda, "NCM", nItem: num);
                item.CFOP = Util.ToInt32(Util.ObterValorTagCFeSAT(dadosVenda, "CFOP", null, true, num));
                item.uCom = Util.ObterValorTagCFeSAT(dadosVenda, "uCom", nItem: num);
                item.qCom = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "qCom", null, true, num), numberFormatInfo);
                item.vUnCom = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "vUnCom", nItem: num), numberFormatInfo);
                item.vDesc = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "vDesc", null, true, num), numberFormatInfo);
                item.vOutro = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "vOutro", null, true, num), numberFormatInfo);
                item.indRegra = Util.ObterValorTagCFeSAT(dadosVenda, "indRegra", nItem: num);
                item.CEST = Util.ObterValorTagCFeSAT(dadosVenda, "CEST", nItem: num);

                obsFisco = new List<dynamic>();
                // Each obsFiscoDet must have an xCampoDet attribute and an xTextoDet child,
                // otherwise .Value throws. The notes are stored as anonymous objects.
                foreach (XElement itemXml in itemXML.Descendants("obsFiscoDet"))
                {
                    obsFisco.Add(new {
                      xCampoDet = itemXml.Attribute("xCampoDet").Value,
                      xTextoDet = itemXml.Element("xTextoDet").Value
                    });
                }
                item.ObsFiscoDetList = obsFisco;

                // strTag is reset for every item so that one item's group never carries over to
                // the next. If none of the four groups is found, the empty string is passed as the
                // parent.
                strTag = string.Empty;
                // The checks run in a fixed order and the first group present wins.
                if (itemXML.Descendants("ICMS00").FirstOrDefault() != null)
                    strTag = "ICMS00";
                else if (itemXML.Descendants("ICMS40").FirstOrDefault() != null)
                    strTag = "ICMS40";
                else if (itemXML.Descendants("ICMSSN102").FirstOrDefault() != null)
                    strTag = "ICMSSN102";
                else if (itemXML.Descendants("ICMSSN900").FirstOrDefault() != null)
                    strTag = "ICMSSN900";

                item.CST_CSOSN = Util.ObterValorTagCFeSAT(dadosVenda, "CSOSN", strTag, false, num);
                
                // An empty CSOSN falls back to the CST under the same group, so CST_CSOSN holds
                // whichever of the two the item carries.
                if(item.CST_CSOSN=="")
                    item.CST_CSOSN = Util.ObterValorTagCFeSAT(dadosVenda, "CST", strTag, false, num);

                item.orig = Util.ToInt32(Util.ObterValorTagCFeSAT(dadosVenda, "Orig", strTag, false, num));
                item.pICMS = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "pICMS", strTag, true, num), numberFormatInfo);

                strTagPis = string.Empty;
                strTagCofins = string.Empty;
                // Only the PIS group is tested. The matching COFINS group name is assumed to be
                // present with the same suffix.
                if (itemXML.Descendants("PISAliq").FirstOrDefault() != null)
                {
                    strTagPis = "PISAliq";
                    strTagCofins = "COFINSAliq";
                }
                else if (itemXML.Descendants("PISQtde").FirstOrDefault() != null)
                {
                    strTagPis = "PISQtde";
                    strTagCofins = "COFINSQtde";
                }
                else if (itemXML.Descendants("PISNT").FirstOrDefault() != null)
                {
                    strTagPis = "PISNT";
                    strTagCofins = "COFINSNT";
                }
                else if (itemXML.Descendants("PISSN").FirstOrDefault() != null)
                {
                    strTagPis = "PISSN";
                    strTagCofins = "COFINSSN";
                }
                else if (itemXML.Descendants("PISOutr").FirstOrDefault() != null)
                {
                    strTagPis = "PISOutr";
                    strTagCofins = "COFINSOutr";
                }

                item.CST_PIS = Util.ObterValorTagCFeSAT(dadosVenda, "CST", strTagPis, false, num);
                item.vBC_PIS = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "vBC", strTagPis, true, num), numberFormatInfo);
                // The rate is scaled by 100, so a pPIS of 0.0165 becomes 1.65. pCOFINS below is
                // scaled the same way.
                item.pPIS = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "pPIS", strTagPis, true, num), numberFormatInfo) * 100;
                item.CST_COF = Util.ObterValorTagCFeSAT(dadosVenda, "CST", strTagCofins, false, num);
                item.vBC_COF = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "vBC", strTagCofins, true, num), numberFormatInfo);
                item.pCOFINS = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "pCOFINS", strTagCofins, true, num), numberFormatInfo) * 100;

                // When PISST is present, it overwrites the bases and rates set above, but CST_PIS
                // and CST_COF keep the values read from the earlier group.
                if (itemXML.Descendants("PISST").FirstOrDefault() != null)
                {
                    strTagPis = "PISST";
                    strTagCofins = "COFINSST";

                    item.vBC_PIS = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "vBC", strTagPis, true, num), numberFormatInfo);
                    item.pPIS = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "pPIS", strTagPis, true, num), numberFormatInfo) * 100;
                    item.vBC_COF = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "vBC", strTagCofins, true, num), numberFormatInfo);
                    item.pCOFINS = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "pCOFINS", strTagCofins, true, num), numberFormatInfo) * 100;
                }

                // The ISSQN members are added only for items that carry that group, so the item
                // records do not all have the same members.
                if (itemXML.Descendants("ISSQN").FirstOrDefault() != null)
                {
                    item.vDeducao_ISSQN = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "vDeducISSQN", "ISSQN", true, num), numberFormatInfo);
                    item.vAliq_ISSQN = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "vAliq", "ISSQN", true, num), numberFormatInfo);
                    item.cMunFG = Util.ObterValorTagCFeSAT(dadosVenda, "cMunFG", "ISSQN", true, num);
                    item.cListServ = Util.ObterValorTagCFeSAT(dadosVenda, "cListServ", "ISSQN", false, num);
                    item.cServTribMun_ISSQN = Util.ObterValorTagCFeSAT(dadosVenda, "cServTribMun", "ISSQN", false, num);
                    item.cNatOp_ISSQN = Util.ObterValorTagCFeSAT(dadosVenda, "cNatOp", "ISSQN", true, num);
                    item.indIncentivo_ISSQN = Util.ObterValorTagCFeSAT(dadosVenda, "indIncFisc", "ISSQN", true, num);
                }
                item.vTotTrib = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "vItem12741", null, true, num), numberFormatInfo);
                listaItensRetorno.Add(item);
            }
            // The item list is attached only after every det has been processed.
            objRetorno.ItemNFCeList = listaItensRetorno;

            // The sale-level discount and surcharge come from the subtotal tags, not from summing
            // the item values.
            objRetorno.vDesc = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "vDescSubtot", null, true), numberFormatInfo);
            objRetorno.vOutro = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "vAcresSubtot", null, true), numberFormatInfo);
            objRetorno.vTotTrib = Convert.ToDouble(Util.ObterValorTagCFeSAT(dadosVenda, "vCFeLei12741", null, true), numberFormatInfo);

            IEnumerable<XElement> pgtosXML = xml.Descendants("pgto");

            var lstMPs = new List<dynamic>();
            // Only MP elements under pgto are collected. Each one must have cMP and vMP children,
            // or .Value throws.
            foreach (XElement itemPgtoXml in pgtosXML.Descendants("MP"))
            {
                // vPag is kept as the raw text rather than parsed like the other amounts. cAdmC is
                // null when the element is absent.
                lstMPs.Add(new
                {
                    tPag = itemPgtoXml.Element("cMP").Value,
                    vPag = itemPgtoXml.Element("vMP").Value,
                    cAdmC = ((itemPgtoXml.Element("cAdmC") != null) ? itemPgtoXml.Element("cAdmC").Value : null)
                });
            }

            objRetorno.PagNFCeList = lstMPs;

            // The extra information is read last and the finished record is returned, with
            // payments, totals and items already attached.
            objRetorno.infCpl = Util.ObterValorTagCFeSAT(dadosVenda, "infCpl", null, true);
            return objRetorno;
        }
    }
}
