/*
 * Stand-in for the QR Beltaro wallet payment hub as the till reaches it (001 QrBeltaro.cs) at the
 * address of cfwin.ini [QRBELTARO] Url: the terminal's activation and deactivation, the search of
 * its QR code, and a payment's start, status and confirmation.
 *   PATCH <prefixo>pos/status        {status:"active"|"desactive", store_cnpj, pos_description,
 *                                    external_code, formatqr}: activates the store's POS of that
 *                                    external code (a new pos_id) or deactivates it;
 *                                    {success,message,data:{pos_id,store_cnpj,pos_description,date_active}}
 *   GET   <prefixo>qrcode/search?store_cnpj=..&pos_id=..   the active POS's QR code and the
 *                                    store's wallets {success,message,data:{store_cnpj,qrcode,wallets}}
 *   POST  <prefixo>payment           {order_numberext, pos_id, amount, payments:[{value}], items}: a charge
 *                                    of the payments' value on an active POS, waiting (status 6) for a
 *                                    wallet; {success,message,data:{payment_id,order_id,payment_status,
 *                                    date_time,qrcode,wallets}}
 *   GET   <prefixo>payment/check/<payment_id>   the charge's status (6 waiting, 7 paid) with the paying
 *                                    wallet, method, transaction and end-to-end ids once paid
 *   POST  <prefixo>payment/order/confirm  {pos_id, payments:[{payment_id,value}]}: confirms the POS's paid
 *                                    charges, each written to confirmados.txt (payment id;order;value;wallet)
 *   POST  <prefixo>wallet/payment    the customer's wallet, not the till: {qrcode, wallet, payment_method}
 *                                    pays the waiting charge of the QR code it scanned, with a wallet the
 *                                    store accepts
 * Every call of the till needs the headers Ocp-Apim-Subscription-Key and Apim-Company-Channel of a line
 * of chaves.cfg; refusals answer 401/404/409 with {error:{code,type,message,languages:[{tag:"pt-br",..}]}}.
 * The refund (the second version's payment/cancel) is not stood in: the till sends it to the hub's own address.
 * Its data is the folder named by RENLAZA_QRBELTARO (default /var/lib/renlaza/qrbeltaro), read at
 * each request: chaves.cfg (subscription key=channel) and lojas.cfg (store CNPJ=wallet;wallet...,
 * the wallets that pay the store's QR codes). The POS activated and the charges live while it runs.
 *   mono QrBeltaro.exe [prefixo]     (default http://localhost:8102/wallet-hub-qrlinx/v1/)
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

namespace ServicoQrBeltaro
{
    public class ServidorQrBeltaro
    {
        readonly HttpListener listener = new HttpListener();
        readonly string pasta;
        // pos_id -> (store, external code, description, active).
        readonly Dictionary<string, (string Loja, string Codigo, string Descricao, bool Ativo)> terminais = new Dictionary<string, (string, string, string, bool)>();
        // payment_id -> the charge.
        readonly Dictionary<string, Cobranca> cobrancas = new Dictionary<string, Cobranca>();

        class Cobranca
        {
            public string Id, Pedido, Terminal, QrCode, Carteira, Metodo, Transacao, FimAFim;
            public double Valor;
            public DateTime DataHora;
        }

        public ServidorQrBeltaro(string prefixo, string pasta = null)
        {
            listener.Prefixes.Add(prefixo);
            this.pasta = pasta ?? Environment.GetEnvironmentVariable("RENLAZA_QRBELTARO") ?? "/var/lib/renlaza/qrbeltaro";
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
                HttpListenerRequest pedido = contexto.Request;
                string corpo;
                using (var leitor = new StreamReader(pedido.InputStream, Encoding.UTF8))
                    corpo = leitor.ReadToEnd();
                (int, object) resultado;
                lock (this)
                {
                    string rota = pedido.Url.AbsolutePath.TrimEnd('/');
                    if (pedido.HttpMethod == "POST" && rota.EndsWith("/wallet/payment"))
                        resultado = pagar(JObject.Parse(corpo));
                    else if (!ler("chaves.cfg").TryGetValue(pedido.Headers["Ocp-Apim-Subscription-Key"] ?? string.Empty, out string canal) || canal != pedido.Headers["Apim-Company-Channel"])
                        resultado = erro(401, "Chave de assinatura ou canal inválido");
                    else if (pedido.HttpMethod == "PATCH" && rota.EndsWith("/pos/status"))
                        resultado = status(JObject.Parse(corpo));
                    else if (pedido.HttpMethod == "GET" && rota.EndsWith("/qrcode/search"))
                        resultado = qrCode(pedido.QueryString["store_cnpj"], pedido.QueryString["pos_id"]);
                    else if (pedido.HttpMethod == "POST" && rota.EndsWith("/payment/order/confirm"))
                        resultado = confirmar(JObject.Parse(corpo));
                    else if (pedido.HttpMethod == "POST" && rota.EndsWith("/payment"))
                        resultado = cobrar(JObject.Parse(corpo));
                    else if (pedido.HttpMethod == "GET" && rota.Contains("/payment/check/"))
                        resultado = situacao(rota.Substring(rota.LastIndexOf('/') + 1));
                    else
                        resultado = erro(404, "Operação não encontrada");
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

        static (int, object) erro(int status, string descricao)
        {
            return (status, new { error = new { code = status.ToString(), type = status, message = descricao, languages = new[] { new { tag = "pt-br", description = descricao } } } });
        }

        (int, object) status(JObject pedido)
        {
            string loja = (string)pedido["store_cnpj"] ?? string.Empty, codigo = (string)pedido["external_code"] ?? string.Empty;
            if (!ler("lojas.cfg").ContainsKey(loja))
                return erro(404, "Loja " + loja + " não cadastrada no hub");
            string ativo = terminais.Where(t => t.Value.Loja == loja && t.Value.Codigo == codigo && t.Value.Ativo).Select(t => t.Key).FirstOrDefault();
            string id;
            if ((string)pedido["status"] == "active")
            {
                if (ativo != null)
                    return erro(409, "O PDV " + codigo + " já está ativo nesta loja");
                id = Guid.NewGuid().ToString();
                terminais[id] = (loja, codigo, (string)pedido["pos_description"], true);
            }
            else if ((string)pedido["status"] == "desactive")
            {
                if (ativo == null)
                    return erro(404, "O PDV " + codigo + " não está ativo nesta loja");
                id = ativo;
                terminais[id] = (loja, codigo, terminais[id].Descricao, false);
            }
            else
                return erro(400, "Situação inválida");
            return (200, new { success = true, message = "ok", data = new { pos_id = id, store_cnpj = loja, pos_description = terminais[id].Descricao, date_active = DateTime.Now } });
        }

        (int, object) qrCode(string loja, string id)
        {
            if (id == null || !terminais.TryGetValue(id, out var terminal) || !terminal.Ativo || terminal.Loja != loja)
                return erro(404, "PDV não ativo nesta loja");
            return (200, new { success = true, message = "ok", data = new { store_cnpj = loja, qrcode = "https://qrbeltaro.com.br/pagar/" + loja + "/" + id, wallets = carteiras(loja) } });
        }

        IEnumerable<object> carteiras(string loja) => ler("lojas.cfg")[loja].Split(';').Where(c => c.Trim().Length > 0)
            .Select(c => new { cnpj = string.Empty, name = c.Trim(), trading_name = c.Trim(), logo_link = string.Empty, logo_link_download = string.Empty });

        (int, object) cobrar(JObject pedido)
        {
            string id = (string)pedido["pos_id"];
            if (id == null || !terminais.TryGetValue(id, out var terminal) || !terminal.Ativo)
                return erro(404, "PDV não ativo");
            double valor = (pedido["payments"] ?? new JArray()).Sum(p => (double?)p["value"] ?? 0);
            if (valor <= 0)
                return erro(400, "Valor do pagamento inválido");
            var cobranca = new Cobranca { Id = Guid.NewGuid().ToString(), Pedido = (string)pedido["order_numberext"], Terminal = id, Valor = Math.Round(valor, 2), DataHora = DateTime.Now };
            cobranca.QrCode = "https://qrbeltaro.com.br/pagar/" + terminal.Loja + "/" + id + "/" + cobranca.Id;
            cobrancas[cobranca.Id] = cobranca;
            return (200, new { success = true, message = "ok", data = new { payment_id = cobranca.Id, order_id = cobranca.Pedido, payment_status = new { id = "6", name = "Aguardando pagamento" },
                date_time = cobranca.DataHora.ToString("s"), qrcode = cobranca.QrCode, wallets = carteiras(terminal.Loja) } });
        }

        (int, object) situacao(string idPagamento)
        {
            if (!cobrancas.TryGetValue(idPagamento, out var c))
                return erro(404, "Pagamento não encontrado");
            bool pago = c.Carteira != null;
            return (200, new { success = true, message = "ok", data = new
            {
                payment_id = c.Id, order_id = c.Pedido, transaction_id = c.Transacao, discount_value = 0.0, value = c.Valor, id_end_to_end = c.FimAFim,
                date_time = c.DataHora, payment_method = c.Metodo ?? string.Empty, remaining_amount = pago ? 0 : c.Valor,
                payment_status = new { id = pago ? 7 : 6, name = pago ? "Transacionado" : "Aguardando pagamento" },
                wallet = pago ? new { cnpj = string.Empty, name = c.Carteira, trading_name = c.Carteira, logo_link = string.Empty, logo_link_download = string.Empty } : null,
                client_payer_payments = new object[0],
            } });
        }

        (int, object) pagar(JObject pedido)
        {
            var cobranca = cobrancas.Values.FirstOrDefault(p => p.QrCode == (string)pedido["qrcode"]);
            string carteira = (string)pedido["wallet"];
            if (cobranca == null)
                return erro(404, "QR code sem cobrança");
            if (cobranca.Carteira != null)
                return erro(409, "Cobrança já paga");
            if (!ler("lojas.cfg")[terminais[cobranca.Terminal].Loja].Split(';').Select(w => w.Trim()).Contains(carteira))
                return erro(409, "Carteira não aceita pela loja");
            cobranca.Carteira = carteira;
            cobranca.Metodo = (string)pedido["payment_method"] ?? "PIX";
            cobranca.Transacao = (cobrancas.Values.Count(p => p.Carteira != null)).ToString("000000");
            cobranca.FimAFim = "E" + Guid.NewGuid().ToString("N").Substring(0, 20).ToUpper();
            return (200, new { success = true, message = "ok", data = new { payment_id = cobranca.Id, value = cobranca.Valor, transaction_id = cobranca.Transacao } });
        }

        (int, object) confirmar(JObject pedido)
        {
            string id = (string)pedido["pos_id"];
            var pagos = (pedido["payments"] ?? new JArray()).Select(p => (string)p["payment_id"]).ToList();
            if (pagos.Count == 0 || pagos.Any(p => p == null || !cobrancas.TryGetValue(p, out var c) || c.Terminal != id || c.Carteira == null))
                return erro(409, "Pagamento não pago neste PDV");
            File.AppendAllLines(Path.Combine(pasta, "confirmados.txt"), pagos.Select(p => string.Join(";", p, cobrancas[p].Pedido,
                cobrancas[p].Valor.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), cobrancas[p].Carteira)));
            return (200, new { success = true, message = "ok", data = new { pos_id = id, date_time = DateTime.Now, date_confirm = DateTime.Now,
                payments = pagos.Select(p => new { payment_id = p, payment_methods = cobrancas[p].Metodo, report = string.Empty }) } });
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8102/wallet-hub-qrlinx/v1/";
            new ServidorQrBeltaro(prefixo).Iniciar();
            Console.WriteLine("QR Beltaro (stand-in) em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
