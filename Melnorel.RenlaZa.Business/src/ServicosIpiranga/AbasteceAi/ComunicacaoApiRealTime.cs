/*
 * Obtains the session code that opens the Ipiranga payment hub's websocket
 * (AbasteceAiWebSocketClient): the access token that the Abastece Aí token endpoint issues for the
 * integration credentials (ComunicacaoAbasteceAi). An empty string means no session was obtained.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Melnorel.RenlaZa.Business.ServicosIpiranga;

namespace Melnorel.RenlaZa.Business
{
    public class ComunicacaoApiRealTime
    {
        private static readonly HttpClient _client = new HttpClient();

        public Task<string> ObterSessionCode()
        {
            return Task.Run(() => new ComunicacaoAbasteceAi(_client).ObterToken());
        }
    }
}
