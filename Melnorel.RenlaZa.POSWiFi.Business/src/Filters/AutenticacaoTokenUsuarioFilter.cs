/*
 * Rejects requests without a valid pos-token header while POS user login is required.
 * AuthenticateAsync reads the header, hands it to the authentication service for validation, and
 * on failure sets an error result that always answers 401 with a JSON error body. When login is
 * not required, or the token passes, the context is left untouched and the request goes on.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Filters;
using Melnorel.RenlaZa.POSWiFi.Business.Security;
using Melnorel.RenlaZa.POSWiFi.Business.Services;

namespace Melnorel.RenlaZa.POSWiFi.Business.Filters
{
    public class AutenticacaoTokenUsuarioFilter : ActionFilterAttribute, IAuthenticationFilter
    {
        /// <summary>
        /// Created once per filter instance with a fresh token provider.
        /// </summary>
        private readonly AutenticacaoService _autenticacaoService;

        public AutenticacaoTokenUsuarioFilter()
        {
            _autenticacaoService = new AutenticacaoService(new POSWiFiTokenProvider());            
        }

        public async Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken)
        {
        }

        public async Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            // While this flag is off, every request passes, with or without a token.
            if (ControladorSmartPOS.ExigirLoginUsuarioPOS)
            {
                // A missing header and a header whose first value is blank get the same 401
                // answer. Only the first value of the header is ever used.
                if(!context.Request.Headers.TryGetValues("pos-token", out var vendasClosed) || 
                   Util.IsNullOrTrimEmpty(vendasClosed.FirstOrDefault()))
                {
                    // Only the content of this response is kept. The status and reason phrase come
                    // from AutenticacaoTokenUsuarioResult.
                    var message = context.Request.CreateResponse(HttpStatusCode.Unauthorized, new ErrorResponse("POS-Token não foi informado.", 401)).Content;
                    context.ErrorResult = new AutenticacaoTokenUsuarioResult("", message, context.Request);
                    return;
                }

                var token = vendasClosed.FirstOrDefault();
                if(!_autenticacaoService.ValidarToken(token))
                {
                    var message = context.Request.CreateResponse(HttpStatusCode.Unauthorized, new ErrorResponse("POS-Token inválido.", 401)).Content;
                    context.ErrorResult = new AutenticacaoTokenUsuarioResult("", message, context.Request);
                    return;
                }
            }            
        }
    }

    /// <summary>
    /// Error result for the filter. It always answers 401, whatever status the given content was
    /// created with, and carries the request, reason phrase and body passed in.
    /// </summary>
    public class AutenticacaoTokenUsuarioResult : IHttpActionResult
    {
        public string ReasonPhrase { get; private set; }
        public HttpRequestMessage Request { get; private set; }
        public HttpContent Content { get; private set; }

        public AutenticacaoTokenUsuarioResult(string reasonPhrase, HttpContent content, HttpRequestMessage request)
        {
            ReasonPhrase = reasonPhrase;
            Request = request;
            Content = content;
        }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            // Builds the response synchronously and wraps it in a completed task.
            return Task.FromResult(Execute());
        }

        private HttpResponseMessage Execute()
        {
            var response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
            response.RequestMessage = Request;
            response.ReasonPhrase = ReasonPhrase;
            response.Content = Content;

            return response;
        }
    }
}
