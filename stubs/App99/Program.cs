/*
 * Stand-in for the 99 app's partner service as the till calls it (001 PostosHub: PostosHub.cs,
 * App99.cs, HeartBeat99.cs): the PostosHub API under the address of the ApiPostosHub credentials
 * and the 99 heartbeat at the root of the Api99 address.
 *   POST .../auth/partner/         {username,password}: 200 {"token"} for a user of usuarios.cfg, 401 otherwise
 *   POST .../app99/products/       with the bearer: the station's (Store-CNPJ) fuel prices, kept while it runs
 *   POST .../app99/order/discount/ with the bearer: the coupon (discountCode) of cupons.cfg applied to the
 *                                  order's items whose product the station sent: per item its uuid,
 *                                  discountAmount (litres x discount a litre), stationDiscount (the
 *                                  station's part), 99Discount; the order's orderId. 422 for an unknown or
 *                                  used coupon or no item of a product sent.
 *   POST .../app99/order/payment/  marks the order paid; .../app99/order/cancel/ cancels it and frees its
 *                                  coupon; 404 for an unknown order
 *   POST /open/rms/heartbeat       DIDI-AUTH-SHA256|{api_key,nonce_string,timestamp,signature}: 200 when the
 *                                  key is in chaves.cfg and the signature is the upper-case SHA-256 of
 *                                  "POST\n/open/rms/heartbeat\n<timestamp>\n<nonce>\n<body>\n<secret>\n"
 *                                  within five minutes of now; 401 otherwise
 * Every answer is a JSON object with "message" on refusal. Its data is the folder named by RENLAZA_APP99
 * (default /var/lib/renlaza/app99), read at each request: usuarios.cfg (username=password), chaves.cfg
 * (api_key=secret) and cupons.cfg (CODE=discount a litre;station's part a litre).
 *   mono App99.exe [prefixo]     (default http://localhost:8101/; the heartbeat needs the root)
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServicoApp99
{
    public class ServidorApp99
    {
        readonly HttpListener listener = new HttpListener();
        readonly string pasta;
        readonly HashSet<string> tokens = new HashSet<string>();
        // Station CNPJ -> product code -> price.
        readonly Dictionary<string, Dictionary<string, double>> precos = new Dictionary<string, Dictionary<string, double>>();
        // orderId -> (coupon, situation).
        readonly Dictionary<string, (string Cupom, string Situacao)> pedidos = new Dictionary<string, (string, string)>();

        public ServidorApp99(string prefixo, string pasta = null)
        {
            listener.Prefixes.Add(prefixo);
            this.pasta = pasta ?? Environment.GetEnvironmentVariable("RENLAZA_APP99") ?? "/var/lib/renlaza/app99";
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
                (int, object) resultado;
                lock (this)
                {
                    try
                    {
                        resultado = responder(contexto.Request.Url.AbsolutePath.Trim('/'), contexto.Request.Headers, corpo);
                    }
                    catch (JsonException ex)
                    {
                        resultado = (400, new { message = ex.Message });
                    }
                }
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(resultado.Item2));
                contexto.Response.StatusCode = resultado.Item1;
                contexto.Response.ContentType = "application/json";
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

        (int, object) responder(string rota, System.Collections.Specialized.NameValueCollection cabecalhos, string corpo)
        {
            if (rota == "open/rms/heartbeat")
                return heartbeat(cabecalhos["Authorization"], corpo);
            if (rota.EndsWith("auth/partner"))
            {
                JObject credencial = JObject.Parse(corpo);
                string usuario = (string)credencial["username"] ?? string.Empty;
                if (!ler("usuarios.cfg").TryGetValue(usuario, out string senha) || senha != (string)credencial["password"])
                    return (401, new { message = "Usuário ou senha inválidos" });
                string token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                return (200, new { token });
            }
            string autorizacao = cabecalhos["Authorization"] ?? string.Empty;
            if (!autorizacao.StartsWith("Bearer ") || !tokens.Contains(autorizacao.Substring(7)))
                return (401, new { message = "Token inválido" });
            string cnpj = cabecalhos["Store-CNPJ"] ?? string.Empty;
            JObject pedido = JObject.Parse(corpo);
            if (rota.EndsWith("app99/products"))
            {
                if (!precos.ContainsKey(cnpj))
                    precos[cnpj] = new Dictionary<string, double>();
                foreach (JToken produto in pedido["products"] ?? new JArray())
                    precos[cnpj][(string)produto["productCode"]] = (double?)produto["price"] ?? 0;
                return (200, new { message = "Preços recebidos: " + precos[cnpj].Count });
            }
            if (rota.EndsWith("app99/order/discount"))
                return desconto(cnpj, pedido);
            if (rota.EndsWith("app99/order/payment") || rota.EndsWith("app99/order/cancel"))
            {
                string id = (string)pedido["orderId"] ?? string.Empty;
                if (!pedidos.TryGetValue(id, out var existente) || existente.Situacao == "cancelado")
                    return (404, new { message = "Pedido não encontrado" });
                pedidos[id] = (existente.Cupom, rota.EndsWith("payment") ? "pago" : "cancelado");
                return (200, new { message = "Pedido " + pedidos[id].Situacao, orderId = id });
            }
            return (404, new { message = "Rota não encontrada" });
        }

        (int, object) desconto(string cnpj, JObject pedido)
        {
            string codigo = (string)pedido["discountCode"] ?? string.Empty;
            if (!ler("cupons.cfg").TryGetValue(codigo, out string valores))
                return (422, new { message = "Código de desconto inválido" });
            if (pedidos.Values.Any(p => p.Cupom == codigo && p.Situacao != "cancelado"))
                return (422, new { message = "Código de desconto já utilizado" });
            string[] partes = valores.Split(';');
            double porLitro = double.Parse(partes[0], CultureInfo.InvariantCulture);
            double doPostoPorLitro = partes.Length > 1 ? double.Parse(partes[1], CultureInfo.InvariantCulture) : 0;
            precos.TryGetValue((string)pedido["gasStationID"] ?? cnpj, out var precosPosto);
            var itens = (pedido["orderItemList"] ?? new JArray())
                .Where(item => precosPosto != null && precosPosto.ContainsKey((string)item["productCode"]))
                .Select(item =>
                {
                    double litros = (double)item["quantity"];
                    double total = Math.Round(litros * porLitro, 2), doPosto = Math.Round(litros * doPostoPorLitro, 2);
                    return new JObject
                    {
                        ["uuid"] = Guid.NewGuid().ToString(), ["productCode"] = item["productCode"],
                        ["discountAmount"] = total, ["stationDiscount"] = doPosto, ["99Discount"] = Math.Round(total - doPosto, 2),
                    };
                }).ToList();
            if (itens.Count == 0)
                return (422, new { message = "Nenhum item do pedido tem preço enviado pelo posto" });
            string id = Guid.NewGuid().ToString("N");
            pedidos[id] = (codigo, "autorizado");
            return (200, new { data = new { orderId = id, orderItems = itens } });
        }

        (int, object) heartbeat(string autorizacao, string corpo)
        {
            const string esquema = "DIDI-AUTH-SHA256|";
            if (autorizacao == null || !autorizacao.StartsWith(esquema))
                return (401, new { message = "Autenticação ausente" });
            JObject auth = JObject.Parse(autorizacao.Substring(esquema.Length));
            if (!ler("chaves.cfg").TryGetValue((string)auth["api_key"] ?? string.Empty, out string segredo)
                || !long.TryParse((string)auth["timestamp"], out long instante) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - instante) > 300)
                return (401, new { message = "Chave ou instante inválido" });
            string assinado = "POST\n/open/rms/heartbeat\n" + instante + "\n" + (string)auth["nonce_string"] + "\n" + corpo + "\n" + segredo + "\n";
            using (SHA256 sha = SHA256.Create())
            {
                string esperada = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(assinado)).Select(b => b.ToString("X2")));
                if (esperada != (string)auth["signature"])
                    return (401, new { message = "Assinatura inválida" });
            }
            return (200, new { errno = 0, errmsg = "ok", shopId = (string)JObject.Parse(corpo)["shopId"] });
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8101/";
            new ServidorApp99(prefixo).Iniciar();
            Console.WriteLine("99 / PostosHub (stand-in) em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
