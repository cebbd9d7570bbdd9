/*
 * Stand-in for the data lake, the server outside the project that the queue consumer (part 011,
 * DataLake) sends the stations' data to, as that class calls it:
 *   POST <prefixo>token     {"username":..,"password":..}: {"token":"<new token>"} when they are the
 *                           login this data lake was started with, 401 otherwise
 *   POST <prefixo><tipo>    (lojas, produtos, clientes, vendedores, vendas, inventario, as the CRM names
 *                           them) with "Authorization: Bearer <a token it handed out>": 200 {} and the
 *                           post is kept; 401 without a valid token, 400 for a body that is not JSON
 * What it received is kept in recebidos.jsonl in the folder named by RENLAZA_DATALAKE (default
 * /var/lib/renlaza/datalake), one line a post: {"tipo":..,"cabecalhos":{the datalake-* headers},"corpo":..}.
 *   mono DataLake.exe [prefixo] [usuario] [senha]   (default http://localhost:8097/datalake/ postofacil postofacil)
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServidorDataLake
{
    public static class Program
    {
        static string ArquivoRecebidos => Path.Combine(Environment.GetEnvironmentVariable("RENLAZA_DATALAKE") ?? "/var/lib/renlaza/datalake", "recebidos.jsonl");

        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8097/datalake/";
            string usuario = args.Length > 1 ? args[1] : "postofacil", senha = args.Length > 2 ? args[2] : "postofacil";
            var tokens = new HashSet<string>();
            Directory.CreateDirectory(Path.GetDirectoryName(ArquivoRecebidos));

            var listener = new HttpListener();
            listener.Prefixes.Add(prefixo);
            listener.Start();
            while (true)
            {
                HttpListenerContext contexto = listener.GetContext();
                string tipo = contexto.Request.Url.AbsolutePath.Substring(new Uri(prefixo).AbsolutePath.Length).Trim('/');
                object resposta = new { };
                JToken corpo = null;
                try
                {
                    using (var leitor = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                        corpo = JToken.Parse(leitor.ReadToEnd());
                }
                catch (JsonException)
                {
                }

                if (contexto.Request.HttpMethod != "POST" || corpo == null)
                    contexto.Response.StatusCode = 400;
                else if (tipo == "token")
                {
                    if ((string)corpo["username"] == usuario && (string)corpo["password"] == senha)
                    {
                        string token = Guid.NewGuid().ToString("N");
                        tokens.Add(token);
                        resposta = new { token };
                    }
                    else
                        contexto.Response.StatusCode = 401;
                }
                else if (!tokens.Contains((contexto.Request.Headers["Authorization"] ?? string.Empty).Replace("Bearer ", string.Empty)))
                    contexto.Response.StatusCode = 401;
                else
                {
                    var cabecalhos = contexto.Request.Headers.AllKeys.Where(c => c.StartsWith("datalake-")).ToDictionary(c => c, c => contexto.Request.Headers[c]);
                    File.AppendAllText(ArquivoRecebidos, JsonConvert.SerializeObject(new { tipo, cabecalhos, corpo }) + "\n");
                }

                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(resposta));
                contexto.Response.ContentType = "application/json";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }
    }
}
