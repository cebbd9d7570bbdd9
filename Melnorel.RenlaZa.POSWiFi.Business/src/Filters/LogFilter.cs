/*
 * Logs each request before its action runs and each response after it. Both hooks turn the
 * device-number header into a terminal number through the terminal service. When that number is
 * positive, the line goes to the log service under that terminal; otherwise it goes to the
 * SmartPOS log. The request hook also stores the apk-version header in Sistema.VersaoSmart, which
 * therefore reflects the latest request.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.POSWiFi.Business.Services;
using Newtonsoft.Json;
using System.Linq;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Melnorel.RenlaZa.POSWiFi.Business.Filters
{
    public class LogFilter : ActionFilterAttribute
    {
        private readonly TerminalPOSTEFService _terminalPOSTEFService;
        private readonly LogService _logService;

        public LogFilter()
        {
            _terminalPOSTEFService = new TerminalPOSTEFService();
            _logService = new LogService();
        }

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            base.OnActionExecuting(actionContext);

            // Stays 0 when the header is absent, which sends the line to the general SmartPOS log.
            var idNormalizado = 0;
            
            if (actionContext.Request.Headers.Any(h => h.Key == "device-number"))
            {
                var numeroDispositivo = actionContext.Request.Headers.GetValues("device-number").FirstOrDefault();
                idNormalizado = _terminalPOSTEFService.ObterNumeroTerminalPOS(numeroDispositivo);

            }

            // Carries its own label when set, so an empty string here means no version header was
            // sent.
            var versaoAPK = "";
            if (actionContext.Request.Headers.Any(h => h.Key == "apk-version"))
            {
                versaoAPK = "APK-Version: " + actionContext.Request.Headers.GetValues("apk-version").FirstOrDefault();
            }

            string mensagem;
            if (!Util.IsNullOrEmpty(versaoAPK))
            {
                // The method is left-aligned in six characters so paths line up, e.g. "GET
                // /api/x APK-Version: 1.0 {body}", followed by the full request body read as text.
                mensagem = string.Format("{0, -6} {1} {2} {3}",
                actionContext.Request.Method.Method,
                actionContext.Request.RequestUri.AbsolutePath,
                versaoAPK,
                actionContext.Request.Content.ReadAsStringAsync().Result);
                Sistema.VersaoSmart = versaoAPK;
            }
            else
            {
                mensagem = string.Format("{0, -6} {1} {2}",
                actionContext.Request.Method.Method,
                actionContext.Request.RequestUri.AbsolutePath,
                actionContext.Request.Content.ReadAsStringAsync().Result);
                // Overwrites any version left by an earlier request.
                Sistema.VersaoSmart = "Versão não carregada";
            }


            if (idNormalizado > 0)
                _logService.GerarLog(mensagem, idNormalizado);
            else
                CacheDados.gravaLogSmartPos(mensagem);

        }

        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            base.OnActionExecuted(actionExecutedContext);

            var idNormalizado = 0;

            if (actionExecutedContext.Request.Headers.Any(h => h.Key == "device-number"))
            {
                var numeroDispositivo = actionExecutedContext.Request.Headers.GetValues("device-number").FirstOrDefault();
                idNormalizado = _terminalPOSTEFService.ObterNumeroTerminalPOS(numeroDispositivo);

            }

            // The numeric status is padded to six characters and followed by the response body, or
            // by nothing when there is no content, e.g. "200    {...}". Without a response, the
            // status is left blank and the exception message takes the place of the body.
            var mensagem = actionExecutedContext.Response != null
                ? string.Format("{0, -6} {1}",
                    (int)actionExecutedContext.Response.StatusCode,
                    actionExecutedContext.Response.Content != null
                        ? actionExecutedContext.Response.Content.ReadAsStringAsync().Result
                        : "")
                : string.Format("{0, -6} {1}",
                    "",
                    actionExecutedContext.Exception != null
                        ? actionExecutedContext.Exception.Message
                        : "");

            if (idNormalizado > 0)                
                _logService.GerarLog(mensagem, idNormalizado);
            else
                CacheDados.gravaLogSmartPos(mensagem);            
        }
    }
}
