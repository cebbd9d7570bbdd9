/*
 * Stand-in for the promotions web service (SOAP 1.1, wsEnviarDados, namespace http://tempuri.org/)
 * that the till asks for the promotion's minimum sale value when its window opens and to which it
 * sends each sale taking part (001 Promocao, client WebServiceMDAPromocoes.wsEnviarDadosSoapClient,
 * at the address of profile UrlWebServicePromocoes). Each operation takes and gives one XML text:
 *   ObterConfiguracoes(<xml><cod_posto/></xml>): <xml><sit>OK</sit><valor_min_venda/></xml> for a
 *     station that takes part, else <xml><sit>ERRO</sit><men/></xml>
 *   EnviarVenda(<xml><cod_posto/><coo/><valor_cupom/><frentista/></xml>): the sale's entry number
 *     and the lines the till prints (<LINHA1>NORMAL ...</LINHA1>, NEGRITO, EMBRANCO); ERRO with
 *     "... não pode ser menor que ..." below the minimum, "... data/hora fim foi em ..." after the end
 * Its data is the folder named by RENLAZA_PROMOCOES (default /var/lib/renlaza/promocoes), read at
 * each request: postos.cfg, one station a line (cod_posto=minimum sale value;end dd/MM/yyyy
 * HH:mm:ss;promotion title); each sale entered is written to vendas.txt
 * (number;cod_posto;coo;value;attendant).
 *   mono Promocoes.exe [prefixo]     (default http://localhost:8118/promocoes/)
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

namespace Promocoes
{
    public class ServidorPromocoes
    {
        static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace tempuri = "http://tempuri.org/";
        readonly HttpListener listener = new HttpListener();
        readonly string pasta;

        public ServidorPromocoes(string prefixo, string pasta = null)
        {
            listener.Prefixes.Add(prefixo);
            this.pasta = pasta ?? Environment.GetEnvironmentVariable("RENLAZA_PROMOCOES") ?? "/var/lib/renlaza/promocoes";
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
                    XElement pedido = XElement.Parse((string)operacao.Element(tempuri + "xml"));
                    string resultado;
                    lock (this)
                    {
                        if (operacao.Name.LocalName == "ObterConfiguracoes")
                            resultado = obterConfiguracoes(pedido);
                        else if (operacao.Name.LocalName == "EnviarVenda")
                            resultado = enviarVenda(pedido);
                        else
                            throw new InvalidOperationException("Operação desconhecida: " + operacao.Name.LocalName);
                    }
                    resposta = new XElement(tempuri + (operacao.Name.LocalName + "Response"), new XElement(tempuri + (operacao.Name.LocalName + "Result"), resultado));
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

        static string erro(string mensagem) => new XElement("xml", new XElement("sit", "ERRO"), new XElement("men", mensagem)).ToString(SaveOptions.DisableFormatting);

        // The station's promotion: minimum value, end, title; null when it takes no part.
        string[] promocao(XElement pedido)
        {
            string linha = lerLinhas("postos.cfg").FirstOrDefault(l => l.Split('=')[0].Trim() == ((string)pedido.Element("cod_posto") ?? string.Empty).Trim());
            return linha?.Substring(linha.IndexOf('=') + 1).Split(';');
        }

        static double valor(string texto) => double.Parse(texto.Trim().Replace(',', '.'), CultureInfo.InvariantCulture);

        string obterConfiguracoes(XElement pedido)
        {
            string[] dados = promocao(pedido);
            if (dados == null)
                return erro("Posto não participa de nenhuma promoção");
            return new XElement("xml", new XElement("sit", "OK"), new XElement("valor_min_venda", valor(dados[0]).ToString("0.00", CultureInfo.InvariantCulture))).ToString(SaveOptions.DisableFormatting);
        }

        string enviarVenda(XElement pedido)
        {
            string[] dados = promocao(pedido);
            if (dados == null)
                return erro("Posto não participa de nenhuma promoção");
            DateTime fim = DateTime.ParseExact(dados[1], "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            if (DateTime.Now > fim)
                return erro("A promoção terminou: data/hora fim foi em " + dados[1]);
            double minimo = valor(dados[0]), venda = valor((string)pedido.Element("valor_cupom"));
            if (venda < minimo)
                return erro(string.Format(CultureInfo.InvariantCulture, "O valor do cupom não pode ser menor que {0:0.00}", minimo));
            int numero = lerLinhas("vendas.txt").Count + 1;
            File.AppendAllLines(Path.Combine(pasta, "vendas.txt"), new[] { string.Join(";", numero, (string)pedido.Element("cod_posto"), (string)pedido.Element("coo"), (string)pedido.Element("valor_cupom"), (string)pedido.Element("frentista")) });
            return new XElement("xml", new XElement("sit", "OK"),
                new XElement("LINHA1", "NEGRITO " + (dados.Length > 2 ? dados[2] : "PROMOCAO")),
                new XElement("LINHA2", "EMBRANCO"),
                new XElement("LINHA3", string.Format("NORMAL Cupom {0} participa com o numero {1:000000}", (string)pedido.Element("coo"), numero)),
                new XElement("LINHA4", "NORMAL Valido ate " + dados[1])).ToString(SaveOptions.DisableFormatting);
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
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8118/promocoes/";
            new ServidorPromocoes(prefixo).Iniciar();
            Console.WriteLine("Promoções (stand-in) em " + prefixo + "wsEnviarDados.asmx");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
