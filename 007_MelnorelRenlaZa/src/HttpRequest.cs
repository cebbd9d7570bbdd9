using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;

namespace Melnorel.RenlaZa
{
    public class HttpRequest
    {
        public static async Task<T> PostAsync<T>(string requestUri, object value)
        {
            using (var httpClient = new HttpClient())
            {
                HttpResponseMessage responseMessage = await httpClient.PostAsJsonAsync(requestUri, value);
                responseMessage.EnsureSuccessStatusCode();
                return await responseMessage.Content.ReadAsAsync<T>();
            }
        }

        public static T Post<T>(string requestUri, object value, TiposLog tipoLog)
        {
            using (var httpClient = new HttpClient())
            {
                Util.GerarLog(tipoLog, "POST: " + requestUri, TiposLogComunicacao.Entrada);
                Util.GerarLog(tipoLog, value != null ? Util.ToJson(value) : "null", TiposLogComunicacao.Entrada);

                HttpResponseMessage responseMessage = httpClient.PostAsJsonAsync(requestUri, value).Result;
                responseMessage.EnsureSuccessStatusCode();
                T result = responseMessage.Content.ReadAsAsync<T>().Result;

                Util.GerarLog(tipoLog, Util.ToJson(result), TiposLogComunicacao.Saida);

                return result;
            }
        }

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
    }
}
