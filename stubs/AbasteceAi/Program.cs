/*
 * Stand-in for the Abastece Aí (Ipiranga) service from which the till fetches the payment QR code
 * (001 ServicosIpiranga: ComunicacaoAbasteceAi, QrCode/ComunicaoQrCode), at the addresses the
 * integration parameter names (BaseUrlToken, BaseUrlSignup, BaseUrlAbasteceAi):
 *   POST <prefixo>token    form grant_type=client_credentials, client_id, client_secret: 200
 *                          {"access_token","token_type","expires_in"} for a known client, 401 otherwise
 *   POST <prefixo>signup   with the bearer of an integration client, JSON CodigoPontoVenda,
 *                          CodigoComponenteCorporativo, NumeroRetaguarda, NumerosPdv: for a station
 *                          registered under that corporate code, 201 with one client id and secret
 *                          a PDV ({"pdvsCredentials":{"credentialsPdvs":[...]}}); 401 / 404 / 422 otherwise
 *   POST <prefixo>qrcode   with the bearer of a PDV client: 200 {"qrCode"} naming the station, the PDV
 *                          and a sequence; 401 otherwise
 * Its data is the folder named by RENLAZA_ABASTECEAI (default /var/lib/renlaza/abasteceai), read at
 * each request: clientes.cfg, one integration client a line (client_id=client_secret), and
 * postos.cfg, one station a line (CodigoPontoVenda=CodigoComponenteCorporativo). The PDV clients
 * and the tokens it gave live while it runs.
 *   mono AbasteceAi.exe [prefixo]     (default http://localhost:8103/abasteceai/)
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

namespace AbasteceAi
{
    public class ServidorAbasteceAi
    {
        readonly HttpListener listener = new HttpListener();
        readonly string pasta;
        // Token -> client (integration client id, or "posto/pdv" for a PDV client).
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        // PDV client id -> (secret, station code, PDV number).
        readonly Dictionary<string, (string Segredo, int Posto, int Pdv)> clientesPdv = new Dictionary<string, (string, int, int)>();
        int sequencia;

        public ServidorAbasteceAi(string prefixo, string pasta = null)
        {
            listener.Prefixes.Add(prefixo);
            this.pasta = pasta ?? Environment.GetEnvironmentVariable("RENLAZA_ABASTECEAI") ?? "/var/lib/renlaza/abasteceai";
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
                    tokens.TryGetValue(autorizacao.StartsWith("Bearer ") ? autorizacao.Substring(7) : string.Empty, out string cliente);
                    try
                    {
                        resultado = rota.EndsWith("/token") ? token(corpo)
                            : rota.EndsWith("/signup") ? signup(cliente, corpo)
                            : rota.EndsWith("/qrcode") ? qrCode(cliente)
                            : (404, new { message = "Rota não encontrada" });
                    }
                    catch (JsonException ex)
                    {
                        resultado = (400, new { message = ex.Message });
                    }
                }
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(resultado.resposta));
                contexto.Response.StatusCode = resultado.status;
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

        (int, object) token(string corpo)
        {
            var campos = corpo.Split('&').Where(c => c.Contains("=")).ToDictionary(c => WebUtility.UrlDecode(c.Substring(0, c.IndexOf('='))), c => WebUtility.UrlDecode(c.Substring(c.IndexOf('=') + 1)));
            campos.TryGetValue("client_id", out string id);
            campos.TryGetValue("client_secret", out string segredo);
            bool integracao = id != null && ler("clientes.cfg").TryGetValue(id, out string segredoIntegracao) && segredoIntegracao == segredo;
            bool pdv = id != null && clientesPdv.TryGetValue(id, out var clientePdv) && clientePdv.Segredo == segredo;
            if (!campos.TryGetValue("grant_type", out string tipo) || tipo != "client_credentials" || !(integracao || pdv))
                return (401, new { error = "invalid_client" });
            string novo = Guid.NewGuid().ToString("N");
            tokens[novo] = id;
            return (200, new { access_token = novo, token_type = "Bearer", expires_in = 3600 });
        }

        (int, object) signup(string cliente, string corpo)
        {
            if (cliente == null || clientesPdv.ContainsKey(cliente))
                return (401, new { message = "Token inválido" });
            JObject pedido = JObject.Parse(corpo);
            int posto = (int?)pedido["CodigoPontoVenda"] ?? 0;
            if (!ler("postos.cfg").TryGetValue(posto.ToString(), out string componente))
                return (404, new { message = "Ponto de venda não cadastrado" });
            if (componente != ((int?)pedido["CodigoComponenteCorporativo"] ?? 0).ToString())
                return (422, new { message = "Componente corporativo não corresponde ao ponto de venda" });
            var pdvs = pedido["NumerosPdv"]?.Values<int>().ToList() ?? new List<int>();
            if (pdvs.Count == 0)
                return (422, new { message = "Nenhum PDV informado" });
            var credenciais = pdvs.Select(numero =>
            {
                string id = posto + "-" + numero;
                if (!clientesPdv.TryGetValue(id, out var existente))
                    clientesPdv[id] = existente = (Guid.NewGuid().ToString("N"), posto, numero);
                return new { clientId = id, clientSecret = existente.Segredo };
            }).ToList();
            return (201, new { numeroRetaguarda = (string)pedido["NumeroRetaguarda"], pdvsCredentials = new { credentialsPdvs = credenciais } });
        }

        (int, object) qrCode(string cliente)
        {
            if (cliente == null || !clientesPdv.TryGetValue(cliente, out var pdv))
                return (401, new { message = "Token de PDV inválido" });
            return (200, new { qrCode = string.Format("https://abasteceai.com.br/pagar?posto={0}&pdv={1}&id={2:D8}", pdv.Posto, pdv.Pdv, ++sequencia) });
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8103/abasteceai/";
            new ServidorAbasteceAi(prefixo).Iniciar();
            Console.WriteLine("Abastece Aí (stand-in) em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
