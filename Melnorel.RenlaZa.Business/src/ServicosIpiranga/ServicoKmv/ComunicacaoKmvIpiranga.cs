/*
 * Sends KMV accumulation, redemption and cancellation requests as JSON POSTs to URLs taken from
 * the ParametrosKmv of a ComunicacaoIpiranga object. Every call first asks ComunicacaoIpiranga for
 * a token and then posts the serialized payload. A failure in either step is logged under
 * TiposLog.KmVantagens and becomes a null result rather than an exception. Accumulation and
 * redemption share the static HttpClient that is also handed to ComunicacaoIpiranga, while
 * cancellation builds its own client with an explicit Bearer Authorization header. Responses are
 * returned as soon as their headers arrive, leaving status checks and body reading to the caller.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Kmv_Json_Classes.Cancelamento;
using Melnorel.RenlaZa.Data.Kmv_Json_Classes.Resgate;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Melnorel.RenlaZa.Business.ServicosIpiranga.ServicoKmv.Interfaces;
using Melnorel.RenlaZa.Data.Kmv_Json_Classes.Acumulo;

namespace Melnorel.RenlaZa.Business.ServicosIpiranga.ServicoKmv
{
    public class ComunicacaoKmvIpiranga : IComunicacaoKmvIpiranga
    {
        /// <summary>
        /// Static, so all instances share it; the first constructor call creates it and later
        /// calls reuse it.
        /// </summary>
        private static HttpClient _client;
        private ComunicacaoIpiranga _comunicacaoIpiranga;

        public ComunicacaoKmvIpiranga()
        {
            if (_client == null)
            {
                _client = new HttpClient();
            }
            _client.DefaultRequestHeaders.Accept.Clear();
            // The same client instance is passed to ComunicacaoIpiranga, so any header it sets on
            // that client is present on the accumulation and redemption requests sent below.
            _comunicacaoIpiranga = new ComunicacaoIpiranga(_client);
        }

        private void ResetRequestHeaders()
        {
            _client.DefaultRequestHeaders.Accept.Clear();
            _client.DefaultRequestHeaders.Clear();
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Takes the UTF-8 bytes of the text and returns them as Base64, so "ab" becomes "YWI=".
        /// </summary>
        public string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        public async Task<HttpResponseMessage> EnviarAcumuloKmv(AcumuloKmv dadosAcumulo)
        {
            try
            {
                // Only success matters here because the returned token is not used in this method.
                // An exception ends the call with null before any request is built.
                await _comunicacaoIpiranga.ObterTokenAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.KmVantagens, "Erro ao tentar gerar token para acúmulo: " + Util.GetExceptionDetails(ex) + "\r\nStackTrace: " + (ex.StackTrace ?? "NULO"), false);
                return null;
            }

            try
            {
                // Accumulations go to BaseUrlCheckOut, redemptions to BaseUrlCheckIn and
                // cancellations to BaseUrlCancel.
                var url = _comunicacaoIpiranga.ParametrosKmv.BaseUrlCheckOut;
                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    var dadosAcumuloJson = Util.ToJson(dadosAcumulo);
                    using (var stringContent = new StringContent(dadosAcumuloJson, Encoding.UTF8, "application/json"))
                    {
                        request.Content = stringContent;

                        // ResponseHeadersRead completes once the headers arrive. The request and
                        // its content are disposed when the using blocks are left, while the
                        // returned response stays open for the caller to read and dispose.
                        var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
                            .ConfigureAwait(false);
                        return response;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any serialization or send error, including a cancelled or timed-out task, is
                // logged and turned into null, so callers must check for null before reading
                // StatusCode.
                Util.GerarLog(TiposLog.KmVantagens, "Erro ao tentar enviar acúmulo: " + Util.GetExceptionDetails(ex) + "\r\nStackTrace: " + (ex.StackTrace ?? "NULO"), false);
                return null;
            }
        }

        /// <summary>
        /// Follows EnviarAcumuloKmv step for step and differs only in the payload type, the target
        /// URL and the log texts.
        /// </summary>
        public async Task<HttpResponseMessage> ExecutarResgateKmv(ResgateKmv dadosResgateKmv)
        {
            try
            {
                await _comunicacaoIpiranga.ObterTokenAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.KmVantagens, "Erro ao tentar gerar token para resgate: " + Util.GetExceptionDetails(ex) + "\r\nStackTrace: " + (ex.StackTrace ?? "NULO"), false);
                return null;
            }

            try
            {
                var url = _comunicacaoIpiranga.ParametrosKmv.BaseUrlCheckIn;
                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    var dadosResgateJson = Util.ToJson(dadosResgateKmv);
                    using (var stringContent = new StringContent(dadosResgateJson, Encoding.UTF8, "application/json"))
                    {
                        request.Content = stringContent;

                        var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
                            .ConfigureAwait(false);
                        return response;
                    }
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.KmVantagens, "Erro ao tentar enviar resgate: " + Util.GetExceptionDetails(ex) + "\r\nStackTrace: " + (ex.StackTrace ?? "NULO"), false);
                return null;
            }
        }

        /// <summary>
        /// Unlike the other two calls, this one creates a separate HttpClient on every call, so the
        /// Bearer token is attached to that client and the shared client's headers are left
        /// untouched.
        /// </summary>
        public async Task<HttpResponseMessage> CancelarKmv(CancelamentoKmv dadosCancelamento)
        {
            var clientCancel = new HttpClient();
            clientCancel.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            try
            {
                var token = await _comunicacaoIpiranga.ObterTokenAsync().ConfigureAwait(false);
                // On this newly created client the header is absent, so the fresh token is always
                // added here.
                if (!clientCancel.DefaultRequestHeaders.Contains("Authorization"))
                {
                    clientCancel.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.KmVantagens, "Erro ao tentar gerar token para cancelamento: " + Util.GetExceptionDetails(ex) + "\r\nStackTrace: " + (ex.StackTrace ?? "NULO"), false);
                return null;
            }

            try
            {
                var url = _comunicacaoIpiranga.ParametrosKmv.BaseUrlCancel;
                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    var dadosCancelamentoJson = Util.ToJson(dadosCancelamento);
                    using (var stringContent = new StringContent(dadosCancelamentoJson, Encoding.UTF8, "application/json"))
                    {
                        request.Content = stringContent;
                        HttpResponseMessage response = null;
                        // An HttpRequestException is logged here with its own message and leaves
                        // response null. Any other exception falls through to the outer catch,
                        // which also returns null.
                        try
                        {
                            response = await clientCancel.SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
                                .ConfigureAwait(false);
                        }
                        catch (HttpRequestException hEx)
                        {
                            Util.GerarLog(TiposLog.KmVantagens, "Erro ao executar requisição de cancelamento: " + Util.GetExceptionDetails(hEx) + "\r\nStackTrace: " + (hEx.StackTrace ?? "NULO"), false);
                        }
                        
                        return response;
                    }
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.KmVantagens, "Erro ao tentar enviar cancelamento: " + Util.GetExceptionDetails(ex) + "\r\nStackTrace: " + (ex.StackTrace ?? "NULO"), false);
                return null;
            }
        }
    }
}
