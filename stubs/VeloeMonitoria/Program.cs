/*
 * Stand-in for the Veloe monitoring service the till pings while its Veloe integration runs
 * (001 Veloe.RealizarPingMonitoriaVeloe), at the address of the cfwin.ini setting
 * [VELOE] UrlMonitoria:
 *   POST <prefixo>auth/v1/authentication/token   header Authorization, form scope and
 *        grant_type=client_credentials: for a known Authorization with its scope, 200
 *        {"access_token","expires_in"}; 401 {"error","error_description","codeStatus"} otherwise
 *   POST <prefixo>telemetria-ec/v1/ping          headers Authorization and token (one it gave to that
 *        Authorization), JSON {"idEc","cnpj"} with a 14-digit CNPJ: the ping is recorded and
 *        answered 200 {}; 401 / 400 otherwise
 * Its data is the folder named by RENLAZA_VELOE (default /var/lib/renlaza/veloe): clientes.cfg,
 * one client a line (scope=Authorization value), read at each request; each ping received is
 * appended to pings.log (date and time;idEc;cnpj). The tokens it gave live while it runs.
 *   mono VeloeMonitoria.exe [prefixo]     (default http://localhost:8109/)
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

namespace VeloeMonitoria
{
    public class ServidorVeloe
    {
        readonly HttpListener listener = new HttpListener();
        readonly string pasta;
        // Token -> Authorization value of the client it was given to.
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        public ServidorVeloe(string prefixo, string pasta = null)
        {
            listener.Prefixes.Add(prefixo);
            this.pasta = pasta ?? Environment.GetEnvironmentVariable("RENLAZA_VELOE") ?? "/var/lib/renlaza/veloe";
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
                    try
                    {
                        resultado = contexto.Request.HttpMethod != "POST" ? (405, new { error = "method_not_allowed" })
                            : rota.EndsWith("/auth/v1/authentication/token") ? token(autorizacao, corpo)
                            : rota.EndsWith("/telemetria-ec/v1/ping") ? ping(autorizacao, contexto.Request.Headers["token"], corpo)
                            : (404, (object)new { error = "not_found" });
                    }
                    catch (JsonException ex)
                    {
                        resultado = (400, new { error = "invalid_request", error_description = ex.Message, codeStatus = 400 });
                    }
                }
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(resultado.resposta));
                contexto.Response.StatusCode = resultado.status;
                contexto.Response.ContentType = "application/json";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        // Whether a line of clientes.cfg gives that Authorization value that scope.
        bool clienteAutorizado(string autorizacao, string escopo)
        {
            string caminho = Path.Combine(pasta, "clientes.cfg");
            return File.Exists(caminho) && File.ReadAllLines(caminho).Where(l => l.Contains("="))
                .Any(l => l.Substring(0, l.IndexOf('=')).Trim() == escopo && l.Substring(l.IndexOf('=') + 1).Trim() == autorizacao);
        }

        (int, object) token(string autorizacao, string corpo)
        {
            var campos = corpo.Split('&').Where(c => c.Contains("=")).ToDictionary(c => WebUtility.UrlDecode(c.Substring(0, c.IndexOf('='))), c => WebUtility.UrlDecode(c.Substring(c.IndexOf('=') + 1)));
            campos.TryGetValue("scope", out string escopo);
            campos.TryGetValue("grant_type", out string tipo);
            if (tipo != "client_credentials" || !clienteAutorizado(autorizacao, escopo))
                return (401, new { error = "invalid_client", error_description = "Cliente ou escopo não autorizado", codeStatus = 401 });
            string novo = Guid.NewGuid().ToString("N");
            tokens[novo] = autorizacao;
            return (200, new { access_token = novo, expires_in = "3600" });
        }

        (int, object) ping(string autorizacao, string token, string corpo)
        {
            if (token == null || !tokens.TryGetValue(token, out string cliente) || cliente != autorizacao)
                return (401, new { error = "invalid_token", codeStatus = 401 });
            JObject requisicao = JObject.Parse(corpo);
            string cnpj = (string)requisicao["cnpj"] ?? string.Empty;
            if (cnpj.Length != 14 || !cnpj.All(char.IsDigit))
                return (400, new { error = "invalid_request", error_description = "CNPJ inválido", codeStatus = 400 });
            Directory.CreateDirectory(pasta);
            File.AppendAllText(Path.Combine(pasta, "pings.log"), string.Format("{0:yyyy-MM-ddTHH:mm:ss};{1};{2}\n", DateTime.Now, (int?)requisicao["idEc"] ?? 0, cnpj));
            return (200, new { });
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8109/";
            new ServidorVeloe(prefixo).Iniciar();
            Console.WriteLine("Monitoria Veloe (stand-in) em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
