/*
 * Queries a company registration number on a public service that needs no authentication.
 * ConsultaCNPJ builds the URL from the service's address (cfwin.ini [APICNPJ] Url), the office action and the number as given.
 * It sends a GET through requestApi and deserializes the JSON into ApiCNPJResponse. requestApi
 * follows the same rules as its twin in ApiCep: the HTTP status is added to the body as
 * StatusCode, and error statuses give a body with only StatusCode. Unreachable servers give 500,
 * and other errors give an empty string.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.ApiCNPJ_Json_Classes;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Melnorel.RenlaZa.Business
{
    public class ApiCNPJ  
    {
        /// <summary>
        /// cfwin.ini [APICNPJ] Url, by default the public service's address.
        /// </summary>
        private static string API_URL => Configuracao.IniProfile.GetValue("APICNPJ", "Url", "https://open.cnpja.com/");
        private const string ACTION_GET_CNPJ = "office";

        /// <summary>
        /// Consulta um cnpj na API https://cnpja.com.
        /// </summary>
        /// <param name="cnpj">Número do cnpj que deseja consultar.</param>
        /// <returns>O objeto ApiCNPJResponse caso tenha sucesso na consulta ou null caso contrário.</returns>
        public static ApiCNPJResponse ConsultaCNPJ(string cnpj)
        {
            // The number is appended unchanged, so the caller must pass it in the form the service
            // accepts.
            string url = API_URL + ACTION_GET_CNPJ + "/" + cnpj;
            // Called with no token and no body, so no Authorization header is set and no request
            // stream is written.
            string responseJson = requestApi(url, WebRequestMethods.Http.Get);
            ApiCNPJResponse response = Util.ToObjectFromJson<ApiCNPJResponse>(responseJson);

            // The response is returned whatever its status; a success is only logged, and callers
            // check StatusRetCode themselves.
            if (response.StatusRetCode.Equals(HttpStatusCode.OK))
                Util.GerarLog(TiposLog.Informativo, "CNPJ consultado com sucesso");

            return response;
        }

        /// <summary>
        /// Realiza as chamadas do serviço Api CNPJ.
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

                // Error statuses raise WebException before this point, so only successful
                // responses reach this block.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                {
                    dynamic responseJson = Util.ToObjectFromJson<dynamic>(streamReader.ReadToEnd());
                    responseJson.StatusCode = Util.GetId(response.StatusCode);
                    return responseJson.ToString();
                }
            }
            catch (WebException ex)
            {
                Util.GerarLog(TiposLog.Informativo, "Erro Consulta Api: " + Util.GetExceptionDetails(ex));
                // A null Response, as with a timeout or an unknown host, is reported as 500.
                using (var response = (HttpWebResponse)ex.Response)
                {
                    return Util.ToJson(new { StatusCode = (response != null ? Util.GetId(response.StatusCode) : (int)HttpStatusCode.InternalServerError) });
                }
            }
            catch (Exception ex) //Pode acontecer de nem o servidor nem o serviço está operante, então pegar erro geral.
            {
                Util.GerarLog(TiposLog.Informativo, "Erro Consulta Api: " + Util.GetExceptionDetails(ex));
                // Any other failure, such as a malformed URL, returns an empty string rather than
                // a status object.
                return string.Empty;
            }
        }

    }
}
