/*
 * MID-e client (019) against the MID-e Client stand-in (stubs/MIDeClient) on localhost:8089. The
 * calls follow Business (001 ComunicacaoMID): MIDeClient.Inicializar with the configured address,
 * then the sale's JSON sent by SolicitarAutorizacaoDocumentoFiscal as an NFC-e, whose RetornoMIDe
 * (key, status, protocol, return time, XML) Business copies onto the NFCe record.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.MID;
using System;
using System.Xml.Linq;
using Newtonsoft.Json;
using Xunit;

namespace Melnorel.RenlaZa.Tests.MID
{
    /// <summary>
    /// Because xUnit builds a new instance for every test, this constructor and Dispose run around
    /// each test. The address the unreachable-client test sets therefore does not carry over to the
    /// other tests.
    /// </summary>
    public class MIDeClientTestes : IDisposable
    {
        const string urlMIDe = "http://localhost:8089/";
        /// <summary>
        /// The server is bound to urlMIDe, and the constructor hands the same address to the
        /// client, so both sides use one port.
        /// </summary>
        readonly MIDeClient.ServidorMIDe servidor = new MIDeClient.ServidorMIDe(urlMIDe);

        public MIDeClientTestes()
        {
            servidor.Iniciar();
            // The client is pointed at the address the server was just started on, after Iniciar
            // has returned.
            Melnorel.RenlaZa.MID.MIDeClient.Inicializar(urlMIDe);
        }

        public void Dispose()
        {
            servidor.Parar();
        }

        /// <summary>
        /// Builds the JSON for one NFC-e with a single item and a single payment. Only the issuer
        /// CNPJ and the note number change between tests. The item comes to 30 × 5.89 = 176.70, and
        /// the payment is 200.00. dhEmi has second precision and a UTC offset.
        /// </summary>
        static string JsonNFCe(string cnpj, long numeroNota)
        {
            return JsonConvert.SerializeObject(new
            {
                tipoemissao = "1",
                devolvexml = true,
                Protocolo = Melnorel.RenlaZa.MID.MIDeClient.GerarProtocolo(1),
                numerocaixa = "1",
                CNPJ = cnpj,
                tpAmb = 2,
                serie = 1,
                nNF = numeroNota,
                dhEmi = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                ItemNFCeList = new[]
                {
                    new { nItem = 1, cProd = "1", xProd = "GASOLINA COMUM", NCM = "27101259", CFOP = 5656, uCom = "L", qCom = 30.0, vUnCom = 5.89, vDesc = 0.0, vOutro = 0.0 }
                },
                vDesc = 0.0,
                vOutro = 0.0,
                PagNFCeList = new[] { new { tPag = "01", vPag = "200.00" } }
            });
        }

        [Fact]
        public void SolicitarAutorizacaoNFCe_Autorizada()
        {
            // Random.Next(1, 999999) excludes the upper bound, so the number runs from 1 to 999998
            // and always fits the nine digits checked below.
            long numeroNota = new Random().Next(1, 999999);

            // msgErro becomes the failure text if the call returns false. A true return on its own
            // does not mean the note reached the client, which is why enviada is checked
            // separately.
            Assert.True(Melnorel.RenlaZa.MID.MIDeClient.SolicitarAutorizacaoDocumentoFiscal(out RetornoMIDe retornoMIDe, out _, out string msgErro,
                JsonNFCe("08723218000186", numeroNota), TiposDocumentoFiscal.NFCe, out bool enviada), msgErro);

            Assert.True(enviada);
            Assert.Equal("100", retornoMIDe.cStat);
            Assert.Matches(@"^\d{44}$", retornoMIDe.chNFe);
            // The key is checked by position: characters 6 to 19 carry the issuer CNPJ. Characters
            // 25 to 33 carry the note number padded to nine digits, so note 42 must appear as
            // 000000042.
            Assert.Equal("08723218000186", retornoMIDe.chNFe.Substring(6, 14));
            Assert.Equal("65", retornoMIDe.chNFe.Substring(20, 2));
            Assert.Equal(numeroNota.ToString("000000000"), retornoMIDe.chNFe.Substring(25, 9));
            Assert.False(string.IsNullOrWhiteSpace(retornoMIDe.nProt));
            Assert.NotEqual(DateTime.MinValue, retornoMIDe.dhRetorno);

            XNamespace nfe = "http://www.portalfiscal.inf.br/nfe";
            // Element returns null when a node is absent, so a reply without protNFe or infProt
            // ends in an exception rather than a failed Equal.
            XElement infProt = XDocument.Parse(retornoMIDe.Xml).Root.Element(nfe + "protNFe").Element(nfe + "infProt");
            Assert.Equal(retornoMIDe.chNFe, infProt.Element(nfe + "chNFe").Value);
            Assert.Equal(retornoMIDe.nProt, infProt.Element(nfe + "nProt").Value);
        }

        [Fact]
        public void SolicitarAutorizacaoNFCe_Rejeitada_SemChaveNemProtocolo()
        {
            // Check digits of the issuer's CNPJ are wrong: SEFAZ rejects the note.
            Assert.True(Melnorel.RenlaZa.MID.MIDeClient.SolicitarAutorizacaoDocumentoFiscal(out RetornoMIDe retornoMIDe, out _, out string msgErro,
                JsonNFCe("08723218000187", 10), TiposDocumentoFiscal.NFCe, out bool enviada), msgErro);

            Assert.True(enviada);
            // On a rejection only cStat and xMotivo are filled. The key and protocol stay null,
            // dhRetorno keeps DateTime.MinValue and Xml is empty rather than null.
            Assert.Equal("207", retornoMIDe.cStat);
            Assert.False(string.IsNullOrWhiteSpace(retornoMIDe.xMotivo));
            Assert.Null(retornoMIDe.chNFe);
            Assert.Null(retornoMIDe.nProt);
            Assert.Equal(DateTime.MinValue, retornoMIDe.dhRetorno);
            Assert.Equal(string.Empty, retornoMIDe.Xml);
        }

        [Fact]
        public void SolicitarAutorizacaoNFCe_MIDeAusente_FicaParaFilaNaoEnviadas()
        {
            // Nothing listens on this port: the client is unreachable.
            Melnorel.RenlaZa.MID.MIDeClient.Inicializar("http://localhost:1/");

            // No failure text is passed here. The call still returns true even though nothing was
            // sent, and it leaves the reply and msgErro null.
            Assert.True(Melnorel.RenlaZa.MID.MIDeClient.SolicitarAutorizacaoDocumentoFiscal(out RetornoMIDe retornoMIDe, out _, out string msgErro,
                JsonNFCe("08723218000186", 11), TiposDocumentoFiscal.NFCe, out bool enviada));

            Assert.False(enviada);
            Assert.Null(retornoMIDe);
            Assert.Null(msgErro);
        }
    }
}
