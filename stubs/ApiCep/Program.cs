/*
 * Stand-in for the postal-code (CEP) lookup service the till calls (001 ApiCep, from the walk-in
 * customer's screen), at the base URL of the API_CEP row (the remote parameter User_BELTAROGetCep):
 *   POST <prefixo>auth        JSON name, username, password, email: 200 {"token","exp","message":
 *                             "Validated successfully"} (exp an hour ahead, "ddd, dd MMM yyyy HH:mm:ss GMT")
 *                             for a known user and password, 401 otherwise
 *   GET  <prefixo>cep/<cep>   with the bearer of a token it gave: 200 with the address of that CEP,
 *                             404 for an unknown CEP, 400 for one that is not 8 digits, 401 without a token
 * Its data is the folder named by RENLAZA_APICEP (default /var/lib/renlaza/apicep), read at each
 * request: usuarios.cfg, one user a line (username=password), and ceps.cfg, one CEP a line
 * (CEP=tipo de logradouro;logradouro;bairro;cidade;UF;código IBGE do município). The tokens live
 * while it runs.
 *   mono ApiCep.exe [prefixo]     (default http://localhost:8112/apicep/)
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

namespace ServicoApiCep
{
    public class ServidorApiCep
    {
        readonly HttpListener listener = new HttpListener();
        readonly string pasta;
        readonly HashSet<string> tokens = new HashSet<string>();

        public ServidorApiCep(string prefixo, string pasta = null)
        {
            listener.Prefixes.Add(prefixo);
            this.pasta = pasta ?? Environment.GetEnvironmentVariable("RENLAZA_APICEP") ?? "/var/lib/renlaza/apicep";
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
                    bool autorizado = autorizacao.StartsWith("Bearer ") && tokens.Contains(autorizacao.Substring(7));
                    try
                    {
                        resultado = contexto.Request.HttpMethod == "POST" && rota.EndsWith("/auth") ? autenticar(corpo)
                            : contexto.Request.HttpMethod == "GET" && rota.Contains("/cep/") ? cep(autorizado, rota.Substring(rota.LastIndexOf('/') + 1))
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
                : File.ReadAllLines(caminho, Encoding.UTF8).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
        }

        (int, object) autenticar(string corpo)
        {
            JObject pedido = JObject.Parse(corpo);
            string usuario = (string)pedido["username"] ?? string.Empty;
            if (!ler("usuarios.cfg").TryGetValue(usuario, out string senha) || senha != (string)pedido["password"])
                return (401, new { message = "Invalid credentials" });
            string token = Guid.NewGuid().ToString("N");
            tokens.Add(token);
            string expira = DateTime.UtcNow.AddHours(1).ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture);
            return (200, new { token, exp = expira, message = "Validated successfully" });
        }

        (int, object) cep(bool autorizado, string numero)
        {
            if (!autorizado)
                return (401, new { message = "Token inválido" });
            if (numero.Length != 8 || !numero.All(char.IsDigit))
                return (400, new { message = "CEP inválido" });
            if (!ler("ceps.cfg").TryGetValue(numero, out string linha))
                return (404, new { message = "CEP não encontrado" });
            string[] campos = linha.Split(';');
            var endereco = new JObject
            {
                ["cep"] = numero, ["ativo"] = "S", ["tipologradouro"] = campos[0], ["logradourooficial"] = campos[1],
                ["logradourorecomendado"] = campos[0] + " " + campos[1], ["bairro"] = campos[2], ["cidade"] = campos[3],
                ["UF"] = campos[4], ["ibge"] = campos[5],
            };
            return (200, new JObject { ["linxcep"] = endereco });
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8112/apicep/";
            new ServidorApiCep(prefixo).Iniciar();
            Console.WriteLine("ApiCep (stand-in) em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
