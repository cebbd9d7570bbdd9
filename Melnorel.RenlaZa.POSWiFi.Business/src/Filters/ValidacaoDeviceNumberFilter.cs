/*
 * Stops any request whose device-number header is missing or blank by setting a 400 response with
 * a reason phrase and no body, so the action does not run.
 */
using Melnorel.RenlaZa.Business;
using System.Linq;
using System.Net;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Melnorel.RenlaZa.POSWiFi.Business.Filters
{
    internal class ValidacaoDeviceNumberFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            var numeroDispositivo = string.Empty;
            // Only the first value of the header is checked.
            if (actionContext.Request.Headers.Any(h => h.Key == "device-number"))
                numeroDispositivo = actionContext.Request.Headers.GetValues("device-number").FirstOrDefault();
            
            if (Util.IsNullOrTrimEmpty(numeroDispositivo))
            {
                var response = new System.Net.Http.HttpResponseMessage();
                response.ReasonPhrase = "Device-Number não foi informado..";
                response.StatusCode = HttpStatusCode.BadRequest;
                actionContext.Response = response;
            }
        }
    }
}
