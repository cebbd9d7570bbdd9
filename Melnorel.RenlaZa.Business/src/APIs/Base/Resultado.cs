/*
 * Result of one API call: the status and raw body of the reply, read as TResposta when the call
 * succeeded or as TErro when it failed.
 */
using System.Net;

namespace Melnorel.RenlaZa.Business.APIs.Base
{
    /// <summary>
    /// Error body of an API; receives the HTTP status of the reply that carried it.
    /// </summary>
    public interface IErro
    {
        HttpStatusCode? StatusCode { get; set; }
    }

    public class Resultado<TResposta, TErro>
        where TResposta : class
        where TErro : class, IErro
    {
        private TResposta valor;
        private TErro erro;

        public bool IsErro { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string Conteudo { get; set; }
        public string Mensagem { get; set; }

        /// <summary>
        /// The reply body as TResposta; null for a failed call or an empty body.
        /// </summary>
        public TResposta Valor
        {
            get
            {
                if (valor == null && !IsErro && !Util.IsNullOrTrimEmpty(Conteudo))
                    valor = Util.ToObjectFromJson<TResposta>(Conteudo);
                return valor;
            }
            set { valor = value; }
        }

        /// <summary>
        /// The reply body as TErro, with the reply's status; null for a successful call or an empty
        /// body.
        /// </summary>
        public TErro Erro
        {
            get
            {
                if (erro == null && IsErro && !Util.IsNullOrTrimEmpty(Conteudo))
                {
                    try
                    {
                        erro = Util.ToObjectFromJson<TErro>(Conteudo);
                    }
                    catch (Newtonsoft.Json.JsonException)
                    {
                        // A body that is not the API's error format (an HTML page from a proxy,
                        // for example) leaves no error object; Conteudo still holds it.
                        erro = null;
                    }
                    if (erro != null)
                        erro.StatusCode = StatusCode;
                }
                return erro;
            }
            set { erro = value; }
        }
    }

    /// <summary>
    /// Decides which base and action endpoint pairs an API accepts. Every pair is accepted unless
    /// the API restricts them.
    /// </summary>
    public abstract class ValidadorEndpoint<TBaseEndpointEnum, TActionEndpointEnum>
        where TBaseEndpointEnum : struct
        where TActionEndpointEnum : struct
    {
        protected virtual bool ValidaPath(TBaseEndpointEnum baseEndpoint, TActionEndpointEnum actionEndpoint)
        {
            return true;
        }
    }
}
