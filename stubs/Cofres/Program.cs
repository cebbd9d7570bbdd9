/*
 * Stand-in for the safe deposits web service (SOAP 1.1, namespace http://wwws.brinks.com.br/cwc)
 * that the till asks for the deposits made in its smart safes (001 DepositoCofre, client
 * WebServiceCofresBrinks.Service, at the address of the setting
 * Melnorel_RenlaZa_Business_WebServiceCofresBrinks_Service). It answers the two operations the till calls:
 *   listarDepositosNaoEnviadosCofre(strNumeroSerial, strDataIni, strDataFim, strUsuario, strSenha):
 *     the safe's deposits of those days (dd/MM/yyyy) not yet confirmed, as
 *     <Depositos ID_TRANSACAO=".."><Deposito><NOME_FUNC/><NUM_RECIBO/>...</Deposito>...</Depositos>,
 *     the transaction naming that set of deposits; <Retorno><CODIGO>0</CODIGO><MENSAGEM/></Retorno>
 *     for an unknown user or none to send
 *   ConfirmarRecebimentoDepositos(strID_TRANSACAO, strUsuario, strSenha): marks the transaction's
 *     deposits sent; <Retorno><CODIGO>1|0</CODIGO><MENSAGEM/></Retorno>
 * The answer is the one element inside the result element (the client hands that element to the till).
 * Its data is the folder named by RENLAZA_COFRES (default /var/lib/renlaza/cofres), read at each
 * request: usuarios.cfg, one user a line (user=password); depositos.txt, one deposit a line
 * (serial;receipt;employee;value;shift;type;dd/MM/yyyy;HH:mm:ss;envelope id;reader id); and
 * enviados.txt, where each confirmed deposit is written (serial;receipt).
 *   mono Cofres.exe [prefixo]     (default http://localhost:8117/LatamWsCompusafeReceive/)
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

namespace Cofres
{
    public class ServidorCofres
    {
        static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace cwc = "http://wwws.brinks.com.br/cwc";
        readonly HttpListener listener = new HttpListener();
        readonly string pasta;
        // Transaction id -> the deposits (serial;receipt) it listed.
        readonly Dictionary<string, List<string>> transacoes = new Dictionary<string, List<string>>();

        public ServidorCofres(string prefixo, string pasta = null)
        {
            listener.Prefixes.Add(prefixo);
            this.pasta = pasta ?? Environment.GetEnvironmentVariable("RENLAZA_COFRES") ?? "/var/lib/renlaza/cofres";
        }

        public void Iniciar()
        {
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
                int status = 200;
                XElement resposta;
                try
                {
                    XElement operacao = XDocument.Load(contexto.Request.InputStream).Root.Element(soap + "Body").Elements().First();
                    Func<string, string> parametro = nome => (string)operacao.Element(cwc + nome) ?? string.Empty;
                    XElement resultado;
                    lock (this)
                    {
                        bool autorizado = lerLinhas("usuarios.cfg").Any(l => l == parametro("strUsuario") + "=" + parametro("strSenha"));
                        if (!autorizado)
                            resultado = retorno(0, "Usuário ou senha inválidos");
                        else if (operacao.Name.LocalName == "listarDepositosNaoEnviadosCofre")
                            resultado = listarDepositos(parametro("strNumeroSerial"), parametro("strDataIni"), parametro("strDataFim"));
                        else if (operacao.Name.LocalName == "ConfirmarRecebimentoDepositos")
                            resultado = confirmar(parametro("strID_TRANSACAO"));
                        else
                            throw new InvalidOperationException("Operação desconhecida: " + operacao.Name.LocalName);
                    }
                    resposta = new XElement(cwc + (operacao.Name.LocalName + "Response"), new XElement(cwc + (operacao.Name.LocalName + "Result"), resultado));
                }
                catch (Exception ex)
                {
                    status = 500;
                    resposta = new XElement(soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", ex.Message));
                }
                byte[] bytes = Encoding.UTF8.GetBytes(new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap), new XElement(soap + "Body", resposta))).ToString(SaveOptions.DisableFormatting));
                contexto.Response.StatusCode = status;
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        static XElement retorno(int codigo, string mensagem) => new XElement("Retorno", new XElement("CODIGO", codigo), new XElement("MENSAGEM", mensagem));

        XElement listarDepositos(string serial, string dataIni, string dataFim)
        {
            DateTime inicio = DateTime.ParseExact(dataIni, "dd/MM/yyyy", CultureInfo.InvariantCulture);
            DateTime fim = DateTime.ParseExact(dataFim, "dd/MM/yyyy", CultureInfo.InvariantCulture);
            var enviados = new HashSet<string>(lerLinhas("enviados.txt"));
            var depositos = lerLinhas("depositos.txt").Select(l => l.Split(';')).Where(d => d.Length >= 10
                && string.Equals(d[0].Trim(), serial.Trim(), StringComparison.OrdinalIgnoreCase)
                && !enviados.Contains(d[0] + ";" + d[1])).ToList();
            depositos = depositos.Where(d =>
            {
                DateTime dia = DateTime.ParseExact(d[6], "dd/MM/yyyy", CultureInfo.InvariantCulture);
                return dia >= inicio && dia <= fim;
            }).ToList();
            if (depositos.Count == 0)
                return retorno(0, "Nenhum depósito a enviar");
            string id = (transacoes.Count + 1).ToString();
            transacoes[id] = depositos.Select(d => d[0] + ";" + d[1]).ToList();
            return new XElement("Depositos", new XAttribute("ID_TRANSACAO", id), depositos.Select(d => new XElement("Deposito",
                new XElement("NUMEROSERIAL", d[0]), new XElement("NUM_RECIBO", d[1]), new XElement("NOME_FUNC", d[2]), new XElement("VALOR", d[3]),
                new XElement("DES_CODGEN1", d[4]), new XElement("TIPO_DEPOSITO", d[5]), new XElement("DATA_DEPOSITO", d[6]), new XElement("HORA_DEPOSITO", d[7]),
                new XElement("ID_DEPOSITO_ENVELOPE", d[8]), new XElement("ID_DEPOSITO_LEITORA", d[9]))));
        }

        XElement confirmar(string id)
        {
            if (!transacoes.TryGetValue(id, out List<string> depositos))
                return retorno(0, "Transação " + id + " desconhecida");
            File.AppendAllLines(Path.Combine(pasta, "enviados.txt"), depositos);
            transacoes.Remove(id);
            return retorno(1, "Recebimento confirmado");
        }

        List<string> lerLinhas(string arquivo)
        {
            string caminho = Path.Combine(pasta, arquivo);
            return File.Exists(caminho) ? File.ReadAllLines(caminho).Select(l => l.Trim()).Where(l => l.Length > 0).ToList() : new List<string>();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8117/LatamWsCompusafeReceive/";
            new ServidorCofres(prefixo).Iniciar();
            Console.WriteLine("Cofres (stand-in) em " + prefixo + "Service.asmx");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
