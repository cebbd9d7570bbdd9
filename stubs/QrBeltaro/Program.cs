/*
 * Stand-in for the QR Beltaro wallet payment hub as the till reaches it (001 QrBeltaro.cs) at the
 * address of cfwin.ini [QRBELTARO] Url, for the calls the till makes before a payment: the
 * terminal's activation and deactivation and the search of its QR code.
 *   PATCH <prefixo>pos/status        {status:"active"|"desactive", store_cnpj, pos_description,
 *                                    external_code, formatqr}: activates the store's POS of that
 *                                    external code (a new pos_id) or deactivates it;
 *                                    {success,message,data:{pos_id,store_cnpj,pos_description,date_active}}
 *   GET   <prefixo>qrcode/search?store_cnpj=..&pos_id=..   the active POS's QR code and the
 *                                    store's wallets {success,message,data:{store_cnpj,qrcode,wallets}}
 * Every call needs the headers Ocp-Apim-Subscription-Key and Apim-Company-Channel of a line of
 * chaves.cfg; refusals answer 401/404/409 with {error:{code,type,message,languages:[{tag:"pt-br",..}]}}.
 * The payment calls (pos/payment...) are not stood in: the till makes them only after
 * QrBeltaro.Inicializar, which its licence check stops here.
 * Its data is the folder named by RENLAZA_QRBELTARO (default /var/lib/renlaza/qrbeltaro), read at
 * each request: chaves.cfg (subscription key=channel) and lojas.cfg (store CNPJ=wallet;wallet...,
 * the wallets that pay the store's QR codes). The POS activated live while it runs.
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
                    if (!ler("chaves.cfg").TryGetValue(pedido.Headers["Ocp-Apim-Subscription-Key"] ?? string.Empty, out string canal) || canal != pedido.Headers["Apim-Company-Channel"])
                        resultado = erro(401, "Chave de assinatura ou canal inválido");
                    else if (pedido.HttpMethod == "PATCH" && rota.EndsWith("/pos/status"))
                        resultado = status(JObject.Parse(corpo));
                    else if (pedido.HttpMethod == "GET" && rota.EndsWith("/qrcode/search"))
                        resultado = qrCode(pedido.QueryString["store_cnpj"], pedido.QueryString["pos_id"]);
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
            var carteiras = ler("lojas.cfg")[loja].Split(';').Where(c => c.Trim().Length > 0)
                .Select(c => new { cnpj = string.Empty, name = c.Trim(), trading_name = c.Trim(), logo_link = string.Empty, logo_link_download = string.Empty });
            return (200, new { success = true, message = "ok", data = new { store_cnpj = loja, qrcode = "https://qrbeltaro.com.br/pagar/" + loja + "/" + id, wallets = carteiras } });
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
