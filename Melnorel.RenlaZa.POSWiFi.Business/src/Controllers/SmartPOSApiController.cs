/*
 * Base of the SmartPOS controllers (api/smartpos). A terminal names itself by its device-number
 * header (its serial), which TerminalPOSTEFService turns into the terminal number the services
 * take; a refusal goes back as an ErrorResponse carrying the status.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Melnorel.RenlaZa.POSWiFi.Business.Services;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;

namespace Melnorel.RenlaZa.POSWiFi.Business.Controllers
{
    public abstract class SmartPOSApiController : ApiController
    {
        protected string Serial
        {
            get { return Request.Headers.TryGetValues("device-number", out var valores) ? valores.FirstOrDefault() : string.Empty; }
        }

        protected int NumeroTerminal
        {
            get { return new TerminalPOSTEFService().ObterNumeroTerminalPOS(Serial); }
        }

        protected HttpResponseMessage Resposta(object conteudo)
        {
            return Request.CreateResponse(HttpStatusCode.OK, conteudo);
        }

        protected HttpResponseMessage Erro(HttpStatusCode status, string mensagem)
        {
            return Request.CreateResponse(status, new ErrorResponse(mensagem, (int)status));
        }
    }
}
