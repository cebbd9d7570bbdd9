/*
 * Web API result carrying an api reply (InteracaoPOSDTEF.apiRegistraPagamento): always HTTP 200
 * with the reply as JSON; success or failure travels inside it.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public class RespostaApi<T> : IHttpActionResult
    {
        public T Conteudo { get; private set; }

        public RespostaApi(T conteudo)
        {
            Conteudo = conteudo;
        }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            HttpResponseMessage resposta = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(Util.ToJson(Conteudo), System.Text.Encoding.UTF8, "application/json")
            };

            return Task.FromResult(resposta);
        }
    }
}
