/*
 * Stand-in for the public company-registry (CNPJ) lookup service the till calls (001 ApiCNPJ, from the
 * walk-in customer's screen and the SmartPOS customer search), at cfwin.ini [APICNPJ] Url:
 *   GET <prefixo>office/<cnpj>   200 with the company of that CNPJ (taxID, alias, company.name, status,
 *                                address with municipality, street, number, details, district, city,
 *                                state, zip and country, phones, emails); 400 for a CNPJ whose length or
 *                                check digits are wrong; 404 for one it does not hold
 * Its data is the folder named by RENLAZA_APICNPJ (default /var/lib/renlaza/apicnpj), read at each
 * request: empresas.cfg, one company a line (CNPJ=razão social;nome fantasia;logradouro;número;
 * complemento;bairro;código IBGE do município;cidade;UF;CEP;telefone com DDD;e-mail), empty fields left out.
 *   mono ApiCnpj.exe [prefixo]     (default http://localhost:8113/)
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

namespace ServicoApiCnpj
{
    public class ServidorApiCnpj
    {
        readonly HttpListener listener = new HttpListener();
        readonly string pasta;

        public ServidorApiCnpj(string prefixo, string pasta = null)
        {
            listener.Prefixes.Add(prefixo);
            this.pasta = pasta ?? Environment.GetEnvironmentVariable("RENLAZA_APICNPJ") ?? "/var/lib/renlaza/apicnpj";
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
                (int status, object resposta) resultado = contexto.Request.HttpMethod == "GET" && rota.Contains("/office/")
                    ? empresa(rota.Substring(rota.LastIndexOf('/') + 1))
                    : (404, new { message = "Not found" });
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(resultado.resposta));
                contexto.Response.StatusCode = resultado.status;
                contexto.Response.ContentType = "application/json";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        static bool cnpjValido(string cnpj)
        {
            if (cnpj.Length != 14 || !cnpj.All(char.IsDigit) || cnpj.Distinct().Count() == 1)
                return false;
            int digito(int tamanho)
            {
                int soma = 0;
                for (int i = 0; i < tamanho; i++)
                    soma += (cnpj[i] - '0') * (((tamanho - 1 - i) % 8) + 2);
                return soma % 11 < 2 ? 0 : 11 - soma % 11;
            }
            return digito(12) == cnpj[12] - '0' && digito(13) == cnpj[13] - '0';
        }

        (int, object) empresa(string cnpj)
        {
            if (!cnpjValido(cnpj))
                return (400, new { message = "taxId must be a valid CNPJ" });
            string caminho = Path.Combine(pasta, "empresas.cfg");
            string linha = !File.Exists(caminho) ? null
                : File.ReadAllLines(caminho, Encoding.UTF8).FirstOrDefault(l => l.Trim().StartsWith(cnpj + "="));
            if (linha == null)
                return (404, new { message = "Office not found" });
            string[] campos = linha.Substring(linha.IndexOf('=') + 1).Split(';').Select(v => v.Trim()).Concat(Enumerable.Repeat(string.Empty, 12)).ToArray();
            string valor(int i) => campos[i].Length > 0 ? campos[i] : null;
            string telefone = new string(campos[10].Where(char.IsDigit).ToArray());
            return (200, new JObject
            {
                ["update"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"), ["taxID"] = cnpj, ["alias"] = valor(1), ["head"] = cnpj.Substring(8, 4) == "0001",
                ["company"] = new JObject { ["name"] = campos[0] },
                ["statusDate"] = "2005-11-03", ["status"] = new JObject { ["id"] = 2, ["text"] = "Ativa" },
                ["address"] = new JObject
                {
                    ["municipality"] = valor(6), ["street"] = valor(2), ["number"] = valor(3), ["details"] = valor(4), ["district"] = valor(5),
                    ["city"] = valor(7), ["state"] = valor(8), ["zip"] = valor(9), ["country"] = new JObject { ["id"] = 76, ["name"] = "Brasil" },
                },
                ["phones"] = new JArray(telefone.Length < 10 ? new JObject[0] : new[] { new JObject
                    { ["type"] = telefone.Length == 11 ? "MOBILE" : "LANDLINE", ["area"] = telefone.Substring(0, 2), ["number"] = telefone.Substring(2) } }),
                ["emails"] = new JArray(campos[11].Length == 0 ? new JObject[0] : new[] { new JObject
                    { ["ownership"] = "CORPORATE", ["address"] = campos[11], ["domain"] = campos[11].Substring(campos[11].IndexOf('@') + 1) } }),
            });
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8113/";
            new ServidorApiCnpj(prefixo).Iniciar();
            Console.WriteLine("ApiCnpj (stand-in) em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
