/*
 * Stand-in for the MID-e Client, the local HTTP service that part 019 (Melnorel.RenlaZa.MID.MIDeClient)
 * calls to have NFC-e authorised by SEFAZ. It answers the NFC-e endpoints from each request and
 * keeps the notes it authorised:
 *   POST NFCe/Autoriza   builds the access key (cUF + AAMM of dhEmi + CNPJ + model 65 + série + nNF +
 *                        tpEmis + random cNF + check digit), the protocol number, the nfeProc XML
 *                        (items, totals and payments from the request; XmlCompactado = gzip+Base64)
 *                        and answers cStat 100; it refuses (cStat 2xx/8xx, no protocol) an emitter
 *                        CNPJ whose check digits fail, a note without items or number, payments below
 *                        the total and a number already authorised for that CNPJ and série.
 *   POST NFCe/Consulta   answers the stored result by protocolo or by CNPJ + série + nNF (217 if none).
 *   POST NFCe/Cancela    registers the cancellation event of an authorised key (135), 217/573 otherwise.
 *   POST NFCe/Inutiliza  voids a number range not used (102), 241 otherwise.
 * The SAT (SAT/...) and integrator (Integrador/..., Client/..., Mid/...) endpoints are not stood in: they
 * answer 404, which MIDeClient handles as a communication failure.
 * The state (cUF) comes from the request's cUF, else from the environment variable MIDE_CUF, else 35.
 *   mono MIDeClient.exe [prefixo]     (default http://localhost:8089/; runs until the process ends)
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MIDeClient
{
    public class ServidorMIDe
    {
        static readonly XNamespace nfe = "http://www.portalfiscal.inf.br/nfe";
        readonly HttpListener listener = new HttpListener();
        readonly Random aleatorio = new Random();
        /// <summary>
        /// This stub holds authorised notes, cancellations and voided numbers only in memory, so a
        /// restart forgets them and the same number can be authorised again. SEFAZ keeps them in
        /// its base.
        /// </summary>
        readonly Dictionary<string, JObject> notasPorChave = new Dictionary<string, JObject>();
        readonly Dictionary<string, string> chavePorNumero = new Dictionary<string, string>();
        readonly Dictionary<string, string> chavePorProtocolo = new Dictionary<string, string>();
        readonly HashSet<string> canceladas = new HashSet<string>();
        readonly HashSet<string> inutilizados = new HashSet<string>();
        long sequenciaProtocolo;
        Thread thread;

        public ServidorMIDe(string prefixo)
        {
            listener.Prefixes.Add(prefixo);
        }

        public void Iniciar()
        {
            listener.Start();
            thread = new Thread(atender) { IsBackground = true };
            thread.Start();
        }

        public void Parar()
        {
            listener.Stop();
            listener.Close();
        }

        void atender()
        {
            while (listener.IsListening)
            {
                HttpListenerContext contexto;
                try { contexto = listener.GetContext(); }
                catch { return; }
                try
                {
                    string corpo;
                    using (var leitor = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                        corpo = leitor.ReadToEnd();
                    JObject requisicao = string.IsNullOrWhiteSpace(corpo) ? new JObject() : JObject.Parse(corpo);
                    JObject resposta;
                    lock (this)
                        resposta = responder(contexto.Request.Url.AbsolutePath.Trim('/'), requisicao);
                    contexto.Response.StatusCode = resposta == null ? 404 : 200;
                    byte[] saida = Encoding.UTF8.GetBytes(resposta == null ? "" : resposta.ToString(Formatting.None));
                    contexto.Response.ContentType = "application/json; charset=utf-8";
                    contexto.Response.OutputStream.Write(saida, 0, saida.Length);
                }
                catch (Exception ex)
                {
                    contexto.Response.StatusCode = 500;
                    byte[] saida = Encoding.UTF8.GetBytes(ex.Message);
                    contexto.Response.OutputStream.Write(saida, 0, saida.Length);
                }
                contexto.Response.Close();
            }
        }

        JObject responder(string rota, JObject req)
        {
            switch (rota)
            {
                case "NFCe/Autoriza": return autorizar(req);
                case "NFCe/Consulta": return consultar(req);
                case "NFCe/Cancela": return cancelar(req);
                case "NFCe/Inutiliza": return inutilizar(req);
                default: return null;
            }
        }

        // Fields without a value are left out of the reply (the client reads a missing member as null).
        static JObject recusa(string cStat, string xMotivo, string chNFe = null)
        {
            var resposta = new JObject { ["cStat"] = cStat, ["xMotivo"] = xMotivo };
            if (chNFe != null) resposta["chNFe"] = chNFe;
            return resposta;
        }

        static string texto(JToken t) => t == null || t.Type == JTokenType.Null ? "" : t.ToString().Trim();
        static double numero(JToken t) => double.TryParse(texto(t).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        static string valor(double v) => Math.Round(v, 2).ToString("0.00", CultureInfo.InvariantCulture);
        static string apenasNumeros(string s) => new string(s.Where(char.IsDigit).ToArray());

        static bool cnpjValido(string cnpj)
        {
            if (cnpj.Length != 14 || cnpj.Distinct().Count() == 1) return false;
            int[] pesos = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
            for (int n = 12; n <= 13; n++)
            {
                int soma = 0;
                for (int i = 0; i < n; i++) soma += (cnpj[i] - '0') * pesos[i + 13 - n];
                int dv = soma % 11 < 2 ? 0 : 11 - soma % 11;
                if (cnpj[n] - '0' != dv) return false;
            }
            return true;
        }

        static int digitoModulo11(string s)
        {
            int soma = 0, peso = 2;
            for (int i = s.Length - 1; i >= 0; i--)
            {
                soma += (s[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            return soma % 11 < 2 ? 0 : 11 - soma % 11;
        }

        string protocolo(string cUF, DateTimeOffset data) => "1" + cUF + data.ToString("yy") + (++sequenciaProtocolo).ToString("0000000000");

        static string compactar(string xml)
        {
            var ms = new MemoryStream();
            using (var zip = new GZipStream(ms, CompressionMode.Compress, true))
            {
                byte[] b = Encoding.UTF8.GetBytes(xml);
                zip.Write(b, 0, b.Length);
            }
            return Convert.ToBase64String(ms.ToArray());
        }

        JObject autorizar(JObject req)
        {
            string cnpj = apenasNumeros(texto(req["CNPJ"]));
            var itens = req["ItemNFCeList"] as JArray ?? new JArray();
            long nNF = (long)numero(req["nNF"]);
            int serie = (int)numero(req["serie"]);
            if (!cnpjValido(cnpj))
                return recusa("207", "Rejeição: CNPJ do emitente inválido");
            if (itens.Count == 0 || nNF <= 0)
                return recusa("225", "Rejeição: Falha no Schema XML da NFe (sem itens ou sem número)");
            string numeroNota = cnpj + "/" + serie + "/" + nNF;
            // A number already voided by NFCe/Inutiliza is refused here with 204, the duplicate
            // code. SEFAZ answers a voided number with its own code, 206 (NF-e já está
            // inutilizada).
            if (chavePorNumero.ContainsKey(numeroNota) || inutilizados.Contains(numeroNota))
                return recusa("204", "Rejeição: Duplicidade de NF-e", chavePorNumero.TryGetValue(numeroNota, out var chaveExistente) ? chaveExistente : null);

            string cUF = texto(req["cUF"]);
            if (cUF.Length != 2) cUF = Environment.GetEnvironmentVariable("MIDE_CUF") ?? "35";
            DateTimeOffset dhEmi = DateTimeOffset.TryParse(texto(req["dhEmi"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTimeOffset.Now;
            string tpEmis = texto(req["tipoemissao"]) == "9" ? "9" : "1";
            string tpAmb = texto(req["tpAmb"]) == "1" ? "1" : "2";

            var dets = new List<XElement>();
            double vProdTotal = 0, vDescTotal = numero(req["vDesc"]), vOutroTotal = numero(req["vOutro"]);
            int nItem = 0;
            foreach (JToken item in itens)
            {
                double vProd = Math.Round(numero(item["qCom"]) * numero(item["vUnCom"]), 2);
                vProdTotal += vProd;
                vDescTotal += numero(item["vDesc"]);
                vOutroTotal += numero(item["vOutro"]);
                dets.Add(new XElement(nfe + "det", new XAttribute("nItem", ++nItem),
                    new XElement(nfe + "prod",
                        new XElement(nfe + "cProd", texto(item["cProd"])), new XElement(nfe + "cEAN", texto(item["cEAN"])),
                        new XElement(nfe + "xProd", texto(item["xProd"])), new XElement(nfe + "NCM", texto(item["NCM"])),
                        new XElement(nfe + "CFOP", texto(item["CFOP"])), new XElement(nfe + "uCom", texto(item["uCom"])),
                        new XElement(nfe + "qCom", numero(item["qCom"]).ToString("0.0000", CultureInfo.InvariantCulture)),
                        new XElement(nfe + "vUnCom", numero(item["vUnCom"]).ToString("0.00########", CultureInfo.InvariantCulture)),
                        new XElement(nfe + "vProd", valor(vProd)),
                        numero(item["vDesc"]) > 0 ? new XElement(nfe + "vDesc", valor(numero(item["vDesc"]))) : null,
                        numero(item["vOutro"]) > 0 ? new XElement(nfe + "vOutro", valor(numero(item["vOutro"]))) : null,
                        new XElement(nfe + "indTot", 1))));
            }
            double vNF = Math.Round(vProdTotal - vDescTotal + vOutroTotal, 2);
            var pagamentos = (req["PagNFCeList"] as JArray ?? new JArray()).ToList();
            double vPagTotal = pagamentos.Sum(p => numero(p["vPag"]));
            if (Math.Round(vPagTotal, 2) < vNF)
                return recusa("865", "Rejeição: Total dos pagamentos menor que o total da nota");

            string cNF;
            do cNF = aleatorio.Next(0, 100000000).ToString("00000000"); while (cNF == nNF.ToString("00000000"));
            string semDV = cUF + dhEmi.ToString("yyMM") + cnpj + "65" + serie.ToString("000") + nNF.ToString("000000000") + tpEmis + cNF;
            string chave = semDV + digitoModulo11(semDV);
            DateTimeOffset dhRecbto = DateTimeOffset.Now;
            string nProt = protocolo(cUF, dhRecbto);

            string idCons = apenasNumeros(texto(req["IDCons"]));
            var infNFe = new XElement(nfe + "infNFe", new XAttribute("Id", "NFe" + chave), new XAttribute("versao", "4.00"),
                new XElement(nfe + "ide",
                    new XElement(nfe + "cUF", cUF), new XElement(nfe + "cNF", cNF), new XElement(nfe + "natOp", "VENDA"),
                    new XElement(nfe + "mod", 65), new XElement(nfe + "serie", serie), new XElement(nfe + "nNF", nNF),
                    new XElement(nfe + "dhEmi", dhEmi.ToString("yyyy-MM-ddTHH:mm:sszzz")), new XElement(nfe + "tpNF", 1),
                    new XElement(nfe + "tpImp", 4), new XElement(nfe + "tpEmis", tpEmis), new XElement(nfe + "cDV", chave.Substring(43)),
                    new XElement(nfe + "tpAmb", tpAmb), new XElement(nfe + "finNFe", 1), new XElement(nfe + "indFinal", 1),
                    new XElement(nfe + "indPres", 1), new XElement(nfe + "procEmi", 0)),
                new XElement(nfe + "emit", new XElement(nfe + "CNPJ", cnpj)),
                idCons.Length == 0 ? null : new XElement(nfe + "dest", new XElement(nfe + (idCons.Length == 11 ? "CPF" : "CNPJ"), idCons),
                    texto(req["xNome"]).Length == 0 ? null : new XElement(nfe + "xNome", texto(req["xNome"]))),
                dets,
                new XElement(nfe + "total", new XElement(nfe + "ICMSTot",
                    new XElement(nfe + "vProd", valor(vProdTotal)), new XElement(nfe + "vDesc", valor(vDescTotal)),
                    new XElement(nfe + "vOutro", valor(vOutroTotal)), new XElement(nfe + "vNF", valor(vNF)),
                    new XElement(nfe + "vTotTrib", valor(numero(req["vTotTrib"]))))),
                new XElement(nfe + "pag",
                    pagamentos.Select(p => new XElement(nfe + "detPag", new XElement(nfe + "tPag", texto(p["tPag"])), new XElement(nfe + "vPag", valor(numero(p["vPag"]))))),
                    new XElement(nfe + "vTroco", valor(vPagTotal - vNF))),
                texto(req["infCpl"]).Length == 0 ? null : new XElement(nfe + "infAdic", new XElement(nfe + "infCpl", texto(req["infCpl"]))));
            string digVal;
            // Here digVal is the SHA-1 of infNFe as serialised, and the note carries no Signature
            // element. In an authorised NF-e the note is signed, and digVal is the DigestValue of
            // that XML signature.
            using (var sha1 = SHA1.Create())
                digVal = Convert.ToBase64String(sha1.ComputeHash(Encoding.UTF8.GetBytes(infNFe.ToString(SaveOptions.DisableFormatting))));
            var nfeProc = new XElement(nfe + "nfeProc", new XAttribute("versao", "4.00"),
                new XElement(nfe + "NFe", infNFe),
                new XElement(nfe + "protNFe", new XAttribute("versao", "4.00"), new XElement(nfe + "infProt",
                    new XElement(nfe + "tpAmb", tpAmb), new XElement(nfe + "verAplic", "MIDe-standin"), new XElement(nfe + "chNFe", chave),
                    new XElement(nfe + "dhRecbto", dhRecbto.ToString("yyyy-MM-ddTHH:mm:sszzz")), new XElement(nfe + "nProt", nProt),
                    new XElement(nfe + "digVal", digVal), new XElement(nfe + "cStat", 100),
                    new XElement(nfe + "xMotivo", "Autorizado o uso da NF-e"))));

            var resposta = new JObject
            {
                ["chNFe"] = chave, ["cStat"] = "100", ["xMotivo"] = "Autorizado o uso da NF-e", ["nProt"] = nProt,
                ["dhRetorno"] = dhRecbto.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                ["XmlCompactado"] = compactar("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + nfeProc.ToString(SaveOptions.DisableFormatting)),
                ["Central_Contingencia"] = false, ["ExigeIdentificacaoDestinatarioContingencia"] = false
            };
            notasPorChave[chave] = resposta;
            chavePorNumero[numeroNota] = chave;
            if (texto(req["Protocolo"]).Length > 0) chavePorProtocolo[texto(req["Protocolo"])] = chave;
            return resposta;
        }

        JObject consultar(JObject req)
        {
            string chave = null;
            if (!chavePorProtocolo.TryGetValue(texto(req["protocolo"]), out chave))
                chavePorNumero.TryGetValue(apenasNumeros(texto(req["CNPJ"])) + "/" + (int)numero(req["serie"]) + "/" + (long)numero(req["nNF"]), out chave);
            if (chave == null)
                return recusa("217", "Rejeição: NF-e não consta na base de dados da SEFAZ");
            var resposta = (JObject)notasPorChave[chave].DeepClone();
            if (canceladas.Contains(chave))
            {
                resposta["cStat"] = "101";
                resposta["xMotivo"] = "Cancelamento de NF-e homologado";
            }
            if (!(req["DevolveXml"]?.Type == JTokenType.Boolean && (bool)req["DevolveXml"]))
                resposta.Remove("XmlCompactado");
            return resposta;
        }

        JObject cancelar(JObject req)
        {
            string chave = apenasNumeros(texto(req["chNFe"]));
            if (!notasPorChave.ContainsKey(chave))
                return recusa("217", "Rejeição: NF-e não consta na base de dados da SEFAZ", chave);
            if (canceladas.Contains(chave))
                return recusa("573", "Rejeição: Duplicidade de evento", chave);
            if (apenasNumeros(texto(req["CNPJ"])) != chave.Substring(6, 14))
                return recusa("489", "Rejeição: CNPJ informado inválido (difere do emitente da NF-e)", chave);
            canceladas.Add(chave);
            DateTimeOffset dhRegEvento = DateTimeOffset.Now;
            string nProt = protocolo(chave.Substring(0, 2), dhRegEvento);
            // The event XML wraps only retEvento, whereas a SEFAZ procEventoNFe also holds the
            // signed evento that was sent.
            var evento = new XElement(nfe + "procEventoNFe", new XAttribute("versao", "1.00"),
                new XElement(nfe + "retEvento", new XAttribute("versao", "1.00"), new XElement(nfe + "infEvento",
                    new XElement(nfe + "tpAmb", texto(req["tpAmb"])), new XElement(nfe + "cStat", 135),
                    new XElement(nfe + "xMotivo", "Evento registrado e vinculado a NF-e"), new XElement(nfe + "chNFe", chave),
                    new XElement(nfe + "tpEvento", texto(req["tpEvento"])), new XElement(nfe + "xEvento", "Cancelamento"),
                    new XElement(nfe + "dhRegEvento", dhRegEvento.ToString("yyyy-MM-ddTHH:mm:sszzz")), new XElement(nfe + "nProt", nProt))));
            var resposta = new JObject
            {
                ["chNFe"] = chave, ["cStat"] = "135", ["xMotivo"] = "Evento registrado e vinculado a NF-e", ["nProt"] = nProt,
                ["dhRetorno"] = dhRegEvento.ToString("yyyy-MM-ddTHH:mm:sszzz")
            };
            if (req["DevolveXml"]?.Type == JTokenType.Boolean && (bool)req["DevolveXml"])
                resposta["XmlCompactado"] = compactar(evento.ToString(SaveOptions.DisableFormatting));
            return resposta;
        }

        JObject inutilizar(JObject req)
        {
            string cnpj = apenasNumeros(texto(req["CNPJ"]));
            int serie = (int)numero(req["serie"]);
            long ini = (long)numero(req["nNFIni"]), fim = (long)numero(req["nNFFin"]);
            if (!cnpjValido(cnpj))
                return recusa("207", "Rejeição: CNPJ do emitente inválido");
            if (ini <= 0 || fim < ini)
                return recusa("225", "Rejeição: Falha no Schema XML (faixa de numeração inválida)");
            for (long n = ini; n <= fim; n++)
                if (chavePorNumero.ContainsKey(cnpj + "/" + serie + "/" + n) || inutilizados.Contains(cnpj + "/" + serie + "/" + n))
                    return recusa("241", "Rejeição: Um número da faixa já foi utilizado");
            for (long n = ini; n <= fim; n++)
                inutilizados.Add(cnpj + "/" + serie + "/" + n);
            string cUF = Environment.GetEnvironmentVariable("MIDE_CUF") ?? "35";
            DateTimeOffset agora = DateTimeOffset.Now;
            return new JObject
            {
                ["cStat"] = "102", ["xMotivo"] = "Inutilização de número homologado",
                ["nProt"] = protocolo(cUF, agora), ["dhRetorno"] = agora.ToString("yyyy-MM-ddTHH:mm:sszzz")
            };
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8089/";
            new ServidorMIDe(prefixo).Iniciar();
            Console.WriteLine("MID-e Client (stand-in) em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
