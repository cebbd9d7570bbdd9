/*
 * Stand-in for the CRM Bonus loyalty service as the till calls it (001 APIs/CRMBonus: Integrador.cs
 * through Base/API.cs), under the addresses of the remote parameter User_CRMBonus (UrlAuth for the
 * sign-in, UrlCRMBonus for the rest). Routes (POST, JSON; answers {status,message,data}):
 *   .../auth/            {username,password}: tokens for an account of usuarios.cfg, 401 otherwise
 *   .../auth/refresh/    {refresh_token}: new tokens for a refresh token it gave, 401 otherwise
 * and, with an access token it gave in Authorization (401 otherwise):
 *   .../pin/send/        {customer{phone},gross_value,items}: the customer's user_id; a customer of
 *                        clientes.cfg gets a PIN "sent" to his phone (a line phone;PIN appended to
 *                        sms.txt) and request_pin; a new phone is registered with no bonus, no PIN
 *   .../pin/resend/      {user_id}: a new PIN sent;  .../pin/validate/ {pin,user_id}: valid_pin
 *   .../bonus/available/ {user_id,value}: with the PIN validated, the customer's balance (clientes.cfg
 *                        less what his bonuses took) and the bonus he may use on this value (up to it),
 *                        under the bonus id SALDO-<user_id>
 *   .../bonus/campaigns/ the campaigns of campanhas.cfg (lines id;text;value, id empty for one that
 *                        applies to every sale)
 *   .../bonus/submit/    {user_id,campaign_id,bonus_ids,totals}: a bonus of the campaign chosen; with
 *                        SALDO-<user_id> among bonus_ids it takes totals.crm_discounts from the balance
 *                        (422 above it); its bonus_id and order_id
 *   .../bonus/cancel/    {user_id,bonus_id}: gives back what the bonus took
 *   .../sales/total/     {internal_order_id,customer,totals,generated_bonus_ids,payments}: the sale
 *                        registered, a line sale_id;internal_order_id;phone;total;crm_discounts;bonus
 *                        ids;payment types appended to vendas.txt; its sale_id
 *   .../sales/cancel/    {internal_order_id}: the sale cancelled, what its bonuses took given back
 * Its data is the folder named by RENLAZA_CRMBONUS (default /var/lib/renlaza/crmbonus), read at each
 * request: usuarios.cfg (username=password), clientes.cfg (phone=bonus balance), campanhas.cfg.
 *   mono CrmBonus.exe [prefixo]     (default http://localhost:8122/)
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServicoCrmBonus
{
    public class ServidorCrmBonus
    {
        class Cliente
        {
            public string Telefone;
            public string Pin;
            public bool PinValidado;
        }

        readonly HttpListener listener = new HttpListener();
        readonly string pasta;
        readonly Random sorteio = new Random();
        readonly HashSet<string> tokensAcesso = new HashSet<string>();
        readonly HashSet<string> tokensRenovacao = new HashSet<string>();
        // user_id -> customer.
        readonly Dictionary<string, Cliente> clientes = new Dictionary<string, Cliente>();
        // bonus_id -> (user_id, value taken from the balance, cancelled).
        readonly Dictionary<string, (string Usuario, double Valor, bool Cancelado)> bonus = new Dictionary<string, (string, double, bool)>();
        // internal_order_id -> (sale_id, generated bonus ids, cancelled).
        readonly Dictionary<string, (string Id, List<string> Bonus, bool Cancelada)> vendas = new Dictionary<string, (string, List<string>, bool)>();
        int sequencia;

        public ServidorCrmBonus(string prefixo, string pasta = null)
        {
            listener.Prefixes.Add(prefixo);
            this.pasta = pasta ?? Environment.GetEnvironmentVariable("RENLAZA_CRMBONUS") ?? "/var/lib/renlaza/crmbonus";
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
                        resultado = responder(contexto.Request.Url.AbsolutePath.Trim('/'), contexto.Request.Headers["Authorization"], JObject.Parse(corpo));
                    }
                    catch (JsonException ex)
                    {
                        resultado = (400, new { status = false, message = ex.Message });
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

        static (int, object) ok(object dados, string mensagem = "OK") => (200, new { status = true, message = mensagem, data = dados });

        static (int, object) recusa(int codigo, string mensagem) => (codigo, new { status = false, message = mensagem });

        object novosTokens()
        {
            string acesso = Guid.NewGuid().ToString("N"), renovacao = Guid.NewGuid().ToString("N");
            tokensAcesso.Add(acesso);
            tokensRenovacao.Add(renovacao);
            return new { access_token = acesso, access_token_expires_in = 3600, refresh_token = renovacao, refresh_token_expires_in = 86400 };
        }

        /// <summary>The customer's balance: clientes.cfg less what his bonuses not cancelled took.</summary>
        double saldo(string usuario)
        {
            string telefone = clientes[usuario].Telefone;
            double inicial = ler("clientes.cfg").TryGetValue(telefone, out string valor) ? double.Parse(valor, CultureInfo.InvariantCulture) : 0;
            return Math.Round(inicial - bonus.Values.Where(b => b.Usuario == usuario && !b.Cancelado).Sum(b => b.Valor), 2);
        }

        void enviarPin(Cliente cliente)
        {
            cliente.Pin = sorteio.Next(1000, 10000).ToString();
            cliente.PinValidado = false;
            File.AppendAllText(Path.Combine(pasta, "sms.txt"), cliente.Telefone + ";" + cliente.Pin + "\n");
        }

        (int, object) responder(string rota, string autorizacao, JObject pedido)
        {
            if (rota.EndsWith("auth"))
            {
                string conta = (string)pedido["username"] ?? string.Empty;
                if (!ler("usuarios.cfg").TryGetValue(conta, out string senha) || senha != (string)pedido["password"])
                    return recusa(401, "Usuário ou senha inválidos");
                return (200, novosTokens());
            }
            if (rota.EndsWith("auth/refresh"))
                return tokensRenovacao.Remove((string)pedido["refresh_token"] ?? string.Empty) ? (200, novosTokens()) : recusa(401, "Token de renovação inválido");
            if (autorizacao == null || !tokensAcesso.Contains(autorizacao))
                return recusa(401, "Token inválido");

            if (rota.EndsWith("pin/send"))
            {
                string telefone = (string)pedido["customer"]?["phone"];
                if (string.IsNullOrEmpty(telefone))
                    return recusa(422, "Telefone do cliente não informado");
                string id = "U" + telefone;
                bool conhecido = ler("clientes.cfg").ContainsKey(telefone);
                if (!clientes.TryGetValue(id, out Cliente cliente))
                    clientes[id] = cliente = new Cliente { Telefone = telefone };
                if (conhecido)
                    enviarPin(cliente);
                else
                    cliente.PinValidado = true;
                return ok(new { user_id = id, request_pin = conhecido, text_pin = conhecido ? "PIN enviado por SMS para " + telefone : null });
            }

            string idUsuario = (string)pedido["user_id"] ?? string.Empty;
            if (rota.EndsWith("sales/total"))
                return registrarVenda(pedido);
            if (rota.EndsWith("sales/cancel"))
            {
                string pedidoInterno = (string)pedido["internal_order_id"] ?? string.Empty;
                if (!vendas.TryGetValue(pedidoInterno, out var venda) || venda.Cancelada)
                    return recusa(404, "Venda não encontrada");
                vendas[pedidoInterno] = (venda.Id, venda.Bonus, true);
                foreach (string id in venda.Bonus.Where(bonus.ContainsKey).ToList())
                    bonus[id] = (bonus[id].Usuario, bonus[id].Valor, true);
                return ok(null, "Venda cancelada");
            }
            if (!clientes.TryGetValue(idUsuario, out Cliente usuario))
                return recusa(404, "Usuário não encontrado");
            if (rota.EndsWith("pin/resend"))
            {
                enviarPin(usuario);
                return ok(new { user_id = idUsuario, request_pin = true, text_pin = "PIN reenviado por SMS para " + usuario.Telefone });
            }
            if (rota.EndsWith("pin/validate"))
            {
                usuario.PinValidado = usuario.Pin != null && usuario.Pin == (string)pedido["pin"];
                return ok(new { user_id = idUsuario, valid_pin = usuario.PinValidado, pin_master = false });
            }
            if (!usuario.PinValidado)
                return recusa(403, "PIN do cliente não validado");
            if (rota.EndsWith("bonus/available"))
            {
                double disponivel = Math.Round(Math.Max(0, Math.Min(saldo(idUsuario), (double?)pedido["value"] ?? 0)), 2);
                return ok(new
                {
                    bonus_has = disponivel > 0, bonus_balance = saldo(idUsuario), bonus_available = disponivel, bonus_accumulate_flag = false,
                    bonus_ids = disponivel > 0 ? new[] { "SALDO-" + idUsuario } : new string[0], items = pedido["items"],
                });
            }
            if (rota.EndsWith("bonus/campaigns"))
                return ok(campanhas().Select(c => new { id = c.Id, name = c.Texto, text = c.Texto, value = c.Valor }));
            if (rota.EndsWith("bonus/submit"))
            {
                string campanha = (string)pedido["campaign_id"] ?? string.Empty;
                if (campanha.Length > 0 && !campanhas().Any(c => c.Id?.ToString() == campanha))
                    return recusa(422, "Campanha não encontrada");
                double valor = 0;
                if ((pedido["bonus_ids"] as JArray)?.Any(b => (string)b == "SALDO-" + idUsuario) == true)
                {
                    valor = (double?)pedido["totals"]?["crm_discounts"] ?? 0;
                    if (valor > saldo(idUsuario))
                        return recusa(422, "Bônus maior que o saldo do cliente");
                }
                string id = "BN" + (++sequencia);
                bonus[id] = (idUsuario, valor, false);
                return ok(new { bonus_id = id, order_id = "PD" + sequencia, bonus_sku = new string[0] });
            }
            if (rota.EndsWith("bonus/cancel"))
            {
                string id = (string)pedido["bonus_id"] ?? string.Empty;
                if (!bonus.TryGetValue(id, out var existente) || existente.Usuario != idUsuario || existente.Cancelado)
                    return recusa(404, "Bônus não encontrado");
                bonus[id] = (existente.Usuario, existente.Valor, true);
                return ok(null, "Bônus cancelado");
            }
            return recusa(404, "Rota não encontrada");
        }

        List<(int? Id, string Texto, double Valor)> campanhas()
        {
            string caminho = Path.Combine(pasta, "campanhas.cfg");
            return !File.Exists(caminho) ? new List<(int?, string, double)>()
                : File.ReadAllLines(caminho).Select(l => l.Split(';')).Where(c => c.Length == 3)
                    .Select(c => (c[0].Trim().Length == 0 ? (int?)null : int.Parse(c[0]), c[1].Trim(), double.Parse(c[2], CultureInfo.InvariantCulture))).ToList();
        }

        (int, object) registrarVenda(JObject pedido)
        {
            string pedidoInterno = (string)pedido["internal_order_id"] ?? string.Empty;
            if (pedidoInterno.Length == 0)
                return recusa(422, "Pedido interno não informado");
            if (!vendas.TryGetValue(pedidoInterno, out var venda))
            {
                var idsBonus = (pedido["generated_bonus_ids"] as JArray)?.Select(b => (string)b).ToList() ?? new List<string>();
                vendas[pedidoInterno] = venda = ("VD" + (++sequencia), idsBonus, false);
                JToken totais = pedido["totals"];
                File.AppendAllText(Path.Combine(pasta, "vendas.txt"), string.Join(";", venda.Id, pedidoInterno, (string)pedido["customer"]?["phone"],
                    ((double?)totais?["total"] ?? 0).ToString("0.00", CultureInfo.InvariantCulture),
                    ((double?)totais?["crm_discounts"] ?? 0).ToString("0.00", CultureInfo.InvariantCulture), string.Join(",", idsBonus),
                    string.Join(",", (pedido["payments"] as JArray ?? new JArray()).Select(p => (string)p["type"]))) + "\n");
            }
            return ok(new { sale_id = venda.Id });
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8122/";
            new ServidorCrmBonus(prefixo).Iniciar();
            Console.WriteLine("CRM Bonus (stand-in) em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
