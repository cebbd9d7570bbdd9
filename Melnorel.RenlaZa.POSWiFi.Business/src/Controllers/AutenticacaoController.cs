/*
 * Sign-in of the SmartPOS API: a partner with a user and password of the SmartPOS integration
 * parameter gets a partner token; a cashier of the till signs in and out on a terminal
 * (AutenticacaoService), the token then going in the pos-token header of the other routes.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Melnorel.RenlaZa.POSWiFi.Business.Filters;
using Melnorel.RenlaZa.POSWiFi.Business.Security;
using Melnorel.RenlaZa.POSWiFi.Business.Services;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;

namespace Melnorel.RenlaZa.POSWiFi.Business.Controllers
{
    [RoutePrefix("api/smartpos/auth")]
    [LogFilter]
    [ValidacaoConexaoBancoDadosFilterSmartPos]
    public class AutenticacaoController : SmartPOSApiController
    {
        private readonly AutenticacaoService autenticacaoService = new AutenticacaoService(new POSWiFiTokenProvider());

        [HttpPost]
        [Route("partner")]
        public HttpResponseMessage AutenticarParceiro([FromBody] LoginUserRequest login)
        {
            var resposta = login == null ? null : autenticacaoService.AutenticarParceiroSmartPOS(login.Username, login.Password);
            return resposta == null ? Erro(HttpStatusCode.Unauthorized, "Usuário ou senha do parceiro inválidos.") : Resposta(resposta);
        }

        [HttpPost]
        [Route("login")]
        [ValidacaoDeviceNumberFilter]
        [ValidacaoStoreCNPJFilter]
        public HttpResponseMessage Login([FromBody] LoginUserRequest login)
        {
            string mensagem = "Usuário ou senha inválidos.";
            var resposta = login == null ? null : autenticacaoService.LoginUsuario(login, out mensagem);
            return resposta == null ? Erro(HttpStatusCode.Unauthorized, Util.IsNullOrTrimEmpty(mensagem) ? "Usuário ou senha inválidos." : mensagem) : Resposta(resposta);
        }

        [HttpPost]
        [Route("logout")]
        [ValidacaoDeviceNumberFilter]
        [ValidacaoStoreCNPJFilter]
        public HttpResponseMessage Logout()
        {
            string token = Request.Headers.TryGetValues("pos-token", out var valores) ? valores.FirstOrDefault() : null;
            if (Util.IsNullOrTrimEmpty(token))
                return Erro(HttpStatusCode.BadRequest, "POS-Token não foi informado.");
            autenticacaoService.LogoutUsuario(token);
            return Request.CreateResponse(HttpStatusCode.OK);
        }
    }
}
