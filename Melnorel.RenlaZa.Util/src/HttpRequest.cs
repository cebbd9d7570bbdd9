/*
 * Sends JSON POSTs and GETs to HTTP endpoints and reads each answer back as a typed object. Every
 * method creates its own HttpClient and disposes it when the call ends. Each method calls
 * EnsureSuccessStatusCode before deserializing, so a non-success status throws instead of
 * returning a value. The synchronous methods block on their tasks and write the URI, the sent
 * value and the result as JSON through Util.GerarLog, marking requests as Entrada and answers as
 * Saida. Overloads taking a token or header dictionary build their client through criarHttpClient,
 * and two overloads forward to the full Post.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;

namespace Melnorel.RenlaZa
{
    public class HttpRequest
    {
        /// <summary>
        /// Writes no log, unlike the synchronous overloads; the body is deserialized with
        /// ReadAsAsync, which picks a media-type formatter from the response content type.
        /// </summary>
        public static async Task<T> PostAsync<T>(string requestUri, object value)
        {
            using (var httpClient = new HttpClient())
            {
                HttpResponseMessage responseMessage = await httpClient.PostAsJsonAsync(requestUri, value);
                // A failing status throws here, so nothing is deserialized and, in the logging
                // overloads, no Saida entry is written.
                responseMessage.EnsureSuccessStatusCode();
                return await responseMessage.Content.ReadAsAsync<T>();
            }
        }

        public static T Post<T>(string requestUri, object value, TiposLog tipoLog)
        {
            using (var httpClient = new HttpClient())
            {
                Util.GerarLog(tipoLog, "POST: " + requestUri, TiposLogComunicacao.Entrada);
                // A null value is logged as the literal text "null" instead of being passed to
                // ToJson.
                Util.GerarLog(tipoLog, value != null ? Util.ToJson(value) : "null", TiposLogComunicacao.Entrada);

                // Because Result is used, a failure inside the task surfaces wrapped in an
                // AggregateException rather than as the bare exception.
                HttpResponseMessage responseMessage = httpClient.PostAsJsonAsync(requestUri, value).Result;
                responseMessage.EnsureSuccessStatusCode();
                T result = responseMessage.Content.ReadAsAsync<T>().Result;

                Util.GerarLog(tipoLog, Util.ToJson(result), TiposLogComunicacao.Saida);

                return result;
            }
        }

        /// <summary>
        /// Only the URI is logged on the way in, since a GET carries no body.
        /// </summary>
        public static T Get<T>(string requestUri, TiposLog tipoLog)
        {
            using (var httpClient = new HttpClient())
            {
                Util.GerarLog(tipoLog, "GET: " + requestUri, TiposLogComunicacao.Entrada);

                HttpResponseMessage responseMessage = httpClient.GetAsync(requestUri).Result;
                responseMessage.EnsureSuccessStatusCode();
                T result = responseMessage.Content.ReadAsAsync<T>().Result;

                Util.GerarLog(tipoLog, Util.ToJson(result), TiposLogComunicacao.Saida);

                return result;
            }
        }
            /// <summary>
        /// POST with an optional bearer token and extra request headers (e.g. Authorization), as the
        /// integrations (delivery, loyalty) call it; gerarLog=false leaves the request and answer out of the log.
        /// </summary>
        public static T Post<T>(string requestUri, object value, TiposLog tipoLog, bool gerarLog, string token = null, Dictionary<string, string> headerInfos = null)
        {
            // The token and extra headers become default headers of this client, so they go with
            // the single request it makes.
            using (var httpClient = criarHttpClient(token, headerInfos))
            {
                if (gerarLog)
                {
                    Util.GerarLog(tipoLog, "POST: " + requestUri, TiposLogComunicacao.Entrada);
                    Util.GerarLog(tipoLog, value != null ? Util.ToJson(value) : "null", TiposLogComunicacao.Entrada);
                }

                HttpResponseMessage responseMessage = httpClient.PostAsJsonAsync(requestUri, value).Result;
                responseMessage.EnsureSuccessStatusCode();
                T result = responseMessage.Content.ReadAsAsync<T>().Result;

                if (gerarLog)
                    Util.GerarLog(tipoLog, Util.ToJson(result), TiposLogComunicacao.Saida);

                return result;
            }
        }

        public static T Post<T>(string requestUri, object value, TiposLog tipoLog, string token, Dictionary<string, string> headerInfos)
        {
            // Always logs, because it passes gerarLog as true.
            return Post<T>(requestUri, value, tipoLog, true, token, headerInfos);
        }

        /// <summary>
        /// POST whose answer the caller does not use (the data lake's posts); it only has to succeed.
        /// </summary>
        public static void Post(string requestUri, bool gerarLog, object value, TiposLog tipoLog, string token = null, Dictionary<string, string> headerInfos = null)
        {
            // The answer is read as object and discarded, but a failing status still throws.
            Post<object>(requestUri, value, tipoLog, gerarLog, token, headerInfos);
        }

        /// <summary>
        /// GET with an optional bearer token and extra request headers; gerarLog=false leaves the
        /// request and answer out of the log.
        /// </summary>
        public static T Get<T>(string requestUri, TiposLog tipoLog, bool gerarLog = true, string token = null, Dictionary<string, string> headerInfos = null)
        {
            // A call with just a URI and TiposLog binds to the two-parameter Get, since C# prefers
            // the overload that needs no defaulted arguments.
            using (var httpClient = criarHttpClient(token, headerInfos))
            {
                if (gerarLog)
                    Util.GerarLog(tipoLog, "GET: " + requestUri, TiposLogComunicacao.Entrada);

                HttpResponseMessage responseMessage = httpClient.GetAsync(requestUri).Result;
                responseMessage.EnsureSuccessStatusCode();
                T result = responseMessage.Content.ReadAsAsync<T>().Result;

                if (gerarLog)
                    Util.GerarLog(tipoLog, Util.ToJson(result), TiposLogComunicacao.Saida);

                return result;
            }
        }

        private static HttpClient criarHttpClient(string token, Dictionary<string, string> headerInfos)
        {
            var httpClient = new HttpClient();
            // A null or empty token adds no Authorization header at all.
            if (!string.IsNullOrEmpty(token))
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + token);
            if (headerInfos != null)
                foreach (var header in headerInfos)
                {
                    // Removing first lets a dictionary entry replace a header already set; for
                    // example an "Authorization" key overrides the bearer header built from the
                    // token.
                    httpClient.DefaultRequestHeaders.Remove(header.Key);
                    httpClient.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
                }
            return httpClient;
        }
    }
}
