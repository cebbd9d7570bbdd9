/*
 * Stand-in for the Dotz loyalty web services (SOAP 1.1, namespace http://bws.dotz.com.br/) the till's
 * Dotz programme calls (001 ProgramaFidelidadeDotz) when it sends a period's points:
 *   POST <prefixo>SessionManager.asmx  PartnerLogin (LoginName, EncryptedPassword, ApplicationCode): for a
 *                                      partner of parceiros.cfg with that password, ResultSuccess and a new
 *                                      session token; a SOAP fault otherwise
 *   POST <prefixo>EarnManager.asmx     CreditTransactionListEntry (ListCredits, sessionToken): with a token it
 *                                      gave, each credit's points are added to the customer's balance (card
 *                                      number or CPF/CNPJ) and the credit is written, one line each, to
 *                                      creditos.txt; ResultSuccess; a SOAP fault for an unknown session or a
 *                                      credit of another partner
 * Its data is the folder named by RENLAZA_DOTZ (default /var/lib/renlaza/dotz): parceiros.cfg, one partner a
 * line (LoginName=password;PartnerId), read at each request; creditos.txt (customer;partner;location;
 * ticket;offer;value;points;balance) and saldos.cfg (customer=points), kept by it.
 *   mono Dotz.exe [prefixo]     (default http://localhost:8106/dotz/)
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Dotz
{
    public class ServidorDotz
    {
        static readonly XNamespace ns = "http://bws.dotz.com.br/";
        static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        readonly HttpListener listener = new HttpListener();
        readonly string pasta;
        // Session token -> PartnerId.
        readonly Dictionary<Guid, int> sessoes = new Dictionary<Guid, int>();

        public ServidorDotz(string prefixo, string pasta = null)
        {
            listener.Prefixes.Add(prefixo);
            this.pasta = pasta ?? Environment.GetEnvironmentVariable("RENLAZA_DOTZ") ?? "/var/lib/renlaza/dotz";
        }

        public void Iniciar()
        {
            Directory.CreateDirectory(pasta);
            listener.Start();
            new Thread(atender) { IsBackground = true }.Start();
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
                XElement resposta;
                bool falha = false;
                lock (this)
                {
                    try
                    {
                        XElement pedido = XDocument.Load(contexto.Request.InputStream).Root.Element(soap + "Body").Elements().First();
                        resposta = pedido.Name == ns + "PartnerLogin" ? login(pedido)
                            : pedido.Name == ns + "CreditTransactionListEntry" ? creditar(pedido)
                            : throw new InvalidOperationException("Operação desconhecida: " + pedido.Name.LocalName);
                    }
                    catch (Exception ex)
                    {
                        falha = true;
                        resposta = new XElement(soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", ex.Message));
                    }
                }
                byte[] bytes = Encoding.UTF8.GetBytes(new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap), new XElement(soap + "Body", resposta))).ToString());
                contexto.Response.StatusCode = falha ? 500 : 200;
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        Dictionary<string, string> ler(string arquivo)
        {
            string caminho = Path.Combine(pasta, arquivo);
            return !File.Exists(caminho) ? new Dictionary<string, string>()
                : File.ReadAllLines(caminho).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
        }

        static XElement resultado(string operacao, params object[] conteudo) =>
            new XElement(ns + (operacao + "Response"), new XElement(ns + (operacao + "Result"),
                new XElement(ns + "Result", new XElement(ns + "ResultCode", "ResultSuccess"), new XElement(ns + "ResultMessage", "OK")), conteudo));

        XElement login(XElement pedido)
        {
            XElement parceiro = pedido.Element(ns + "PartnerInformation");
            string nome = (string)parceiro?.Element(ns + "LoginName") ?? string.Empty;
            if (!ler("parceiros.cfg").TryGetValue(nome, out string dados) || dados.Split(';')[0] != (string)parceiro.Element(ns + "EncryptedPassword"))
                throw new UnauthorizedAccessException("Parceiro ou senha inválidos");
            Guid sessao = Guid.NewGuid();
            sessoes[sessao] = int.Parse(dados.Split(';')[1]);
            return resultado("PartnerLogin", new XElement(ns + "SessionContext", new XElement(ns + "SessionToken", sessao)));
        }

        XElement creditar(XElement pedido)
        {
            if (!Guid.TryParse((string)pedido.Element(ns + "sessionToken"), out Guid sessao) || !sessoes.TryGetValue(sessao, out int parceiro))
                throw new UnauthorizedAccessException("Sessão inválida");
            var creditos = pedido.Element(ns + "CreditInformation")?.Element(ns + "ListCredits")?.Elements(ns + "CreditTransactionRequest").ToList() ?? new List<XElement>();
            if (creditos.Any(c => (int)c.Element(ns + "PartnerId") != parceiro))
                throw new InvalidOperationException("Crédito de outro parceiro");
            var saldos = ler("saldos.cfg");
            var linhas = new List<string>();
            foreach (XElement c in creditos)
            {
                string cliente = (string)c.Element(ns + "CustomerCardNumber") ?? (string)c.Element(ns + "CustomerDocument");
                int pontos = (int)c.Element(ns + "Points");
                saldos.TryGetValue(cliente, out string saldo);
                saldos[cliente] = ((saldo == null ? 0 : int.Parse(saldo)) + pontos).ToString();
                linhas.Add(string.Join(";", cliente, parceiro, (string)c.Element(ns + "LocationId"), (string)c.Element(ns + "TicketId"),
                    (string)c.Element(ns + "OfferId"), decimal.Parse((string)c.Element(ns + "PurchaseValue"), CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture), pontos, saldos[cliente]));
            }
            File.AppendAllLines(Path.Combine(pasta, "creditos.txt"), linhas);
            File.WriteAllLines(Path.Combine(pasta, "saldos.cfg"), saldos.Select(s => s.Key + "=" + s.Value));
            return resultado("CreditTransactionListEntry");
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8106/dotz/";
            new ServidorDotz(prefixo).Iniciar();
            Console.WriteLine("Dotz (stand-in) em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
