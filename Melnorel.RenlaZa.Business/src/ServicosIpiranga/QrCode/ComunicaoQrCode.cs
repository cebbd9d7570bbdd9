/*
 * Fetches a payment QR code through its own HttpClient in strict order. A first token goes into
 * the Authorization header, and a sign-up login POST is sent whose parsed reply is kept in a
 * field. A second token from that reply's first PDV credential then replaces the header. Only then
 * is the QR code request posted and its reply handed to ProcessarRespostaQrCode. If any token or
 * login step throws, ObterQrCodeAsync returns null without posting.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.IpirangaJsonClasses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Melnorel.RenlaZa.Business.ServicosIpiranga.QrCode
{
    public class ComunicaoQrCode
    {
        /// <summary>
        /// Owned by this instance, and the Authorization value in its default
        /// headers goes out with every later request through it.
        /// </summary>
        private HttpClient _client;
        private readonly ComunicacaoAbasteceAi _comunicacaoAbasteceAi;
        /// <summary>
        /// Holds the latest successful sign-up reply. A failed login does not clear it, so a reply
        /// from an earlier call on the same instance stays.
        /// </summary>
        private ConsultaSignUpIpirangaResponse ConsultaSignUpIpirangaResponse;

        public ComunicaoQrCode()
        {
            _client = new HttpClient();
            _client.DefaultRequestHeaders.Accept.Clear();
            _comunicacaoAbasteceAi = new ComunicacaoAbasteceAi(_client);
        }

        /// <summary>
        /// Reseta o cabecalho de valores
        /// </summary>
        private void ResetRequestHeaders()
        {
            _client.DefaultRequestHeaders.Accept.Clear();
            // Clearing all default headers drops the previous Authorization value, so the Add that
            // follows each reset carries only the new token.
            _client.DefaultRequestHeaders.Clear();
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Metodo para consultar um Qr Code na Ipiranga
        /// </summary>
        public async Task<ConsultaQRCodeIpirangaResponse> ObterQrCodeAsync()
        {
            //Gera os headers para consultar o Qr Code
            var obteuToken = await ObterTokenAsync();
            // Execution continues only when the first token, the login and the second token all
            // succeeded.
            if (obteuToken)
            {
                // The body is a new request object with no properties set here, posted to the QR
                // code base URL.
                ConsultaQRCodeIpirangaRequest qrCodeIpirangaRequest = new ConsultaQRCodeIpirangaRequest();

                var url = _comunicacaoAbasteceAi.ParametrosAbasteceAi.BaseUrlAbasteceAi;

                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    using (var stringContent = new StringContent(Util.ToJson(qrCodeIpirangaRequest), Encoding.UTF8, "application/json"))
                    {
                        request.Content = stringContent;
                        //Envia a request para a Ipiranga solicitando o Qr Code
                        HttpResponseMessage response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                        
                        return ProcessarRespostaQrCode.ProcessarResposta(response);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Metodo para gerar token e header assincrono
        /// </summary>
        private async Task<bool> ObterTokenAsync()
        {
            try
            {
                // The order matters: the login is sent with the first token, and the final header
                // needs the login reply.
                GerarHeaderInicial();
                await EfetuarLoginAsync();
                GerarHeaderFinal();
            }
            catch (Exception ex)
            {
                // Any exception from the three steps, including a missing credential, ends here
                // and yields false.
                Util.GerarLog(TiposLog.Ipiranga, "Erro ao tentar gerar token ipiranga: " + Util.GetExceptionDetails(ex) + "\r\nStackTrace: " + (ex.StackTrace ?? "NULO"), false);
                return false;
            }


            return true;
        }

        /// <summary>
        /// Gera o header final a partir do retorno do SignUp
        /// </summary>
        private void GerarHeaderFinal()
        {
            // This is null when the login returned a status other than 201 and no earlier login on
            // this instance succeeded.
            if(ConsultaSignUpIpirangaResponse == null)
            {
                throw new Exception("Erro ao tentar gerar token ipiranga, ConsultaSignUpIpirangaResponse é nullo");
            }

            ResetRequestHeaders();
            // Only the first PDV credential is used; if the list is empty, the next line throws
            // and ObterTokenAsync catches it.
            var pdvCredencial = ConsultaSignUpIpirangaResponse.PdvsCredentials.CredentialsPdvs.FirstOrDefault();
            // The second token is requested with that credential's client id and secret and
            // replaces the first one.
            var tokenAbasteceAi = _comunicacaoAbasteceAi.ObterTokenQrCode(pdvCredencial.ClientId, pdvCredencial.ClientSecret);
            if (Util.IsNullOrEmpty(tokenAbasteceAi))
            {
                Util.GerarLog(TiposLog.Ipiranga, "Erro ao tentar gerar token Ipiranga", false);
                throw new Exception("Erro ao tentar gerar token Ipiranga!");
            }

            _client.DefaultRequestHeaders.Add("Authorization", string.Format("Bearer {0}", tokenAbasteceAi));
        }

        /// <summary>
        /// Efetua login SignUp Ipiranga
        /// </summary>
        private async Task EfetuarLoginAsync()
        {
            // Company parameters 286 and 278 are converted to int, and the PDV id fills both the
            // back-office number (as text) and the one-item PDV list.
            ConsultaSignUpIpirangaRequest consultaSignUpIpirangaRequest = new ConsultaSignUpIpirangaRequest
            {
                CodigoPontoVenda = Util.ToInt32(Sistema.LerParametroEmpresa(286)),
                CodigoComponenteCorporativo = Util.ToInt32(Sistema.LerParametroEmpresa(278)),
                NumeroRetaguarda = Sistema.PDV.Id.ToString(),
                NumerosPdv = new List<int>() { Sistema.PDV.Id },
            };

            var url = _comunicacaoAbasteceAi.ParametrosAbasteceAi.BaseUrlSignup;

            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                using (var stringContent = new StringContent(Util.ToJson(consultaSignUpIpirangaRequest), Encoding.UTF8, "application/json"))
                {
                    request.Content = stringContent;
                    HttpResponseMessage responseRequest = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                    // The body is read synchronously after the awaited send, and it is read for
                    // logging even on failure.
                    string resposta = responseRequest.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    // Only 201 counts as success. E.g. a 200 reply is logged as an error and the
                    // stored sign-up reply is left as it was.
                    if (responseRequest.StatusCode.GetHashCode() != 201)
                    {
                        Util.GerarLog(TiposLog.Ipiranga, "Erro ao tentar logar em SignUp Ipiranga: " + resposta, false);
                    }
                    else
                    {
                        ConsultaSignUpIpirangaResponse = Util.ToObjectFromJson<ConsultaSignUpIpirangaResponse>(resposta);
                    }
                }
            }
        }

        /// <summary>
        /// Gera header inicial de login pré login
        /// </summary>
        private void GerarHeaderInicial()
        {
            //Gerando Token utilizado no cabeçalho de autorização
            var tokenAbasteceAi = _comunicacaoAbasteceAi.ObterToken();
            // An empty token throws before the headers are reset, so the client's current headers
            // stay unchanged.
            if (Util.IsNullOrEmpty(tokenAbasteceAi))
            {
                Util.GerarLog(TiposLog.Ipiranga, "Erro ao tentar gerar token Ipiranga", false);
                throw new Exception("Erro ao tentar gerar token Ipiranga!");
            }

            ResetRequestHeaders();
            _client.DefaultRequestHeaders.Add("Authorization", string.Format("Bearer {0}", tokenAbasteceAi));
        }
    }
}
