/*
 * Stand-in for the CRM that tells each station (by CNPJ) whether it may send its data to the data
 * lake, as the queue publisher (part 026, CRMHttp) asks it:
 *   GET <prefixo>?acao=estaLiberado&cnpj=N    {"erro":0,"mensagem":{"envioLiberado":..,"resetEnvio":..}}
 *   GET <prefixo>?acao=confirmarReset&cnpj=N  clears the reset asked for N; same answer afterwards
 *   any other acao, or no cnpj                {"erro":1,"mensagem":null}
 * The CRM's data is the file liberacoes.cfg in the folder named by RENLAZA_CRM (default
 * /var/lib/renlaza/crm), read at each request, one line a station: CNPJ=S (enabled), CNPJ=N
 * (disabled) or CNPJ=S;reset (enabled and asked to start over). A station not listed is disabled.
 * confirmarReset rewrites that station's line without ";reset".
 * It also gives the data-lake settings, as the queue consumer (part 011, CRM.getConfigDataLake) asks:
 *   GET <prefixo>?config=2    {"erro":0,"mensagem":"<the settings, encrypted>"}; {"erro":1,"mensagem":null}
 *                             when it holds none
 * The settings are datalake.json in the same folder (the JSON of 011's DataLake: usuario, senha,
 * urlToken, urlLojas, ..., tempoExpiracaoToken), sent as that class's CRM.decrypt256 reads them: Rijndael
 * with 256-bit key and block, CBC, zero padding, a random IV appended after "-[--IV-[-", Base64 with "+"
 * written "**"; the key is the 32 characters in chave.cfg there (the stations hold it as ServidorCRM.Chave).
 *   mono CRM.exe [prefixo]     (default http://localhost:8096/crm/; runs until the process ends)
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace CRM
{
    public static class Program
    {
        static string ArquivoLiberacoes => Path.Combine(Environment.GetEnvironmentVariable("RENLAZA_CRM") ?? "/var/lib/renlaza/crm", "liberacoes.cfg");

        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://localhost:8096/crm/");
            listener.Start();
            while (true)
            {
                HttpListenerContext contexto = listener.GetContext();
                object resposta;
                lock (ArquivoLiberacoes)
                    resposta = contexto.Request.QueryString["config"] == "2" ? ResponderConfiguracaoDataLake() : Responder(contexto.Request.QueryString["acao"], contexto.Request.QueryString["cnpj"]);
                byte[] corpo = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(resposta));
                contexto.Response.ContentType = "application/json";
                contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                contexto.Response.Close();
            }
        }

        static object ResponderConfiguracaoDataLake()
        {
            string pasta = Path.GetDirectoryName(ArquivoLiberacoes);
            if (!File.Exists(Path.Combine(pasta, "datalake.json")) || !File.Exists(Path.Combine(pasta, "chave.cfg")))
                return new { erro = 1, mensagem = (object)null };

            Encoding bytes = Encoding.GetEncoding("ISO-8859-1");
            using (var aes = new RijndaelManaged { KeySize = 256, BlockSize = 256, Padding = PaddingMode.Zeros, Mode = CipherMode.CBC })
            {
                aes.Key = bytes.GetBytes(File.ReadAllText(Path.Combine(pasta, "chave.cfg")).Trim());
                aes.GenerateIV();
                byte[] texto = Encoding.ASCII.GetBytes(File.ReadAllText(Path.Combine(pasta, "datalake.json")));
                byte[] cifrado = aes.CreateEncryptor().TransformFinalBlock(texto, 0, texto.Length);
                string mensagem = Convert.ToBase64String(bytes.GetBytes(bytes.GetString(cifrado) + "-[--IV-[-" + bytes.GetString(aes.IV)));
                return new { erro = 0, mensagem = mensagem.Replace("+", "**") };
            }
        }

        static object Responder(string acao, string cnpj)
        {
            if (string.IsNullOrWhiteSpace(cnpj) || (acao != "estaLiberado" && acao != "confirmarReset"))
                return new { erro = 1, mensagem = (object)null };

            string[] linhas = File.Exists(ArquivoLiberacoes) ? File.ReadAllLines(ArquivoLiberacoes) : new string[0];
            int indice = Array.FindIndex(linhas, l => l.Split('=')[0].Trim() == cnpj.Trim());
            string[] valor = indice < 0 ? new[] { "N" } : linhas[indice].Substring(linhas[indice].IndexOf('=') + 1).Split(';').Select(v => v.Trim()).ToArray();
            bool liberado = valor[0].Equals("S", StringComparison.OrdinalIgnoreCase);
            bool reset = valor.Skip(1).Contains("reset");

            if (acao == "confirmarReset" && reset)
            {
                linhas[indice] = cnpj.Trim() + "=" + valor[0];
                File.WriteAllLines(ArquivoLiberacoes, linhas);
                reset = false;
            }
            return new { erro = 0, mensagem = new { envioLiberado = liberado, resetEnvio = reset } };
        }
    }
}
