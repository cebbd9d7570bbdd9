/*
 * Tests the database connection through ControladorPOSAuttar before each action and, if the test
 * throws, logs the details and asks for a reconnect with the argument true. Every step is written
 * to the general log at information level with a POSTEF prefix.
 */
using Melnorel.RenlaZa.Business;
using System;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Melnorel.RenlaZa.POSWiFi.Business.Filters
{
    public class ValidacaoConexaoBancoDadosFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            try
            {
                Util.GerarLog(TiposLog.Informacao, "POSTEF - Filtro de verificação de conexão banco de dados acionado.");
                Util.GerarLog(TiposLog.Informacao, "POSTEF - " + actionContext.Request.RequestUri.ToString());
                ControladorPOSAuttar.TestarConexaoBD();
                Util.GerarLog(TiposLog.Informacao, "POSTEF - Conexão banco de dados OK.");
            }
            catch (Exception Ex)
            {
                Util.GerarLog(TiposLog.Informacao,
                    "POSTEF - Falha no teste de conexão ao banco de dados. " + Util.GetExceptionDetails(Ex) + "\r\n" + Ex.StackTrace);
                Util.GerarLog(TiposLog.Informacao, "POSTEF - Vai tentar reconectar.");
                // Has no try of its own, so if the reconnect throws, the exception leaves the
                // filter and the success line below is not written.
                ControladorPOSAuttar.IniciarConexaoBD(true);
                Util.GerarLog(TiposLog.Informacao, "POSTEF - Reconexão bem sucedida.");
            }
        }
    }
}
