/*
 * Parses the cancellation XML and fills a dynamic object with the XML-return flag, a protocol
 * generated from the register number, that number as text, and the digits of the cancelled key.
 */
using Melnorel.RenlaZa.Data;
using System;
using System.Dynamic;
using System.Xml.Linq;

namespace Melnorel.RenlaZa.MID {
    public static partial class MIDeClient {
        private static dynamic xmlCancelamentoSATParaJsonMIDe(string dadosCancelamento) {
            dynamic objCancelamento = new ExpandoObject();

            XDocument doc = XDocument.Parse(dadosCancelamento);

            string numeroCaixa = Util.ObterValorTagCFeSAT(dadosCancelamento, "numeroCaixa");

            objCancelamento.devolvexml = true;
            objCancelamento.Protocolo = GerarProtocolo(Util.ToInt32(numeroCaixa));
            objCancelamento.numerocaixa = numeroCaixa;
            // If the root is not CFeCanc, or infCFe or chCanc is absent, this chain throws
            // NullReferenceException.
            objCancelamento.chNFe = Util.ObterApenasNumeros(doc.Element("CFeCanc").Element("infCFe").Attribute("chCanc").Value);
            return objCancelamento;
        }
    }
}
