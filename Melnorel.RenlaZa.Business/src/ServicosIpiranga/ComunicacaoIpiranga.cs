/*
 * Authenticates the point of sale with the loyalty service through a shared HttpClient whose
 * default headers carry the current bearer token. ObterTokenAsync reuses a still-valid terminal
 * token. Otherwise it gets a service token with the configured client credentials, posts the store
 * and terminal sign-up with that token, then exchanges the first terminal credentials from the
 * sign-up reply for a terminal token. Each step rewrites the client's default headers, so the
 * steps must run in that order, and the headers left after the call are what later requests send.
 * Settings come from the parameters class below, which prefers the remote value and caches it
 * locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using IpirangaJsonClasses = Melnorel.RenlaZa.Data.IpirangaJsonClasses;
using HttpMethod = System.Net.Http.HttpMethod;

namespace Melnorel.RenlaZa.Business.ServicosIpiranga
{
    public class ComunicacaoIpiranga
    {
        #region Properties

        /// <summary>
        /// Static, so every instance shares one client and its default headers, and each
        /// constructor call replaces it.
        /// </summary>
        private static HttpClient _client;
        /// <summary>
        /// Holds the token from the most recent ObterToken call, whichever credentials were used.
        /// </summary>
        private Token _sessionToken = new Token();
        /// <summary>
        /// Terminal token, reused by ObterTokenAsync until its ExpiresAt passes.
        /// </summary>
        private Token _sessionTokenClient = new Token();
        private ParametrosComunicacaoIpiranga _parametrosComunicacao = new ParametrosComunicacaoIpiranga();

        /// <summary>
        /// Null when no settings were found or they failed to parse, in which case ObterToken
        /// throws.
        /// </summary>
        public ValorParametroIntegracaoKmv ParametrosKmv;

        /// <summary>
        /// Set only by a sign-up answered with 201 Created, and read by GerarHeaderFinal.
        /// </summary>
        private IpirangaJsonClasses.ConsultaSignUpIpirangaResponse ConsultaSignUpIpirangaResponse;

        #endregion

        #region Construtores

        public ComunicacaoIpiranga(HttpClient client)
        {
            _client = client;
            _client.DefaultRequestHeaders.Accept.Clear();

            ParametrosKmv = _parametrosComunicacao.ObterParametros();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Limpa os headers existentes para a adição de novos e cria o padrão Accept na aplicação
        /// </summary>
        private void ResetRequestHeaders()
        {
            _client.DefaultRequestHeaders.Accept.Clear();
            // Removing every header drops any earlier Authorization value, so the Add calls that
            // follow never stack two bearer headers.
            _client.DefaultRequestHeaders.Clear();
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public Token ObterToken(string clientId, string clientSecret, bool tokenInicial = true)
        {
            if (ParametrosKmv == null)
            {
                throw new Exception("Parâmetros de integração não localizados!");
            }
            // Only the initial call reuses a cached token; passing false always posts for a new
            // one.
            if (tokenInicial && !_sessionToken.Access_Token.IsNullOrEmpty() && _sessionToken.ExpiresAt > DateTime.UtcNow)
            {
                return _sessionToken;
            }
            //Procura token pelo método POST
            this.ResetRequestHeaders();

            //Monta o content para a requisição
            string url = ParametrosKmv.BaseUrlToken;
            string clientIdToken = clientId;
            string clientSecretToken = clientSecret;
            string grantType = "client_credentials";
            string contentType = "application/x-www-form-urlencoded";

            // Sent as a form-encoded body, and the service answers with a JSON token.
            var FormCredenciais = new Dictionary<string, string>
            {
                {"grant_type", grantType},
                {"client_id", clientIdToken},
                {"client_secret", clientSecretToken},
                {"Content-Type", contentType}
            };

            //Requisição
            HttpResponseMessage respostaLogin = _client.PostAsync(url, new FormUrlEncodedContent(FormCredenciais)).GetAwaiter().GetResult();
            string resposta = respostaLogin.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            //Atribuição dos valores de retorno
            _sessionToken = resposta.ToObjectFromJson<Token>();
            _sessionToken.GeneratedAt = DateTime.UtcNow;
            // Example: with Expires_In 3600 the token counts as valid until one hour after
            // GeneratedAt, in UTC like the checks that compare against it.
            _sessionToken.ExpiresAt = _sessionToken.GeneratedAt.AddSeconds(_sessionToken.Expires_In);

            return _sessionToken;
        }

        public async Task<string> ObterTokenAsync()
        {
            // A live terminal token is put back on the headers, because another step may have
            // cleared or replaced them.
            if (_sessionTokenClient.Access_Token != null &&
                _sessionTokenClient.ExpiresAt > DateTime.UtcNow)
            {
                this.ResetRequestHeaders();
                _client.DefaultRequestHeaders.Add("Authorization", $"Bearer {_sessionTokenClient.Access_Token}");
                return _sessionTokenClient.Access_Token;
            }

            try
            {
                // Order matters: the sign-up needs the service bearer header, and the final step
                // needs the sign-up reply.
                GerarHeaderInicial();

                await EfetuarLoginAsync().ConfigureAwait(false);

                return GerarHeaderFinal();
            }
            catch (Exception ex)
            {
                // The full details and stack trace go to the log, while callers only get a generic
                // message.
                Util.GerarLog(TiposLog.kmv, "Erro ao tentar gerar token ipiranga: " + ex.GetExceptionDetails() + "\r\nStackTrace: " + (ex.StackTrace ?? "NULO"), false);
                throw new Exception($"Erro ao tentar gerar token Ipiranga!");
            }
        }

        /// <summary>
        /// Gera o token final para futuras consultas
        /// </summary>
        /// <returns></returns>
        private string GerarHeaderFinal()
        {
            if (ConsultaSignUpIpirangaResponse == null)
            {
                throw new Exception($"Erro ao tentar gerar token ipiranga, ConsultaSignUpIpirangaResponse é nullo");
            }

            this.ResetRequestHeaders();

            // Only the first terminal credentials are used, matching the single terminal sent in
            // the sign-up request.
            var credentialsPdv = ConsultaSignUpIpirangaResponse.PdvsCredentials.CredentialsPdvs.FirstOrDefault();

            // Passing false skips the cache, so a token for these terminal credentials is always
            // requested.
            _sessionTokenClient = ObterToken(credentialsPdv.ClientId,
                credentialsPdv.ClientSecret, false);

            if (_sessionTokenClient.Access_Token.IsNullOrEmpty())
            {
                Util.GerarLog(TiposLog.kmv, "Erro ao tentar gerar token Ipiranga");
                throw new Exception($"Erro ao tentar gerar token Ipiranga!");
            }

            _client.DefaultRequestHeaders.Add("Authorization", $"Bearer {_sessionTokenClient.Access_Token}");

            return _sessionTokenClient.Access_Token;
        }

        private async Task EfetuarLoginAsync()
        {
            var request = new IpirangaJsonClasses.ConsultaSignUpIpirangaRequest()
            {
                CodigoPontoVenda = Sistema.LerParametroEmpresa(286).ToInt32(),
                CodigoComponenteCorporativo = Sistema.LerParametroEmpresa(278).ToInt32(),
                NumeroRetaguarda = Sistema.PDV.Id.ToString(),
                NumerosPdv = new List<int> { Sistema.PDV.Id }
            };

            // The POST relies on the service bearer header set by GerarHeaderInicial.
            string url = ParametrosKmv.BaseUrlSignup;

            //Gerar request para consulta de dados do Ipiranga
            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, url))
            using (var content = new StringContent((request.ToJson()), Encoding.UTF8, "application/json"))
            {
                requestMessage.Content = content;

                //Enviar request async
                HttpResponseMessage responseRequest = await _client.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                string resposta = responseRequest.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                // Any other status leaves the previous reply in place and only logs the body;
                // GerarHeaderFinal then throws if no reply was ever stored.
                if (responseRequest.StatusCode == System.Net.HttpStatusCode.Created)
                {
                    ConsultaSignUpIpirangaResponse = resposta.ToObjectFromJson<IpirangaJsonClasses.ConsultaSignUpIpirangaResponse>();
                }
                else
                {
                    Util.GerarLog(TiposLog.kmv, "Erro ao tentar logar em SignUp Ipiranga: " + resposta);
                }
            }
        }

        /// <summary>
        /// Gera o token inicial para a comunicação
        /// </summary>
        private void GerarHeaderInicial()
        {
            //Obtém o token para autenticação
            string tokenTemp = ObterToken(ParametrosKmv.ClientId, ParametrosKmv.ClientSecret).Access_Token;

            if (tokenTemp.IsNullOrEmpty())
            {
                Util.GerarLog(TiposLog.kmv, "Erro ao tentar gerar token Ipiranga");
                throw new Exception($"Erro ao tentar gerar token Ipiranga!");
            }

            //Limpa o Token da sessão, caso já tenha o token do PDV
            this.ResetRequestHeaders();

            // This header authorises the sign-up request that follows.
            _client.DefaultRequestHeaders.Add("Authorization", $"Bearer {tokenTemp}");
        }
        #endregion
    }

    public class ParametrosComunicacaoIpiranga
    {
        /// <summary>
        /// Obtém os parâmetros através do Parametro remoto e salva localmente se for encontrado;
        /// caso não encontre remotamente, utiliza o parâmetro local
        /// </summary>
        /// <returns></returns>
        public ValorParametroIntegracaoKmv ObterParametros()
        {
            // Only a value read from remote that parses is written back, so the local copy is
            // refreshed from remote and never rewritten with itself or with text that fails to parse.
            var salvarParametroLocal = true;
            //Obtém o parâmetro remoto
            string parametro = AdministracaoRemota.LerParametroRemoto("IntegracaoIpirangaKmv");

            //Caso não tenha parâmetro remoto, procura local
            if (parametro.IsNullOrTrimEmpty())
            {
                parametro = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.ParametrosKmvIpiranga);
                salvarParametroLocal = false;
            }

            if (parametro.IsNullOrTrimEmpty())
            {
                Util.GerarLog(TiposLog.kmv, "ATENÇÃO: Parametrização de integração não foi definida!");
                // A null result makes ObterToken refuse to run.
                return null;
            }

            ValorParametroIntegracaoKmv dadosIntegracaoKMV = null;
            try
            {
                // A parse failure is logged with the text length rather than its content, and the
                // method goes on with a null result.
                dadosIntegracaoKMV = parametro.ToObjectFromJson<ValorParametroIntegracaoKmv>();
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.kmv, "ERRO na conversão do conteúdo do parâmetro remoto 'IntegracaoIpirangaKmv': " + ex.GetExceptionDetails());
                Util.GerarLog(TiposLog.kmv, "O conteúdo do parâmetro possui " + parametro.Length + " caracteres");
            }

            if (salvarParametroLocal && dadosIntegracaoKMV != null)
            {
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ParametrosKmvIpiranga, parametro);
            }

            return dadosIntegracaoKMV;
        }
    }
}
