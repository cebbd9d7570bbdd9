/*
 * Converts a sale given as CFe-SAT XML into a dynamic ExpandoObject whose member names match a
 * MIDe request, with header fields, one entry per item and a payment list. Header, total and
 * per-item values are fetched from the raw XML string through SAT.ObterValorTagCFeSAT, with a
 * parent tag and an item number to narrow the lookup. The parsed XDocument is used to walk the det
 * and pgto elements and to test which tax groups each item carries. Amounts are parsed with a
 * fixed "." decimal separator.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.SAT
{
	internal partial class MIDe : ISAT
	{
		/// <summary>
		/// Returns the ExpandoObject as object, so callers only reach its members dynamically;
		/// XDocument.Parse throws on malformed dadosVenda before any member is set.
		/// </summary>
		private static object xmlVendaSATParaJsonMIDe(int protocolo, string dadosVenda)
		{
			dynamic json = new ExpandoObject();
			var xmlVendaSAT = XDocument.Parse(dadosVenda);
			json.tipoemissao = "1";
			json.devolvexml = true;
			json.Protocolo = protocolo;
			json.numerocaixa = SAT.ObterValorTagCFeSAT(dadosVenda, "numeroCaixa", null, false, null);
			json.CNPJ = SAT.ObterValorTagCFeSAT(dadosVenda, "CNPJ", "emit", false, null);
			json.cRegTribISSQN = SAT.ObterValorTagCFeSAT(dadosVenda, "cRegTribISSQN", "emit", false, null);
			json.indRatISSQN = SAT.ObterValorTagCFeSAT(dadosVenda, "indRatISSQN", null, false, null);

			// The consumer ID prefers the CPF under dest; TipoIDCons is 1 for CPF and 2 for CNPJ,
			// and when both are blank neither TipoIDCons nor IDCons is added to the object.
			string valor = SAT.ObterValorTagCFeSAT(dadosVenda, "CPF", "dest", false, null);
			if (!Util.IsNullOrTrimEmpty(valor))
			{
				json.TipoIDCons = 1;
				json.IDCons = valor;
			}
			else
			{
				valor = SAT.ObterValorTagCFeSAT(dadosVenda, "CNPJ", "dest", false, null);
				if (!Util.IsNullOrTrimEmpty(valor))
				{
					json.TipoIDCons = 2;
					json.IDCons = valor;
				}
			}
			json.xNome = SAT.ObterValorTagCFeSAT(dadosVenda, "xNome", "dest", false, null);

			var detEnumerable = xmlVendaSAT.Descendants("det");
			int nItem = 0;
			string grupocst = string.Empty;
			string grupopis = string.Empty;
			string grupocofins = string.Empty;
			List<dynamic> ItemNFCeList = new List<dynamic>();
			dynamic itemNFCe = new ExpandoObject();
			IList<dynamic> ObsFiscoDetList = new List<dynamic>();

			var nfi = new System.Globalization.NumberFormatInfo();
			nfi.NumberDecimalSeparator = ".";

			foreach (var item in detEnumerable)
			{
				// A det without an nItem attribute throws here, because Attribute returns null;
				// the number also selects that item's values in every helper call below.
				nItem = Util.ToInt32(item.Attribute("nItem").Value);

				// A new ExpandoObject per item is needed, otherwise every list entry would refer
				// to the same object holding the last item's values.
				itemNFCe = new ExpandoObject();
				itemNFCe.nItem = nItem;
				itemNFCe.cProd = SAT.ObterValorTagCFeSAT(dadosVenda, "cProd", null, false, nItem);
				itemNFCe.xProd = SAT.ObterValorTagCFeSAT(dadosVenda, "xProd", null, false, nItem);
				itemNFCe.cEAN = SAT.ObterValorTagCFeSAT(dadosVenda, "cEAN", null, false, nItem);
				itemNFCe.NCM = SAT.ObterValorTagCFeSAT(dadosVenda, "NCM", null, false, nItem);
				itemNFCe.CFOP = Util.ToInt32(SAT.ObterValorTagCFeSAT(dadosVenda, "CFOP", null, true, nItem));
				itemNFCe.uCom = SAT.ObterValorTagCFeSAT(dadosVenda, "uCom", null, false, nItem);
				itemNFCe.qCom = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "qCom", null, true, nItem), nfi);
				itemNFCe.vUnCom = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "vUnCom", null, false, nItem), nfi);
				itemNFCe.vDesc = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "vDesc", null, true, nItem), nfi);
				itemNFCe.vOutro = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "vOutro", null, true, nItem), nfi);
				itemNFCe.indRegra = SAT.ObterValorTagCFeSAT(dadosVenda, "indRegra", null, false, nItem);

				// The list is rebuilt per item so observations do not carry over; a missing
				// xCampoDet attribute or xTextoDet element throws.
				ObsFiscoDetList = new List<dynamic>();
				foreach (var obsfisco in item.Descendants("obsFiscoDet"))
				{
					ObsFiscoDetList.Add(new
					{
						xCampoDet = obsfisco.Attribute("xCampoDet").Value,
						xTextoDet = obsfisco.Element("xTextoDet").Value
					});
				}
				itemNFCe.ObsFiscoDetList = ObsFiscoDetList;

				// The ICMS group is chosen by first match in the order ICMS00, ICMS40, ICMSSN102,
				// ICMSSN900; if none is present grupocst stays empty and is still passed as the
				// parent tag.
				grupocst = string.Empty;
				if (item.Descendants("ICMS00").FirstOrDefault() != null)
					grupocst = "ICMS00";
				else if (item.Descendants("ICMS40").FirstOrDefault() != null)
					grupocst = "ICMS40";
				else if (item.Descendants("ICMSSN102").FirstOrDefault() != null)
					grupocst = "ICMSSN102";
				else if (item.Descendants("ICMSSN900").FirstOrDefault() != null)
					grupocst = "ICMSSN900";

				// CSOSN is tried first and CST is read from the same group only when CSOSN comes
				// back as an empty string.
				itemNFCe.CST_CSOSN = SAT.ObterValorTagCFeSAT(dadosVenda, "CSOSN", grupocst, false, nItem);
				if (itemNFCe.CST_CSOSN == "")
					itemNFCe.CST_CSOSN = SAT.ObterValorTagCFeSAT(dadosVenda, "CST", grupocst, false, nItem);


				itemNFCe.orig = Util.ToInt32(SAT.ObterValorTagCFeSAT(dadosVenda, "Orig", grupocst, false, nItem));
				itemNFCe.pICMS = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "pICMS", grupocst, true, nItem), nfi);

				// PIS and COFINS groups are picked as matching pairs, for example PISQtde with
				// COFINSQtde, on the rule that both groups share a suffix.
				grupopis = string.Empty;
				grupocofins = string.Empty;
				if (item.Descendants("PISAliq").FirstOrDefault() != null)
				{
					grupopis = "PISAliq";
					grupocofins = "COFINSAliq";
				}
				else if (item.Descendants("PISQtde").FirstOrDefault() != null)
				{
					grupopis = "PISQtde";
					grupocofins = "COFINSQtde";
				}
				else if (item.Descendants("PISNT").FirstOrDefault() != null)
				{
					grupopis = "PISNT";
					grupocofins = "COFINSNT";
				}
				else if (item.Descendants("PISSN").FirstOrDefault() != null)
				{
					grupopis = "PISSN";
					grupocofins = "COFINSSN";
				}
				else if (item.Descendants("PISOutr").FirstOrDefault() != null)
				{
					grupopis = "PISOutr";
					grupocofins = "COFINSOutr";
				}

				itemNFCe.CST_PIS = SAT.ObterValorTagCFeSAT(dadosVenda, "CST", grupopis, false, nItem);
				itemNFCe.vBC_PIS = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "vBC", grupopis, true, nItem), nfi);
				itemNFCe.pPIS = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "pPIS", grupopis, true, nItem), nfi);
				itemNFCe.CST_COF = SAT.ObterValorTagCFeSAT(dadosVenda, "CST", grupocofins, false, nItem);
				itemNFCe.vBC_COF = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "vBC", grupocofins, true, nItem), nfi);
				itemNFCe.pCOFINS = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "pCOFINS", grupocofins, true, nItem), nfi);

				//ST
				if (item.Descendants("PISST").FirstOrDefault() != null)
				{
					// When PISST exists, the base and rate values read above are replaced by the
					// PISST and COFINSST ones, while CST_PIS and CST_COF keep the values read from
					// the earlier group.
					grupopis = "PISST";
					grupocofins = "COFINSST";
					itemNFCe.vBC_PIS = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "vBC", grupopis, true, nItem), nfi);
					itemNFCe.pPIS = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "pPIS", grupopis, true, nItem), nfi);
					itemNFCe.vBC_COF = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "vBC", grupocofins, true, nItem), nfi);
					itemNFCe.pCOFINS = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "pCOFINS", grupocofins, true, nItem), nfi);
				}

				//ISSQN
				if (item.Descendants("ISSQN").FirstOrDefault() != null)
				{
					// The ISSQN members are added only for items that have an ISSQN group, so
					// readers of items without it must not expect them.
					itemNFCe.vDeducao_ISSQN = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "vDeducISSQN", "ISSQN", true, nItem), nfi);
					itemNFCe.vAliq_ISSQN = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "vAliq", "ISSQN", true, nItem), nfi);
					itemNFCe.cMunFG = SAT.ObterValorTagCFeSAT(dadosVenda, "cMunFG", "ISSQN", true, nItem);
					itemNFCe.cListServ = SAT.ObterValorTagCFeSAT(dadosVenda, "cListServ", "ISSQN", false, nItem);
					itemNFCe.cServTribMun_ISSQN = SAT.ObterValorTagCFeSAT(dadosVenda, "cServTribMun", "ISSQN", false, nItem);
					itemNFCe.cNatOp_ISSQN = SAT.ObterValorTagCFeSAT(dadosVenda, "cNatOp", "ISSQN", true, nItem);
					itemNFCe.indIncentivo_ISSQN = SAT.ObterValorTagCFeSAT(dadosVenda, "indIncFisc", "ISSQN", true, nItem);
				}

				itemNFCe.vTotTrib = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "vItem12741", null, true, nItem), nfi);

				ItemNFCeList.Add(itemNFCe);
			}

			json.ItemNFCeList = ItemNFCeList;

			// Order-level discount and surcharge come from the subtotal tags, separate from each
			// item's vDesc and vOutro.
			json.vDesc = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "vDescSubtot", null, true, null), nfi);
			json.vOutro = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "vAcresSubtot", null, true, null), nfi);
			json.vTotTrib = Convert.ToDouble(SAT.ObterValorTagCFeSAT(dadosVenda, "vCFeLei12741", null, true, null), nfi);
			var pgtoEnumerable = xmlVendaSAT.Descendants("pgto");
			List<dynamic> PagNFCeList = new List<dynamic>();
			// Descendants on the pgto sequence collects MP entries under every pgto element; vMP
			// is kept as the raw string, unlike the other amounts, which are parsed to double.
			foreach (var MP in pgtoEnumerable.Descendants("MP"))
			{
				PagNFCeList.Add(new
				{
					cMP = MP.Element("cMP").Value,
					vMP = MP.Element("vMP").Value,
				});
			}
			json.PagNFCeList = PagNFCeList;
			json.infCpl = SAT.ObterValorTagCFeSAT(dadosVenda, "infCpl", null, true, null);

			return json;
		}
	}
}
