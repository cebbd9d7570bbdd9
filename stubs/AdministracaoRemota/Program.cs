/*
 * Stand-in for the remote administration service from which the programs read their remote parameters
 * (001 AdministracaoRemota.LerParametroRemoto, at cfwin.ini [RENLAZA] UrlAdministracaoRemota):
 *   GET <prefixo>parametros/<nome>   200 {"erro":false,"conteudo":...} with the parameter's value
 *                                    (a JSON object or array as such, other text as a string);
 *                                    404 {"erro":true} for a parameter it does not hold
 * Its data is the folder named by RENLAZA_ADMINISTRACAO (default /var/lib/renlaza/administracao),
 * one file a parameter, named <nome>.json, read at each request.
 *   mono AdministracaoRemota.exe [prefixo]     (default http://localhost:8115/)
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServicoAdministracaoRemota
{
    public class ServidorAdministracaoRemota
    {
        readonly HttpListener listener = new HttpListener();
        readonly string pasta;

        public ServidorAdministracaoRemota(string prefixo, string pasta = null)
        {
            listener.Prefixes.Add(prefixo);
            this.pasta = pasta ?? Environment.GetEnvironmentVariable("RENLAZA_ADMINISTRACAO") ?? "/var/lib/renlaza/administracao";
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
                string rota = contexto.Request.Url.AbsolutePath.TrimEnd('/');
                int barra = rota.LastIndexOf("/parametros/", StringComparison.Ordinal);
                string nome = barra < 0 ? string.Empty : Uri.UnescapeDataString(rota.Substring(barra + 12));
                string arquivo = Path.Combine(pasta, nome + ".json");
                object resposta;
                if (nome.Length > 0 && nome.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && File.Exists(arquivo))
                {
                    string valor = File.ReadAllText(arquivo, Encoding.UTF8).Trim();
                    JToken conteudo;
                    try { conteudo = valor.StartsWith("{") || valor.StartsWith("[") ? JToken.Parse(valor) : valor; }
                    catch (JsonException) { conteudo = valor; }
                    resposta = new JObject { ["erro"] = false, ["conteudo"] = conteudo };
                    contexto.Response.StatusCode = 200;
                }
                else
                {
                    resposta = new { erro = true };
                    contexto.Response.StatusCode = 404;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(resposta));
                contexto.Response.ContentType = "application/json";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8115/";
            new ServidorAdministracaoRemota(prefixo).Iniciar();
            Console.WriteLine("Administração remota (stand-in) em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
