/*
 * Turns the HTTP reply of the QR code request into a ConsultaQRCodeIpirangaResponse, or into null
 * when the request failed or the body could not be parsed.
 */
using System.Net.Http;
using Melnorel.RenlaZa.Data.IpirangaJsonClasses;

namespace Melnorel.RenlaZa.Business.ServicosIpiranga.QrCode
{
    public static class ProcessarRespostaQrCode
    {
        /// <summary>
        /// Processar resposta da consulta Ipiranga
        /// </summary>
        /// <param name="response">Resposta consulta Ipiranga</param>
        public static ConsultaQRCodeIpirangaResponse ProcessarResposta(HttpResponseMessage response)
        {
            // Only 200 is parsed. The listed error codes have their body logged, and any other
            // code, e.g. 202, returns null without reading or logging anything.
            switch ((StatusCode)response.StatusCode.GetHashCode())
            {
                case StatusCode.Ok:
                    return RetornaQrCode(response);
                case StatusCode.BadRequest:
                case StatusCode.Unauthorized:
                case StatusCode.NotFound:
                case StatusCode.UnprocessableEntity:
                case StatusCode.InternalServerError:
                    ProcessarErros(response);
                    break;
            }

            return null;
        }

        /// <summary>
        /// Conversão do response do webservice
        /// </summary>
        /// <param name="response">Resposta do webserviço</param>
        private static ConsultaQRCodeIpirangaResponse RetornaQrCode(HttpResponseMessage response)
        {
            // A read or parse exception is logged and yields null, the same result the caller gets
            // for error statuses.
            try
            {
                string msgRetorno = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                Util.GerarLog(TiposLog.KMV, "Consultar Qr Code Ipiranga com sucesso.", false);

                return Util.ToObjectFromJson<ConsultaQRCodeIpirangaResponse>(msgRetorno);

            }
            catch (System.Exception ex)
            {
                Util.GerarLog(TiposLog.KMV, "Erro ao tentar validar retorno Qr Code Ipiranga: " + Util.GetExceptionDetails(ex) + "\r\nStackTrace: " + (ex.StackTrace ?? "NULO"), false);
                return null;
            }
        }

        /// <summary>
        /// Processar mensagem de erro
        /// </summary>
        /// <param name="response">Resposta do erro</param>
        private static void ProcessarErros(HttpResponseMessage response)
        {
            // The raw body is logged as the error detail; the status code itself is not written to
            // the log.
            string msgErro = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            Util.GerarLog(TiposLog.KMV, "Erro ao tentar buscar Qr Code Ipiranga: " + msgErro, false);
        }
    }
}
