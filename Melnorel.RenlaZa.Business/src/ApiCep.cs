/*
 * Looks up a postal code through an authenticated web service. The service's name, user, password,
 * email and base URL come from a remote parameter that is copied into the single Api_Cep row.
 * ConsultarCep first calls obterToken, which reuses the newest stored ApiCep token unless it is
 * missing or expired. Only in that case does it refresh the Api_Cep row, post the credentials to
 * the auth action and store the returned token. obterUrl runs after that, so the lookup uses the
 * base URL just saved. requestApi makes every HTTP call and returns JSON text carrying a
 * StatusCode, or an empty string on a non-web error.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace Melnorel.RenlaZa.Business
{
    public static class ApiCep
    {
        // Caminhos da API
        private const string ACTION_GET_CEP = "cep";
        /// <summary>
        /// Compared verbatim with the Message of the auth response; any other text, or a null
        /// response, counts as a failed login.
        /// </summary>
        private const string TOKEN_MENSAGEM_VALIDO = "Validated successfully";
        private const string ACTION_AUTH_TOKEN = "auth";

        /// <summary>
        /// Consulta um CEP na API Beltaro.
        /// </summary>
        /// <param name="cep">Número do cep que deseja consultar.</param>
        /// <returns>O objeto ApiCep_Json_Classes.ApiCepResponse caso tenha sucesso na consulta ou null caso contrário.</returns>
        public static Data.ApiCep_Json_Classes.ApiCepResponse ConsultarCep(string cep)
        {
            // A null token means there is no session, no remote parameter, or an authentication
            // failure already shown to the user, so no lookup is made.
            Token token = obterToken();

            if (token != null)
            {
                // The stored base URL is concatenated as is, so it is expected to end with a
                // slash; the cep argument is appended unchanged.
                string urlConsultaCep = obterUrl() + ACTION_GET_CEP + "/" + cep;

                Data.ApiCep_Json_Classes.ApiCepResponse response = Util.ToObjectFromJson<Data.ApiCep_Json_Classes.ApiCepResponse>
                    (requestApi(urlConsultaCep, WebRequestMethods.Http.Get, token.Conteudo));

                // The response is returned whatever its status; only an OK result is logged, and
                // the payload goes into the log only in development mode.
                if (response != null && response.Status.Equals(HttpStatusCode.OK))
                {
                    Util.GerarLog(TiposLog.Informativo, "CEP consultado com sucesso" + (Sistema.ModoDesenvolvimento ? ": Response: " + Util.ToJson(response.BeltaroCep) : string.Empty));
                }

                return response;
            }
            else
                return null;
        }

        /// <summary>
        /// Realiza as chamadas do serviço Api CEP.
        /// </summary>
        /// <param name="url">Url da Api.</param>
        /// <param name="method">Acesso Http (GET, POST, PUT ou DELETE)</param>
        /// <param name="tokenJwt">Token de autenticação</param>
        /// <param name="bodyJson">Corpo da solicitação em formato json</param>
        /// <returns>JSON da resposta do serviço consumido</returns>
        private static string requestApi(string url, string method, string tokenJwt = null, string bodyJson = null)
        {
            try
            {
                // Header and body are added only when given: the auth call sends a JSON body with
                // no token, and the lookup sends a bearer token with no body.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = "application/json";
                request.Method = method;
                if (!Util.IsNullOrEmpty(tokenJwt)) request.Headers["Authorization"] = "Bearer " + tokenJwt;
                if (!Util.IsNullOrEmpty(bodyJson))
                {
                    byte[] postBytes = Encoding.UTF8.GetBytes(bodyJson);

                    using (Stream os = request.GetRequestStream())
                    {
                        os.Write(postBytes, 0, postBytes.Length);
                    }
                }

                // GetResponse raises WebException for error statuses, so this block only handles
                // successful responses.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                {
                    // The body is parsed, given a StatusCode property from the HTTP status and
                    // serialized again, so callers deserialize one shape that holds both the
                    // payload and the status.
                    dynamic responseJson = Util.ToObjectFromJson<dynamic>(streamReader.ReadToEnd());
                    responseJson.StatusCode = Util.GetId(response.StatusCode);
                    return responseJson.ToString();
                }
            }
            catch (WebException ex)
            {
                Util.GerarLog(TiposLog.Informativo, "Erro Consulta Api: " + Util.GetExceptionDetails(ex));
                // ex.Response is set when the server answered with an error status. It is null for
                // failures such as timeouts or unknown hosts, which are reported as 500.
                using (var response = (HttpWebResponse)ex.Response)
                {
                    return Util.ToJson(new { StatusCode = (response != null ? Util.GetId(response.StatusCode) : (int)System.Net.HttpStatusCode.InternalServerError) });
                }
            }
            catch (Exception ex) //Pode acontecer de nem o servidor nem o serviço está operante, então pegar erro geral.
            {
                Util.GerarLog(TiposLog.Informativo, "Erro Consulta Api: " + Util.GetExceptionDetails(ex));
                return string.Empty;
            }
        }

        /// <summary>
        /// Verifica na tabela Api_Cep as informacoes da API CEP.
        /// </summary>
        /// <returns>A string com a url .</returns>
        private static string obterUrl()
        {
            string url = string.Empty;
            // Api_Cep is expected to hold at most one row; with none, an empty URL is returned.
            Data.ApiCep apiCep = Sistema.Sessao.QueryOver<Data.ApiCep>().SingleOrDefault();

            if (apiCep != null)
            {
                url = apiCep.Url;
            }

            Util.GerarLog(TiposLog.Informativo, "obterUrl: " + url);
            return url;
        }

        /// <summary>
        /// Retorna os dados da tabela Api_Cep.
        /// </summary>
        private static Data.ApiCep obterDadosApiCep()
        {
            if (Sistema.Sessao == null) return null;

            // The remote parameter is JSON whose fields are copied onto the local row. When it is
            // missing or empty, nothing changes and null is returned, so no new token is
            // requested.
            string jsonParametroRemoto = AdministracaoRemota.LerParametroRemoto(Util.GetDescription(InformacoesGeraisSistema.ApiCep));

            if (!Util.IsNullOrEmpty(jsonParametroRemoto))
            {
                Data.ApiCep apiCep = Util.ToObjectFromJson<Data.ApiCep>(jsonParametroRemoto);

                if (apiCep != null)
                {
                    Data.ApiCep data = Sistema.Sessao.QueryOver<Data.ApiCep>().SingleOrDefault();

                    // Reusing the existing row keeps Api_Cep at one row; Flush sends the change to
                    // the database at once.
                    data = data ?? new Data.ApiCep();
                    data.Nome = apiCep.Nome;    
                    data.Usuario = apiCep.Usuario;
                    data.Senha = apiCep.Senha;
                    data.Email = apiCep.Email;  
                    data.Url = apiCep.Url;

                    Sistema.Sessao.SaveOrUpdate(data);

                    Sistema.Sessao.Flush();
                    
                    return data; 
                }
            }

            return null;
        }

        /// <summary>
        /// Verifica na tabela Token se ja foi criado um token e se ele não expirou.
        /// Caso o token não exista ou tenha expirado criamos ele novamente.
        /// </summary>
        /// <returns>Token recuperado ou gerado</returns>
        private static Token obterToken()
        {
            if (Sistema.Sessao == null) return null;

            // Only the newest ApiCep token by Id is considered.
            Token tokenValido = Sistema.Sessao.QueryOver<Token>().Where(x => x.TipoTokenNumerico == Util.GetId(TipoToken.ApiCep)).OrderBy(x => x.Id).Desc.Take(1).SingleOrDefault();

            if (tokenValido == null || tokenValido.DataExpiracao < DateTime.UtcNow)
            {
                Data.ApiCep apiCep = obterDadosApiCep();

                if (apiCep != null)
                {
                    Data.ApiCep_Json_Classes.TokenRequest tokenRequest = new Data.ApiCep_Json_Classes.TokenRequest(){
                        Name = apiCep.Nome, 
                        Username = apiCep.Usuario, 
                        Password = apiCep.Senha, 
                        Email = apiCep.Email
                    };
                    // Read after obterDadosApiCep so the auth call uses the URL just saved.
                    string urlObterToken = obterUrl() + ACTION_AUTH_TOKEN;

                    Data.ApiCep_Json_Classes.TokenResponse tokenResponse = Util.ToObjectFromJson<Data.ApiCep_Json_Classes.TokenResponse>
                        (requestApi(urlObterToken, WebRequestMethods.Http.Post, null, Newtonsoft.Json.JsonConvert.SerializeObject(tokenRequest)));

                    if (tokenResponse != null && tokenResponse.Message == TOKEN_MENSAGEM_VALIDO)
                    {
                        // Exp is expected as day name, day, month abbreviation, year, time and the
                        // literal GMT. The invariant culture makes English names match, and the
                        // quoted GMT is matched as text, so no time-zone conversion is applied.
                        // Any other shape makes ParseExact throw, and that is not caught here.
                        string stringFormat = "ddd, dd MMM yyyy HH:mm:ss 'GMT'";

                        // The existing token is updated in place, so a renewal overwrites the row
                        // instead of adding one.
                        tokenValido = tokenValido ?? new Token();
                        tokenValido.Conteudo = tokenResponse.Token;
                        tokenValido.DataExpiracao = DateTime.ParseExact(tokenResponse.Exp, stringFormat, CultureInfo.InvariantCulture);

                        tokenValido.TipoToken = TipoToken.ApiCep;
                        
                        Sistema.Sessao.SaveOrUpdate(tokenValido);

                        Sistema.Sessao.Flush();
                        
                        Util.GerarLog(TiposLog.Informativo, "Token consultado com sucesso");
                    }
                    else
                    {
                        // The failure is shown to the user and null goes back, so ConsultarCep
                        // makes no lookup.
                        Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Serviço indisponível no momento. Tente novamente mais tarde.");

                        return null;
                    }
                }
                else
                    return null;
            }

            return tokenValido;
        }
    }
}
