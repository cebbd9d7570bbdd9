/*
 * Waits while a SmartPOS sale is in progress, then tests the database connection, and tries one
 * reconnect if the test throws. Failures of both the test and the reconnect are only logged with
 * the SmartPOS version, so the action always runs afterwards.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using System;
using System.Threading;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Melnorel.RenlaZa.POSWiFi.Business.Filters
{
    internal class ValidacaoConexaoBancoDadosFilterSmartPos: ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            // Polls once a second with no time limit, so the request thread waits until
            // Sistema.isVendendoSmartPos becomes false.
            while (Sistema.isVendendoSmartPos)
            {
                Thread.Sleep(1000);
            }
            try
            {
                Sistema.TestarConexaoBD();
            }
            catch (Exception Ex)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos +
                    ": SmartPOS/ValidacaoConexaoBancoDadosFilterSmartPos - Falha no teste de conexão ao banco de dados.\r\n " + Ex.Message);

                // Errors from the reconnect are logged and swallowed.
                try
                {
                    Sistema.IniciarConexaoBD(true);
                }
                catch (Exception Ex1)
                {
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos +
                        ": SmartPOS/ValidacaoConexaoBancoDadosFilterSmartPos - Não conseguiu reconectar ao banco de dados\r\n " + Ex1.Message);
                }
            }
        }

        public ValidacaoConexaoBancoDadosFilterSmartPos()
        { }
    }
}
