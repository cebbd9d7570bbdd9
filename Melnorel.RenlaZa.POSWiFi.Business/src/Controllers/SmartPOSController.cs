/*
 * The terminal's own routes of the SmartPOS API: its settings and payment methods (behind the
 * ConsumoPOSListener and SmartPOS licence checks of SmartPOSService), the pumps and their pending
 * fuellings, the pre-account (order) that reserves fuellings for the terminal's sale, and its log
 * lines. Every route takes the device-number and store-cnpj headers and, when the till asks for it,
 * the pos-token of a signed-in cashier.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.POSWiFi.Business.Filters;
using Melnorel.RenlaZa.POSWiFi.Business.Services;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PreConta = Melnorel.RenlaZa.Data.PreConta;

namespace Melnorel.RenlaZa.POSWiFi.Business.Controllers
{
    [RoutePrefix("api/smartpos")]
    [LogFilter]
    [ValidacaoRequesicaoSmartPOSFilter]
    [ValidacaoConexaoBancoDadosFilterSmartPos]
    [ValidacaoDeviceNumberFilter]
    [ValidacaoStoreCNPJFilter]
    [AutenticacaoTokenUsuarioFilter]
    public class SmartPOSController : SmartPOSApiController
    {
        [HttpGet]
        [Route("settings")]
        public HttpResponseMessage ObterConfiguracoes()
        {
            SettingResponse configuracoes;
            HttpResponseMessage recusa = obterConfiguracoes(out configuracoes);
            return recusa ?? Resposta(configuracoes);
        }

        [HttpGet]
        [Route("payments")]
        public HttpResponseMessage ObterFormasPagamento()
        {
            SettingResponse configuracoes;
            HttpResponseMessage recusa = obterConfiguracoes(out configuracoes);
            return recusa ?? Resposta(new PaymentService().ObterFormasDePagamentos(configuracoes));
        }

        [HttpGet]
        [Route("fuelpump")]
        public HttpResponseMessage ObterBicos()
        {
            return Resposta(new BicoService().ObterBicosDisponiveisSmartPOS() ?? new List<FuelPump>());
        }

        [HttpGet]
        [Route("fuelpump/{fuelPumpId:int}/fuelling")]
        public HttpResponseMessage ObterAbastecimentos(int fuelPumpId, int page = 1, int limit = 20)
        {
            FuellingResponse abastecimentos = new AbastecimentoService().ObterAbastecimentosSmartPOS(fuelPumpId, Serial, page, limit);
            return abastecimentos == null ? Request.CreateResponse(HttpStatusCode.NoContent) : Resposta(abastecimentos);
        }

        /// <summary>
        /// Reserves the fuelling for the terminal's pre-account; order 0 opens a new one, whose id
        /// the answer gives for the next fuellings of the same sale.
        /// </summary>
        [HttpPost]
        [Route("fuelpump/fuelling/{fuellingId:int}/order/{orderId:int}")]
        public HttpResponseMessage ReservarAbastecimento(int fuellingId, int orderId)
        {
            AbastecimentoPendente abastecimento = DAO.RecuperarUnico<AbastecimentoPendente>(fuellingId);
            if (abastecimento == null)
                return Erro(HttpStatusCode.NotFound, "Abastecimento não encontrado.");
            PreConta preConta = null;
            if (orderId > 0 && (preConta = DAO.RecuperarUnico<PreConta>(orderId)) == null)
                return Erro(HttpStatusCode.NotFound, "Pré-conta não encontrada.");

            // The service answers with the pre-account whether or not the fuelling was valid, so
            // a new item tells that it was reserved.
            int itensAntes = preConta == null ? 0 : preConta.Itens.Count;
            string mensagemErro;
            preConta = new PreContaService().AdicionarItemPreConta(preConta, abastecimento, NumeroTerminal, out mensagemErro, Serial);
            if (preConta == null || preConta.Itens.Count == itensAntes)
                return Erro(HttpStatusCode.BadRequest, Util.IsNullOrTrimEmpty(mensagemErro) ? "Abastecimento não pode ser reservado." : mensagemErro);
            return Resposta(new OrderPreVendaResponse { orderId = preConta.Id });
        }

        [HttpDelete]
        [Route("fuelpump/fuelling/{fuellingId:int}/order/{orderId:int}")]
        public HttpResponseMessage LiberarAbastecimento(int fuellingId, int orderId)
        {
            AbastecimentoPendente abastecimento = DAO.RecuperarUnico<AbastecimentoPendente>(fuellingId);
            PreConta preConta = DAO.RecuperarUnico<PreConta>(orderId);
            if (abastecimento == null || preConta == null)
                return Erro(HttpStatusCode.NotFound, "Abastecimento ou pré-conta não encontrados.");
            if (!new AbastecimentoService().LiberarAbastecimentoPreConta(abastecimento, preConta, NumeroTerminal))
                return Erro(HttpStatusCode.BadRequest, "Não foi possível liberar o abastecimento.");
            return Request.CreateResponse(HttpStatusCode.OK);
        }

        /// <summary>
        /// Cancels the terminal's pre-account that no sale closed, releasing its fuellings.
        /// </summary>
        [HttpDelete]
        [Route("order")]
        public HttpResponseMessage LimparPreConta()
        {
            new PreContaService().LimparPreContaNaoFinalizada(NumeroTerminal);
            return Request.CreateResponse(HttpStatusCode.OK);
        }

        [HttpPost]
        [Route("log")]
        public HttpResponseMessage GerarLog([FromBody] LogRequest log)
        {
            if (log != null && log.Data != null)
                foreach (JToken linha in log.Data)
                    new LogService().GerarLog(linha.ToString(Formatting.None), NumeroTerminal);
            return Request.CreateResponse(HttpStatusCode.OK);
        }

        private HttpResponseMessage obterConfiguracoes(out SettingResponse configuracoes)
        {
            configuracoes = null;
            string erro;
            if (!SmartPOSService.VerificaLicencaSmartPos(Serial, out erro))
                return Erro(HttpStatusCode.Forbidden, erro);
            configuracoes = new SmartPOSService().ObterConfiguracoes(Serial);
            return configuracoes == null ? Erro(HttpStatusCode.Forbidden, "O uso do Smart POS não está licenciado.") : null;
        }
    }
}
