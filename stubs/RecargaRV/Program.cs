/*
 * Stand-in for the RV Tecnologia mobile top-up web service (integracao_xml.php, form POST, XML answer under
 * <cellcard>) the till's mobile top-up calls (001 RecargaCelular). Every request carries loja_primaria,
 * nome_primario and senha_primaria; an unknown login gets an answer without <cellcard> (what the till reads as a
 * failed login). codigo_transacao:
 *   1  the operators and their products of produtos.txt
 *   5  online top-up of a product (ddd, fone, valor when its price varies): checked against the product's DDDs
 *      and limits, recorded pending in recargas.txt with a host code (cod_online) and NSU
 *   3  PIN sale of a product: recorded pending with a PIN, lot and series it makes
 *   7  confirmation (cod_retorno 0) or undo (1) of a pending top-up by its compra; answers the cod_retorno done
 * Errors go back as <erro><codigo/><mensagem/></erro>.
 * Its data is the folder named by RENLAZA_RECARGARV (default /var/lib/renlaza/recargarv):
 *   lojas.cfg     one login a line: loja;usuario=senha
 *   produtos.txt  one product a line: codigoOperadora;nomeOperadora;codigoProduto;nomeProduto;ONLINE|PIN;precoVenda;
 *                 precoVariavel(0|1);validadeDias;valorMinimo;valorMaximo;valorIncremento;DDDs(a,b);UFs(a,b)
 *   recargas.txt  kept by it: compra;cod_online;nsu;produto;ddd;fone;valor;pin;situacao(P pending, C confirmed, D undone)
 *   mono RecargaRV.exe [prefixo]     (default http://localhost:8123/)
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace RecargaRV
{
    public class ServidorRecargaRV
    {
        static readonly Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;
        readonly HttpListener listener = new HttpListener();
        readonly string pasta;

        public ServidorRecargaRV(string prefixo, string pasta = null)
        {
            listener.Prefixes.Add(prefixo);
            this.pasta = pasta ?? Environment.GetEnvironmentVariable("RENLAZA_RECARGARV") ?? "/var/lib/renlaza/recargarv";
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
                string resposta;
                lock (this)
                {
                    try
                    {
                        string corpo = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        resposta = responder(HttpUtility.ParseQueryString(corpo));
                    }
                    catch (Exception ex)
                    {
                        resposta = erro("99", ex.Message).ToString();
                    }
                }
                byte[] bytes = latin1.GetBytes(resposta);
                contexto.Response.ContentType = "text/xml; charset=ISO-8859-1";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        string responder(NameValueCollection p)
        {
            string login = p["loja_primaria"] + ";" + p["nome_primario"];
            if (!linhas("lojas.cfg").Any(l => l.Contains("=") && l.Substring(0, l.IndexOf('=')).Trim() == login && l.Substring(l.IndexOf('=') + 1).Trim() == p["senha_primaria"]))
                return "Acesso negado";
            switch (p["codigo_transacao"])
            {
                case "1": return catalogo().ToString();
                case "3":
                case "5": return recarga(p).ToString();
                case "7": return finalizar(p).ToString();
                default: return erro("1", "Transação desconhecida").ToString();
            }
        }

        IEnumerable<string> linhas(string arquivo)
        {
            string caminho = Path.Combine(pasta, arquivo);
            return File.Exists(caminho) ? File.ReadAllLines(caminho, latin1).Where(l => l.Trim().Length > 0) : new string[0];
        }

        static XElement erro(string codigo, string mensagem) =>
            new XElement("cellcard", new XElement("erro", new XElement("codigo", codigo), new XElement("mensagem", mensagem)));

        static IEnumerable<string> lista(string valor) => valor.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim());

        List<string[]> produtos() => linhas("produtos.txt").Select(l => l.Split(';')).ToList();

        XElement catalogo()
        {
            return new XElement("cellcard", produtos().GroupBy(c => c[0]).Select(op => new XElement("operadora",
                new XElement("codigoOperadora", op.Key), new XElement("nomeOperadora", op.First()[1]),
                op.Select(c => new XElement("produto",
                    new XElement("codigoProduto", c[2]), new XElement("nomeProduto", c[3]), new XElement("modeloRecarga", c[4]),
                    new XElement("precovendaProduto", c[5]), new XElement("precoVariavelProduto", c[6]), new XElement("validadeProduto", c[7]),
                    new XElement("valorMinimoProduto", c[8]), new XElement("valorMaximoProduto", c[9]), new XElement("valorIncrementoProduto", c[10]),
                    lista(c[11]).Select(d => new XElement("dddProduto", d)), lista(c[12]).Select(u => new XElement("estadoProduto", u)))))));
        }

        XElement recarga(NameValueCollection p)
        {
            string[] produto = produtos().FirstOrDefault(c => c[2] == p["produto"]);
            bool online = p["codigo_transacao"] == "5";
            if (produto == null || !produto[4].Equals(online ? "ONLINE" : "PIN", StringComparison.OrdinalIgnoreCase))
                return erro("10", "Produto inexistente para a modalidade");
            if (online && !lista(produto[11]).Contains(p["ddd"]))
                return erro("11", "DDD não atendido pelo produto");
            if (!online && lista(produto[12]).Any() && !lista(produto[12]).Contains(p["uf_terminal"]))
                return erro("12", "Produto não vendido na UF");
            decimal valor = decimal.Parse(produto[5], inv);
            if (produto[6] == "1")
            {
                valor = decimal.Parse(p["valor"] ?? "0", inv);
                if (valor < decimal.Parse(produto[8], inv) || valor > decimal.Parse(produto[9], inv))
                    return erro("13", "Valor fora dos limites do produto");
            }
            int sequencia = linhas("recargas.txt").Count() + 1;
            string codOnline = (100000 + sequencia).ToString(), nsu = sequencia.ToString("000000");
            string pin = online ? string.Empty : (p["compra"] + sequencia).GetHashCode().ToString("x8").ToUpper();
            File.AppendAllLines(Path.Combine(pasta, "recargas.txt"), new[] { string.Join(";", p["compra"], codOnline, nsu, produto[2],
                p["ddd"], p["fone"], valor.ToString("0.00", inv), pin, "P") }, latin1);
            var resposta = new XElement("cellcard", new XElement("codigo", p["compra"]), new XElement("cod_online", codOnline),
                new XElement("preco", valor.ToString("0.00", inv)), new XElement("face", valor.ToString("0.00", inv)),
                new XElement("nsu", nsu), new XElement("produto", produto[2]), new XElement("dataRV", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                new XElement("mensagem", produto[3] + " - " + produto[1]));
            if (online)
                resposta.Add(new XElement("ddd", p["ddd"]), new XElement("fone", p["fone"]));
            else
                resposta.Add(new XElement("pin", pin), new XElement("lote", DateTime.Now.ToString("yyyyMMdd")), new XElement("serie", nsu),
                    new XElement("vencimento", DateTime.Today.AddDays(int.Parse(produto[7]) > 0 ? int.Parse(produto[7]) : 180).ToString("yyyy-MM-dd")));
            return resposta;
        }

        XElement finalizar(NameValueCollection p)
        {
            List<string[]> recargas = linhas("recargas.txt").Select(l => l.Split(';')).ToList();
            // The latest pending top-up of that compra (the till may reuse a compra on another day).
            string[] recarga = recargas.LastOrDefault(r => r[0] == p["compra"] && r[8] == "P");
            if (recarga == null)
                return erro("20", "Recarga pendente não encontrada");
            bool confirmar = p["cod_retorno"] == "0";
            recarga[8] = confirmar ? "C" : "D";
            File.WriteAllLines(Path.Combine(pasta, "recargas.txt"), recargas.Select(r => string.Join(";", r)), latin1);
            return new XElement("cellcard", new XElement("codigo", recarga[0]), new XElement("cod_online", recarga[1]), new XElement("cod_retorno", confirmar ? "0" : "1"));
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8123/";
            new ServidorRecargaRV(prefixo).Iniciar();
            Console.WriteLine("RV Tecnologia recarga de celular (stand-in) em " + prefixo + "integracao_xml.php");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
