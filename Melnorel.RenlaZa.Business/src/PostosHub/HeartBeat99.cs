/*
 * Sends a signed heartbeat POST that keeps the company marked as online with the partner API.
 * Heartbeat loads credentials from the database first, or else from the remote administration
 * parameter, which is then saved to the database. It builds a JSON body with the CNPJ, signs it
 * with an uppercase SHA-256 digest of method, path, timestamp, random nonce, body and secret, and
 * sends the signature in the Authorization header. It makes up to three attempts, five seconds
 * apart, and logs failures to a text file instead of throwing. Both credential sources pick the
 * row for the environment derived from Sistema.ModoDesenvolvimento.
 */
using AMS.Profile;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Melnorel.RenlaZa.Business.PostosHub
{
    /// <summary>
    /// Classe responsável por manter o heartbeat para a API da 99
    /// </summary>
    public static class HeartBeat99
    {
        /// <summary>
        /// A single shared instance that only GerarNonceStr uses.
        /// </summary>
        private static readonly RandomNumberGenerator RANDOM = RandomNumberGenerator.Create();

        /// <summary>
        /// Used both as the request path and as the second line of the signed string, so a change
        /// here changes both.
        /// </summary>
        private const string ENDPOINT = "/open/rms/heartbeat";

        // Caracteres disponíveis para geração do nonceStr, que podem ser [a~z], [A~Z], [0~9].
        private const string SYMBOLS = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// Retorna as credenciais da API da 99
        /// </summary>
        /// <returns></returns>
        public static Api99 ObterCredenciaisApi()
        {
            // The remote parameter is read only when there is no session or no database row for
            // the current environment.
            var credenciais = ObterCredenciaisApiBancoDados() ?? ObterCredenciaisApiAdmRestrita();

            // The null check only adds a log line; the caller still receives null.
            if (credenciais == null)
            {
                Util.GerarLog(TiposLog.ArquivoTXT, "APP 99 - HEARTBEAT " + "[ERRO: Falha ao obter credenciais da API.]");
                return null;
            }

            return credenciais;
        }

        /// <summary>
        /// Realiza o heartbeat da 99, responsável por manter a empresa online na rede ov99.
        /// Ele indica quando a empresa está ativa e pronta para receber ordens de serviço (OS).
        /// </summary>
        /// <returns>Retorna verdadeiro se o envio da requisição for bem-sucedido, retorna falso caso contrário</returns>
        public static bool Heartbeat()
        {
            int limiteTentativas = 3;

            // Each attempt reloads the credentials and builds a new nonce and timestamp, so a
            // retry never reuses the values of a failed attempt.
            for (int tentativa = 1; tentativa <= limiteTentativas; tentativa++)
            {
                try
                {
                    var credenciais = ObterCredenciaisApi();

                    if (credenciais == null)
                    {
                        Util.GerarLog(TiposLog.ArquivoTXT, "APP 99 - HEARTBEAT " + "[ERRO: Credenciais não encontradas.]");

                        // Missing credentials end the loop at once, with no retry and no sleep.
                        return false;
                    }

                    string cnpj = ObterCnpjEmpresa();
                    string nonceStr = GerarNonceStr();
                    // This is computed once because the same seconds value goes into both the
                    // signature and the header.
                    long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                    var body = new { shopId = cnpj };
                    // This exact string is both hashed and sent, so it must not be serialized
                    // again between the two steps.
                    var bodyAsJson = JsonConvert.SerializeObject(body);
                    var signature = GerarAssinatura(bodyAsJson, timestamp, nonceStr, credenciais.Secret);

                    var authHeader = new
                    {
                        api_key = credenciais.Key,
                        nonce_string = nonceStr,
                        timestamp = timestamp.ToString(),
                        signature = signature
                    };

                    // The header value is the scheme prefix, a pipe, then the JSON of key, nonce,
                    // timestamp as a string, and signature.
                    string cabecalhoAutenticacao = $"DIDI-AUTH-SHA256|{JsonConvert.SerializeObject(authHeader)}";

                    var response = EnviarRequisicao(cabecalhoAutenticacao, bodyAsJson, credenciais);

                    // Only 200 counts as success; any other status, including other 2xx codes,
                    // uses up an attempt.
                    if (response?.StatusCode == System.Net.HttpStatusCode.OK)
                        return true;

                    Util.GerarLog(TiposLog.ArquivoTXT, $"APP 99 - HEARTBEAT " + $"[AVISO: Tentativa {tentativa} de {limiteTentativas} falhou. StatusCode: {response.StatusCode}]");
                }
                catch (Exception ex)
                {
                    // Network, URI and database exceptions are logged and use up an attempt
                    // instead of propagating.
                    Util.GerarLog(TiposLog.ArquivoTXT, $"APP 99 - HEARTBEAT " + $"[ERRO: Erro durante a tentativa {tentativa} de {limiteTentativas}: {ex.Message}]");
                }

                // The sleep also runs after the last failed attempt, so a full failure blocks the
                // calling thread for about 15 seconds.
                Thread.Sleep(5000);
            }

            Util.GerarLog(TiposLog.ArquivoTXT, "APP 99 - HEARTBEAT " + "[ERRO: Falha ao enviar a requisição após 3 tentativas.]");

            return false;
        }

        /// <summary>
        /// Retorna as credenciais de acesso a API da 99 do banco de dados
        /// </summary>
        /// <returns></returns>
        private static Api99 ObterCredenciaisApiBancoDados()
        {
            // Returning null without a session makes ObterCredenciaisApi fall back to the remote
            // parameter.
            if (Sistema.Sessao == null) return null;

            DAO.LimparSessaoAcessoBancoDados();

            TiposAmbiente ambiente = Sistema.ModoDesenvolvimento ? TiposAmbiente.Desenvolvimento : TiposAmbiente.Homologacao;
            // SingleOrDefault gives null when no row matches, and NHibernate throws if the same
            // environment has more than one row.
            var credenciais = Sistema.Sessao.QueryOver<Api99>().Where(x => x.AmbienteNumerico == Util.GetId(ambiente)).SingleOrDefault();

            return credenciais;
        }

        /// <summary>
        /// Retorna as credenciais de acesso a API da 99 da configuração de administração restrita
        /// </summary>
        /// <returns></returns>
        private static Api99 ObterCredenciaisApiAdmRestrita()
        {
            TiposAmbiente ambiente = Sistema.ModoDesenvolvimento ? TiposAmbiente.Desenvolvimento : TiposAmbiente.Homologacao;

            // A null or empty remote value means no credentials are available.
            var jsonAdminRestrita = AdministracaoRemota.LerParametroRemoto(InformacoesGeraisSistema.CredenciaisApi99.GetDescription());

            if (jsonAdminRestrita.IsNullOrEmpty()) return null;

            var parametro = jsonAdminRestrita.ToObjectFromJson<dynamic>();

            if (!(parametro == null))
            {
                string url = parametro.Url;
                string key = parametro.Key;
                string secret = parametro.Secret;

                var credenciais = new Api99
                {
                    URL = url,
                    Key = key,
                    Secret = secret,
                    Ambiente = ambiente
                };

                if (Sistema.Sessao != null)
                {
                    DAO.LimparSessaoAcessoBancoDados();
                    credenciais.Id = Sistema.Sessao.QueryOver<Api99>().Where(x => x.AmbienteNumerico == Util.GetId(ambiente)).SingleOrDefault()?.Id ?? 0;
                    Sistema.Sessao.SaveOrUpdate(credenciais);
                    // Flushing writes the row now, so the next database lookup finds it and skips
                    // the remote read.
                    Sistema.Sessao.Flush();
                }

                return credenciais;
            }
            else
                return null;
        }

        /// <summary>
        /// Obtém o CNPJ da empresa.
        /// </summary>
        /// <returns>Número de CNPJ da empresa</returns>
        private static string ObterCnpjEmpresa()
        {
            // Keeps only the digits, e.g. "12.345.678/0001-90" becomes "12345678000190".
            string cnpj = Util.ObterApenasNumeros(Sistema.Empresa.CNPJ);

            // Caso esteja rodando em desenvolvimento, vai utilizar o CNPJ do arquivo config
            if (Sistema.ModoDesenvolvimento)
            {
                // The path is resolved from the executable folder, one level up, into Config.
                string path = Path.Combine(Util.PastaExecutavel, "..\\Config\\cfwin.ini");
                var arquivoIni = new Ini(path);

                // A value in the MOCK_DATA section replaces the company CNPJ as read, without
                // stripping non-digits; a null value keeps the company CNPJ.
                cnpj = arquivoIni.GetValue("MOCK_DATA", "cnpjApp99")?.ToString() ?? cnpj;
            }

            return cnpj;
        }

        /// <summary>
        /// Gera uma assinatura SHA256 em letras maiúsculas.
        /// </summary>
        /// <param name="corpoSolicitacao">O corpo da solicitação onde deve ser gerado a assinatura</param>
        /// <param name="timestamp">O timestamp do servidor atual em segundos</param>
        /// <param name="nonceStr">Uma string gerada aleatoriamente com comprimento de 32 caracteres</param>
        /// <param name="secret">O secret da API da 99</param>
        /// <returns>Retorna uma assinatura SHA256 em letras maiúsculas</returns>
        private static string GerarAssinatura(string corpoSolicitacao, long timestamp, string nonceStr, string secret)
        {
            // Six fields, each followed by a newline, including the last one after the secret. The
            // secret is hashed but never sent, and any change of order or separator changes the
            // digest.
            string stringToSign = $"{TipoMetodoApi.POST}\n{ENDPOINT}\n" + $"{timestamp}\n" + $"{nonceStr}\n" + $"{corpoSolicitacao}\n" + $"{secret}\n";

            // Turns the 64 lowercase hex characters from ObterHashSha256 into uppercase.
            return ObterHashSha256(stringToSign).ToUpper();
        }

        /// <summary>
        /// Gera uma string aleatória em letras maiúsculas, minúsculas ou números de comprimento 32.
        /// </summary>
        /// <returns>Retorna uma string aleatória de comprimento 32 caracteres</returns>
        private static string GerarNonceStr()
        {
            char[] stringChars = new char[32];
            byte[] buffer = new byte[1];
            // Rejection sampling: with 62 symbols, 256 % 62 = 8, so limite = 248. Bytes 248–255
            // are redrawn, and each symbol is then reached by exactly 4 of the bytes 0–247.
            int limite = 256 - (256 % SYMBOLS.Length);

            for (int i = 0; i < stringChars.Length; i++)
            {
                do
                {
                    RANDOM.GetBytes(buffer);
                } while (buffer[0] >= limite);

                // E.g. byte 70 gives 70 % 62 = 8, which selects '8'.
                stringChars[i] = SYMBOLS[buffer[0] % SYMBOLS.Length];
            }

            return new string(stringChars);
        }

        /// <summary>
        /// Calcula o hash criptográfico SHA256 da string passada parâmetro.
        /// </summary>
        /// <param name="input">A string para a qual será gerada o hash SHA256</param>
        /// <returns>Retorna o hash criptográfico SHA256 da string passada por parâmetro</returns>
        private static string ObterHashSha256(string input)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));

                StringBuilder sb = new StringBuilder();

                foreach (byte b in hashBytes)
                {
                    // "x2" gives two lowercase hex digits per byte, so the 32 hash bytes become 64
                    // characters.
                    sb.Append(b.ToString("x2"));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Envia a requisição para a API da 99.
        /// </summary>
        /// <param name="cabecalhoAutenticacao">O cabeçalho autenticação que será enviado na requisição</param>
        /// <param name="corpoSolicitacaoJson">O corpo da solicitação que será enviado na requisição</param>
        /// <param name="prm">Os parâmetros para configurar a requisição, como url e outras informações</param>
        /// <returns>Retorna a resposta da requisição</returns>
        private static HttpResponseMessage EnviarRequisicao(string cabecalhoAutenticacao, string corpoSolicitacaoJson, Api99 prm)
        {
            using (var httpClient = new HttpClient())
            {
                // prm.URL must be absolute. Because ENDPOINT starts with "/", any path inside
                // prm.URL is dropped when the two are combined.
                httpClient.BaseAddress = new Uri(prm.URL);

                // TryAddWithoutValidation keeps the pipe-and-JSON value from being parsed as a
                // standard authorization scheme.
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", cabecalhoAutenticacao);
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");

                var content = new StringContent(corpoSolicitacaoJson, Encoding.UTF8, "application/json");

                // Blocks the calling thread until the asynchronous POST completes.
                var response = httpClient.PostAsync(ENDPOINT, content).GetAwaiter().GetResult();

                // The log records the full URL, the body with the CNPJ and the status, but not the
                // Authorization header.
                Util.GerarLog(TiposLog.ArquivoTXT, "APP 99 - HEARTBEAT " + $"[POST - {ENDPOINT}] URL: {prm.URL}{ENDPOINT} " +
                                                                             $"Body: {corpoSolicitacaoJson} " +
                                                                             $"StatusCode: {response.StatusCode}");

                return response;
            }
        }
    }
}
