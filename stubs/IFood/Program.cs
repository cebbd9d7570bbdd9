/*
 * Stand-in for the iFood order service the till polls for delivery orders (001 DeliveryIFood,
 * started by GerenciadorDelivery), at the address of the cfwin.ini setting [IFOOD] Url:
 *   POST <prefixo>oauth/token                 form grant_type=password, username, password: for a
 *        known user, 200 {"access_token","token_type","expires_in"}; 401 {"error","message"} otherwise
 *   GET  <prefixo>v1.0/merchants              the user's merchant [{"id","name"}]
 *   GET  <prefixo>v1.0/events:polling         one event an order of the merchant not yet acknowledged
 *        [{"id","code","correlationId","createdAt"}] (code CONFIRMED unless the order says another)
 *   GET  <prefixo>v2.0/orders/<reference>     the order, with its merchant, its totals worked out
 *        from its items, delivery fee and benefits, and its payments given that total
 *   POST <prefixo>v1.0/events/acknowledgment  [{"id"}]: those events' orders are acknowledged
 * All but the token want the bearer of a token it gave (401 otherwise).
 * Its data is the folder named by RENLAZA_IFOOD (default /var/lib/renlaza/ifood), read at each
 * request: usuarios.cfg, one user a line (username=password;merchant id;merchant short id;name);
 * pedidos/<merchant id>/<short reference>.json, one order each as the customer placed it
 * ({"customer","items":[{"name","quantity","price","externalCode"}],"payments":[{"name","code",
 * "prepaid"}],"deliveryFee","deliveryAddress","benefits"}); reconhecidos.txt, the references of the
 * orders acknowledged, one a line (written by it). The tokens it gave live while it runs.
 *   mono IFood.exe [prefixo]     (default http://localhost:8110/)
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServicoIFood
{
    public class ServidorIFood
    {
        readonly HttpListener listener = new HttpListener();
        readonly string pasta;
        // Token -> user.
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        public ServidorIFood(string prefixo, string pasta = null)
        {
            listener.Prefixes.Add(prefixo);
            this.pasta = pasta ?? Environment.GetEnvironmentVariable("RENLAZA_IFOOD") ?? "/var/lib/renlaza/ifood";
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
                    string rota = Uri.UnescapeDataString(contexto.Request.Url.AbsolutePath).TrimEnd('/');
                    string autorizacao = contexto.Request.Headers["Authorization"] ?? string.Empty;
                    tokens.TryGetValue(autorizacao.StartsWith("Bearer ") ? autorizacao.Substring(7) : string.Empty, out string usuario);
                    string[] loja = usuario != null && lerUsuarios().TryGetValue(usuario, out string[] dados) ? dados : null;
                    try
                    {
                        resultado = rota.EndsWith("/oauth/token") ? token(corpo)
                            : loja == null ? (401, new { error = "unauthorized", message = "Token inválido" })
                            : rota.EndsWith("/v1.0/merchants") ? (200, new[] { new { id = loja[1], name = loja[3] } })
                            : rota.EndsWith("/v1.0/events:polling") ? (200, eventos(loja))
                            : rota.Contains("/v2.0/orders/") ? pedido(loja, rota.Substring(rota.LastIndexOf('/') + 1))
                            : rota.EndsWith("/v1.0/events/acknowledgment") ? reconhecer(loja, corpo)
                            : (404, (object)new { error = "not_found", message = "Rota não encontrada" });
                    }
                    catch (JsonException ex)
                    {
                        resultado = (400, new { error = "bad_request", message = ex.Message });
                    }
                }
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(resultado.resposta));
                contexto.Response.StatusCode = resultado.status;
                contexto.Response.ContentType = "application/json";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        // username -> password, merchant id, short id, name.
        Dictionary<string, string[]> lerUsuarios()
        {
            string caminho = Path.Combine(pasta, "usuarios.cfg");
            return !File.Exists(caminho) ? new Dictionary<string, string[]>()
                : File.ReadAllLines(caminho).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Split(';').Select(c => c.Trim()).ToArray());
        }

        // The stable id of a name (an order's reference, an event's id): 16 hex digits, as the till keeps
        // an order's reference in the ticket's 20-character bar code.
        static string guid(string nome)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(nome)).Take(8).Select(b => b.ToString("x2")));
        }

        // The merchant's orders: short reference -> (reference, file).
        IEnumerable<(string Curta, string Referencia, string Arquivo)> pedidos(string[] loja)
        {
            string pastaLoja = Path.Combine(pasta, "pedidos", loja[1]);
            if (!Directory.Exists(pastaLoja))
                return Enumerable.Empty<(string, string, string)>();
            return Directory.GetFiles(pastaLoja, "*.json").OrderBy(a => a).Select(a => (Path.GetFileNameWithoutExtension(a), guid(loja[1] + "/" + Path.GetFileNameWithoutExtension(a)), a));
        }

        HashSet<string> reconhecidos()
        {
            string caminho = Path.Combine(pasta, "reconhecidos.txt");
            return new HashSet<string>(File.Exists(caminho) ? File.ReadAllLines(caminho) : new string[0]);
        }

        (int, object) token(string corpo)
        {
            var campos = corpo.Split('&').Where(c => c.Contains("=")).ToDictionary(c => WebUtility.UrlDecode(c.Substring(0, c.IndexOf('='))), c => WebUtility.UrlDecode(c.Substring(c.IndexOf('=') + 1)));
            campos.TryGetValue("username", out string usuario);
            campos.TryGetValue("password", out string senha);
            if (!campos.TryGetValue("grant_type", out string tipo) || tipo != "password" || usuario == null
                || !lerUsuarios().TryGetValue(usuario, out string[] dados) || dados[0] != senha)
                return (401, new { error = "unauthorized", message = "Usuário ou senha inválidos" });
            string novo = Guid.NewGuid().ToString("N");
            tokens[novo] = usuario;
            return (200, new { access_token = novo, token_type = "bearer", expires_in = "3600" });
        }

        object eventos(string[] loja)
        {
            HashSet<string> feitos = reconhecidos();
            return pedidos(loja).Where(p => !feitos.Contains(p.Referencia)).Select(p => new
            {
                id = guid("evento/" + p.Referencia),
                code = (string)JObject.Parse(File.ReadAllText(p.Arquivo))["code"] ?? "CONFIRMED",
                correlationId = p.Referencia,
                createdAt = File.GetLastWriteTime(p.Arquivo),
            }).ToList();
        }

        (int, object) pedido(string[] loja, string referencia)
        {
            var achado = pedidos(loja).FirstOrDefault(p => p.Referencia == referencia);
            if (achado.Arquivo == null)
                return (404, new { error = "not_found", message = "Pedido não encontrado" });
            JObject pedido = JObject.Parse(File.ReadAllText(achado.Arquivo));
            var itens = (JArray)pedido["items"] ?? new JArray();
            foreach (JObject item in itens)
                item["totalPrice"] = Math.Round((double)item["quantity"] * (double)item["price"], 2);
            double subTotal = itens.Sum(i => (double)i["totalPrice"]);
            double beneficios = (pedido["benefits"] as JArray)?.Sum(b => (double?)b["value"] ?? 0) ?? 0;
            double total = Math.Round(subTotal + ((double?)pedido["deliveryFee"] ?? 0) - beneficios, 2);
            foreach (JObject pagamento in (JArray)pedido["payments"] ?? new JArray())
                pagamento["value"] = total;
            pedido.Remove("code");
            pedido["id"] = referencia;
            pedido["reference"] = referencia;
            pedido["shortReference"] = achado.Curta;
            pedido["createdAt"] = File.GetLastWriteTime(achado.Arquivo);
            pedido["merchant"] = new JObject { ["id"] = loja[1], ["shortId"] = loja[2], ["name"] = loja[3] };
            pedido["subTotal"] = subTotal;
            pedido["totalPrice"] = total;
            return (200, pedido);
        }

        (int, object) reconhecer(string[] loja, string corpo)
        {
            var ids = JArray.Parse(corpo).Select(e => (string)e["id"]).ToList();
            var referencias = pedidos(loja).Select(p => p.Referencia).Where(r => ids.Contains(guid("evento/" + r))).ToList();
            File.AppendAllLines(Path.Combine(pasta, "reconhecidos.txt"), referencias.Except(reconhecidos()));
            return (202, new { });
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8110/";
            new ServidorIFood(prefixo).Iniciar();
            Console.WriteLine("iFood (stand-in) em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
