/*
 * Before the action runs, checks that the store-cnpj header names the company this installation is
 * registered to. The checks run in a fixed order: database connection, header present, tax ID
 * valid, and match with the company's stored tax ID. The first failure sets the action's response
 * and stops the chain. Any exception is logged and turned into a 500.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Empresa = Melnorel.RenlaZa.Data.Empresa;

namespace Melnorel.RenlaZa.POSWiFi.Business.Filters
{
    public class ValidacaoStoreCNPJFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            try
            {
                // The returned message is ignored. Only actionContext.Response decides whether the
                // request is stopped.
                ValidandoCnpjSmartPos(actionContext);
            }
            catch (Exception Ex)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": Erro ao validar CNPJ" );
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": Exception " + Ex.Message);
                var response = new HttpResponseMessage();
                response.ReasonPhrase = "Erro ao validar CNPJ.";
                response.StatusCode = HttpStatusCode.InternalServerError;
                actionContext.Response = response;
            }
        }
        

        private HttpResponseMessage ValidandoCnpjSmartPos(HttpActionContext actionContext)
        {
            // When every check passes, it is returned without being attached to the context, so
            // the action goes on.
            var response = new HttpResponseMessage();
            if (!Sistema.ValidaConexaoBancoDados())
            {
                response.ReasonPhrase = "Erro ao validar CNPJ.\n\rNão foi possível manter conexão com banco de dados.";
                response.StatusCode = HttpStatusCode.InternalServerError;
                actionContext.Response = response;
                return response;
            }
            var cnpjEmpresa = string.Empty;

            if (actionContext.Request.Headers.Any(h => h.Key == "store-cnpj"))
                cnpjEmpresa = actionContext.Request.Headers.GetValues("store-cnpj").FirstOrDefault();

            if (Util.IsNullOrTrimEmpty(cnpjEmpresa))
            {
                response.ReasonPhrase = "Store-CNPJ não foi informado.";
                response.StatusCode = HttpStatusCode.BadRequest;
                actionContext.Response = response;
                return response;
            }

            // A malformed value answers 401, while a missing one answers 400.
            if (!Util.CNPJValido(cnpjEmpresa))
            {
                response.ReasonPhrase = "Store-CNPJ inválido.";
                response.StatusCode = HttpStatusCode.Unauthorized;
                actionContext.Response = response;
                return response;
            }

            // Reads only the tax ID column of the company with the registered id. If no row
            // matches, the result is null and the comparison below fails.
            var cnpjEmpresaPos = Sistema.Sessao.QueryOver<Empresa>()
                .Where(e => e.Id == (int)Sistema.Registro.IdEmpresa)
                .Select(x => x.CNPJ)
                .SingleOrDefault<string>();

            // Exact string comparison, so the header must match the stored value character for
            // character, including any punctuation.
            if (cnpjEmpresa != cnpjEmpresaPos)
            {
                response.ReasonPhrase = "Store-CNPJ difere do CNPJ da empresa.";
                response.StatusCode = HttpStatusCode.Unauthorized;
                actionContext.Response = response;
                return response;
            }

            return response;
        }
    }
}
