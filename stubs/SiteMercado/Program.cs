/*
 * Stand-in for the SiteMercado (iFood Mercado) order service the till polls for its store's
 * delivery orders (001 DeliveryIFoodMercado, started by GerenciadorDelivery), at the address of the
 * cfwin.ini setting [IFOODMERCADO] Url:
 *   POST <prefixo>oauth/token          JSON {"client_id","client_secret"}: for a known client, 200
 *        {"access_token","token_type","expires_in"}; 401 {"error","error_description"} otherwise
 *   GET  <prefixo>pedido/eventos/<loja> the store's orders as events [{"id","codigoPedido","status",
 *        "idLoja"}]: codigoPedido is the store id, "-P" and the order's number; status PE0 (pending)
 *        unless the order says another
 *   GET  <prefixo>pedido/<codigoPedido> the order, with its number (codigoLoja), its items' totals
 *        and its total worked out from the items kept (neither withdrawn nor unavailable), the
 *        delivery fee and the discount, and its payments given that total
 * The store routes want the bearer of a token it gave to a client of that store (401 otherwise).
 * Its data is the folder named by RENLAZA_SITEMERCADO (default /var/lib/renlaza/sitemercado),
 * read at each request: clientes.cfg, one client a line (client_id=client_secret;store id); and
 * pedidos/<store id>/<number>.json, one order each as the customer placed it ({"cliente",
 * "cpfNaNota","items":[{"produto","codigoBarra","plu","quantidade","valor","desistencia",
 * "indisponivel"}],"pagamentos":[{"nome","tipo"}],"valorEntrega","valorDesconto","enderecoEntrega"}).
 * The tokens it gave live while it runs.
 *   mono SiteMercado.exe [prefixo]     (default http://localhost:8111/api/v1/)
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServicoSiteMercado
{
    public class ServidorSiteMercado
    {
        readonly HttpListener listener = new HttpListener();
        readonly string pasta;
        // Token -> store id of the client it was given to.
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        public ServidorSiteMercado(string prefixo, string pasta = null)
        {
            listener.Prefixes.Add(prefixo);
            this.pasta = pasta ?? Environment.GetEnvironmentVariable("RENLAZA_SITEMERCADO") ?? "/var/lib/renlaza/sitemercado";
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
                string corpo;
                using (var leitor = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                    corpo = leitor.ReadToEnd();
                (int status, object resposta) resultado;
                lock (this)
                {
                    string rota = contexto.Request.Url.AbsolutePath.TrimEnd('/');
                    string autorizacao = contexto.Request.Headers["Authorization"] ?? string.Empty;
                    tokens.TryGetValue(autorizacao.StartsWith("Bearer ") ? autorizacao.Substring(7) : string.Empty, out string loja);
                    string ultimo = rota.Substring(rota.LastIndexOf('/') + 1);
                    try
                    {
                        resultado = rota.EndsWith("/oauth/token") ? token(corpo)
                            : loja == null ? (401, new { error = "unauthorized", error_description = "Token inválido" })
                            : rota.Contains("/pedido/eventos/") ? (ultimo == loja ? (200, eventos(loja)) : (401, (object)new { error = "unauthorized", error_description = "Loja de outro cliente" }))
                            : rota.Contains("/pedido/") ? pedido(loja, ultimo)
                            : (404, (object)new { error = "not_found", error_description = "Rota não encontrada" });
                    }
                    catch (JsonException ex)
                    {
                        resultado = (400, new { error = "bad_request", error_description = ex.Message });
                    }
                }
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(resultado.resposta));
                contexto.Response.StatusCode = resultado.status;
                contexto.Response.ContentType = "application/json";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        // The store's orders: number -> file.
        IEnumerable<(string Numero, string Arquivo)> pedidos(string loja)
        {
            string pastaLoja = Path.Combine(pasta, "pedidos", loja);
            if (!Directory.Exists(pastaLoja))
                return Enumerable.Empty<(string, string)>();
            return Directory.GetFiles(pastaLoja, "*.json").OrderBy(a => a).Select(a => (Path.GetFileNameWithoutExtension(a), a));
        }

        (int, object) token(string corpo)
        {
            JObject requisicao = JObject.Parse(corpo);
            string id = (string)requisicao["client_id"] ?? string.Empty, segredo = (string)requisicao["client_secret"];
            string caminho = Path.Combine(pasta, "clientes.cfg");
            string[] cliente = (File.Exists(caminho) ? File.ReadAllLines(caminho) : new string[0]).Where(l => l.Contains("="))
                .Where(l => l.Substring(0, l.IndexOf('=')).Trim() == id).Select(l => l.Substring(l.IndexOf('=') + 1).Split(';')).FirstOrDefault();
            if (cliente == null || cliente.Length < 2 || cliente[0].Trim() != segredo)
                return (401, new { error = "invalid_client", error_description = "Cliente ou segredo inválidos" });
            string novo = Guid.NewGuid().ToString("N");
            tokens[novo] = cliente[1].Trim();
            return (200, new { access_token = novo, token_type = "bearer", expires_in = "3600" });
        }

        object eventos(string loja)
        {
            return pedidos(loja).Select(p => new
            {
                id = int.TryParse(p.Numero, out int numero) ? numero : 0,
                codigoPedido = loja + "-P" + p.Numero,
                status = (string)JObject.Parse(File.ReadAllText(p.Arquivo))["status"] ?? "PE0",
                idLoja = int.TryParse(loja, out int idLoja) ? idLoja : 0,
            }).ToList();
        }

        (int, object) pedido(string loja, string codigo)
        {
            var achado = pedidos(loja).FirstOrDefault(p => loja + "-P" + p.Numero == codigo);
            if (achado.Arquivo == null)
                return (404, new { error = "not_found", error_description = "Pedido não encontrado" });
            JObject pedido = JObject.Parse(File.ReadAllText(achado.Arquivo));
            var itens = (JArray)pedido["items"] ?? new JArray();
            foreach (JObject item in itens)
                item["valorTotal"] = Math.Round((double)item["quantidade"] * (double)item["valor"], 2);
            double mercado = itens.Where(i => !((bool?)i["desistencia"] ?? false) && !((bool?)i["indisponivel"] ?? false)).Sum(i => (double)i["valorTotal"]);
            double total = Math.Round(mercado + ((double?)pedido["valorEntrega"] ?? 0) - ((double?)pedido["valorDesconto"] ?? 0), 2);
            foreach (JObject pagamento in (JArray)pedido["pagamentos"] ?? new JArray())
                pagamento["valor"] = total;
            DateTime dataHora = File.GetLastWriteTime(achado.Arquivo);
            pedido["idLoja"] = int.TryParse(loja, out int idLoja) ? idLoja : 0;
            pedido["codigo"] = codigo;
            pedido["codigoLoja"] = achado.Numero;
            pedido["data"] = dataHora.Date;
            pedido["hora"] = dataHora.ToString("HH:mm");
            pedido["dataHora"] = dataHora;
            pedido["status"] = (string)pedido["status"] ?? "PE0";
            pedido["valorMercado"] = mercado;
            pedido["valorTotal"] = total;
            return (200, pedido);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8111/api/v1/";
            new ServidorSiteMercado(prefixo).Iniciar();
            Console.WriteLine("SiteMercado (stand-in) em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
