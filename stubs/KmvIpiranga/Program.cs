/*
 * Stand-in for the KMV (Km de Vantagens) loyalty service of Ipiranga as the till calls it
 * (001 ServicosIpiranga: ComunicacaoIpiranga, ServicoKmv/ComunicacaoKmvIpiranga) at the addresses of
 * the integration parameter (BaseUrlToken, BaseUrlSignup, BaseUrlCheckIn, BaseUrlCheckOut, BaseUrlCancel):
 *   POST <prefixo>token     form grant_type=client_credentials, client_id, client_secret: 200
 *                           {"access_token","token_type","expires_in"} for a known client, 401 otherwise
 *   POST <prefixo>signup    with the bearer of an integration client: for a station of postos.cfg, 201 with
 *                           one client id and secret a PDV ({"pdvsCredentials":{"credentialsPdvs":[..]}})
 *   POST <prefixo>checkout  accrual, with a PDV bearer: the participant (carrinho.consumidor.cpf; vipCPF is the
 *                           attendant's) earns, for each item of a product of produtos.cfg, quantity x value x
 *                           its km a real; 200 {msg_kmv,nsu_origem,saldo_km,valor_acumulado}; 422 {code,message,
 *                           details:{..,codigo_erro}} for a CPF that is no participant or no earning item
 *   POST <prefixo>checkin   redemption, with a PDV bearer: with the participant's password, each item marked
 *                           resgate.resgatar costs quantity x value x its km a real redeemed; 200 {produtos:[{
 *                           codigo_produto,nsu_origem,nsu_destino,msg_kmv,saldo_km,saldo_reais,valor_resgatado,
 *                           codigo_erro}],todos_produtos_resgatados}; 422 with the same details for a wrong
 *                           password (invalid_password) or when no item could be redeemed
 *   POST <prefixo>cancel    with a PDV bearer: undoes each nsuOrigem of codigosNsu (accrual or redemption);
 *                           200 {codigos_nsu:[{nsu_origem,msg_kmv,codigo_erro}]}
 * Its data is the folder named by RENLAZA_KMV (default /var/lib/renlaza/kmv), read at each request:
 * clientes.cfg (client_id=client_secret), postos.cfg (CodigoPontoVenda=CodigoComponenteCorporativo),
 * participantes.cfg (CPF=password;starting km balance) and produtos.cfg (Ipiranga product
 * code=km earned a real;km a real redeemed). Balances, NSUs, PDV clients and tokens live while it runs.
 *   mono KmvIpiranga.exe [prefixo]     (default http://localhost:8104/kmv/)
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

namespace ServicoKmvIpiranga
{
    public class ServidorKmv
    {
        readonly HttpListener listener = new HttpListener();
        readonly string pasta;
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        readonly Dictionary<string, string> clientesPdv = new Dictionary<string, string>();
        // CPF -> km earned or spent since the start (added to the starting balance).
        readonly Dictionary<string, double> movimentos = new Dictionary<string, double>();
        // nsuOrigem -> (CPF, km moved), for the cancellation.
        readonly Dictionary<string, (string Cpf, double Km)> nsus = new Dictionary<string, (string, double)>();

        public ServidorKmv(string prefixo, string pasta = null)
        {
            listener.Prefixes.Add(prefixo);
            this.pasta = pasta ?? Environment.GetEnvironmentVariable("RENLAZA_KMV") ?? "/var/lib/renlaza/kmv";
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
                    string rota = contexto.Request.Url.AbsolutePath.TrimEnd('/');
                    string autorizacao = contexto.Request.Headers["Authorization"] ?? string.Empty;
                    tokens.TryGetValue(autorizacao.StartsWith("Bearer ") ? autorizacao.Substring(7) : string.Empty, out string cliente);
                    try
                    {
                        if (rota.EndsWith("/token"))
                            resultado = token(corpo);
                        else if (rota.EndsWith("/signup"))
                            resultado = cliente == null || clientesPdv.ContainsKey(cliente) ? (401, new { message = "Token inválido" }) : signup(JObject.Parse(corpo));
                        else if (cliente == null || !clientesPdv.ContainsKey(cliente))
                            resultado = (401, new { message = "Token de PDV inválido" });
                        else if (rota.EndsWith("/checkout"))
                            resultado = acumular(JObject.Parse(corpo));
                        else if (rota.EndsWith("/checkin"))
                            resultado = resgatar(JObject.Parse(corpo));
                        else if (rota.EndsWith("/cancel"))
                            resultado = cancelar(JObject.Parse(corpo));
                        else
                            resultado = (404, new { message = "Rota não encontrada" });
                    }
                    catch (JsonException ex)
                    {
                        resultado = (400, new { message = ex.Message });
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

        static double numero(string texto) => double.Parse(texto.Trim(), CultureInfo.InvariantCulture);

        (int, object) token(string corpo)
        {
            var campos = corpo.Split('&').Where(c => c.Contains("=")).ToDictionary(c => WebUtility.UrlDecode(c.Substring(0, c.IndexOf('='))), c => WebUtility.UrlDecode(c.Substring(c.IndexOf('=') + 1)));
            campos.TryGetValue("client_id", out string id);
            campos.TryGetValue("client_secret", out string segredo);
            bool valido = id != null && (ler("clientes.cfg").TryGetValue(id, out string segredoCliente) && segredoCliente == segredo || clientesPdv.TryGetValue(id, out string segredoPdv) && segredoPdv == segredo);
            if (!campos.TryGetValue("grant_type", out string tipo) || tipo != "client_credentials" || !valido)
                return (401, new { error = "invalid_client" });
            string novo = Guid.NewGuid().ToString("N");
            tokens[novo] = id;
            // A token stays valid for as long as the process runs, even though the reply gives
            // expires_in 3600. Under OAuth 2.0 that figure is the token's lifetime in seconds,
            // after which the issuing server no longer honours it.
            return (200, new { access_token = novo, token_type = "Bearer", expires_in = 3600 });
        }

        (int, object) signup(JObject pedido)
        {
            int posto = (int?)pedido["CodigoPontoVenda"] ?? 0;
            if (!ler("postos.cfg").TryGetValue(posto.ToString(), out string componente))
                return (404, new { message = "Ponto de venda não cadastrado" });
            if (componente != ((int?)pedido["CodigoComponenteCorporativo"] ?? 0).ToString())
                return (422, new { message = "Componente corporativo não corresponde ao ponto de venda" });
            var pdvs = pedido["NumerosPdv"]?.Values<int>().ToList() ?? new List<int>();
            if (pdvs.Count == 0)
                return (422, new { message = "Nenhum PDV informado" });
            var credenciais = pdvs.Select(numeroPdv =>
            {
                string id = "kmv-" + posto + "-" + numeroPdv;
                if (!clientesPdv.ContainsKey(id))
                    clientesPdv[id] = Guid.NewGuid().ToString("N");
                return new { clientId = id, clientSecret = clientesPdv[id] };
            }).ToList();
            return (201, new { pdvsCredentials = new { credentialsPdvs = credenciais } });
        }

        /// <summary>The participant's balance in km, or null for a CPF that is no participant.</summary>
        double? saldo(string cpf, out string senha)
        {
            senha = null;
            if (cpf == null || !ler("participantes.cfg").TryGetValue(cpf, out string dados))
                return null;
            string[] partes = dados.Split(';');
            senha = partes[0].Trim();
            movimentos.TryGetValue(cpf, out double movimento);
            return (partes.Length > 1 ? numero(partes[1]) : 0) + movimento;
        }

        void movimentar(string cpf, string nsu, double km)
        {
            movimentos[cpf] = (movimentos.TryGetValue(cpf, out double anterior) ? anterior : 0) + km;
            nsus[nsu] = (cpf, km);
        }

        (int, object) acumular(JObject pedido)
        {
            string cpf = (string)pedido["carrinho"]?["consumidor"]?["cpf"];
            string nsu = (string)pedido["acumulo"]?["nsuOrigem"] ?? Guid.NewGuid().ToString("N");
            var produtos = ler("produtos.cfg");
            double reais = 0, km = 0;
            foreach (JToken item in pedido["carrinho"]?["itens"] ?? new JArray())
                if (produtos.TryGetValue((string)item["codigoInternoProdutoIpiranga"] ?? string.Empty, out string regra))
                {
                    double valor = (double)item["quantidade"] * (double)item["valor"];
                    reais += valor;
                    km += Math.Round(valor * numero(regra.Split(';')[0]), 2);
                }
            double? atual = saldo(cpf, out _);
            string erro = atual == null ? "participante_nao_cadastrado" : km <= 0 ? "nenhum_produto_participante" : null;
            if (erro != null)
                return (422, new { code = "422", message = "Acúmulo recusado", name = "UnprocessableEntity", details = new { msg_kmv = "Acúmulo recusado: " + erro, nsu_origem = nsu, saldo_km = atual, codigo_erro = erro } });
            movimentar(cpf, nsu, km);
            return (200, new { msg_kmv = string.Format(CultureInfo.InvariantCulture, "Você acumulou {0:0.##} km", km), nsu_origem = nsu, saldo_km = Math.Round(atual.Value + km, 2), valor_acumulado = km });
        }

        (int, object) resgatar(JObject pedido)
        {
            string cpf = (string)pedido["carrinho"]?["consumidor"]?["cpf"];
            double? atual = saldo(cpf, out string senha);
            bool senhaValida = atual != null && senha == (string)pedido["carrinho"]?["consumidor"]?["senhaKmv"];
            var produtos = ler("produtos.cfg");
            var respostas = new List<(string Erro, object Produto)>();
            foreach (JToken item in (pedido["carrinho"]?["itens"] ?? new JArray()).Where(i => (bool?)i["resgate"]?["resgatar"] == true))
            {
                string codigo = (string)item["codigoInternoProdutoIpiranga"] ?? string.Empty, nsu = (string)item["resgate"]["nsuOrigem"];
                double valor = Math.Round((double)item["quantidade"] * (double)item["valor"], 2), kmPorReal = 0;
                string erro = atual == null ? "participante_nao_cadastrado" : !senhaValida ? "invalid_password"
                    : !produtos.TryGetValue(codigo, out string regra) || (kmPorReal = numero(regra.Split(';').Last())) <= 0 ? "produto_nao_participante"
                    : atual < valor * kmPorReal ? "saldo_insuficiente" : null;
                double custo = erro == null ? Math.Round(valor * kmPorReal, 2) : 0;
                if (erro == null)
                {
                    movimentar(cpf, nsu, -custo);
                    atual = Math.Round(atual.Value - custo, 2);
                }
                respostas.Add((erro, new
                {
                    codigo_produto = codigo, nsu_origem = nsu, nsu_destino = erro == null ? Guid.NewGuid().ToString("N") : null,
                    msg_kmv = erro == null ? string.Format(CultureInfo.InvariantCulture, "Resgatados {0:0.##} km", custo) : "Resgate recusado: " + erro,
                    saldo_km = atual, saldo_reais = atual != null && kmPorReal > 0 ? Math.Round(atual.Value / kmPorReal, 2) : (double?)null,
                    valor_resgatado = erro == null ? valor : (double?)null, codigo_erro = erro,
                }));
            }
            bool algum = respostas.Any(r => r.Erro == null);
            var detalhes = new { produtos = respostas.Select(r => r.Produto), todos_produtos_resgatados = algum && respostas.All(r => r.Erro == null) };
            return algum ? (200, (object)detalhes) : (422, new { code = "422", message = "Resgate recusado", name = "UnprocessableEntity", details = detalhes });
        }

        (int, object) cancelar(JObject pedido)
        {
            var respostas = (pedido["codigosNsu"] ?? new JArray()).Select(c => (string)c["nsuOrigem"]).Select(nsu =>
            {
                if (nsu == null || !nsus.TryGetValue(nsu, out var movimento))
                    return new { nsu_origem = nsu, msg_kmv = "NSU não encontrado", codigo_erro = "nsu_nao_encontrado" };
                nsus.Remove(nsu);
                movimentos[movimento.Cpf] -= movimento.Km;
                return new { nsu_origem = nsu, msg_kmv = "Cancelado", codigo_erro = (string)null };
            }).ToList();
            return (200, new { codigos_nsu = respostas });
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8104/kmv/";
            new ServidorKmv(prefixo).Iniciar();
            Console.WriteLine("KMV (stand-in) em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
