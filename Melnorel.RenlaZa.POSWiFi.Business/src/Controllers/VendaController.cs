/*
 * The sale routes of the SmartPOS API: the checkout that prices the cart before payment
 * (CheckoutService), the closing of the paid sale with its fiscal receipt, the receipt again, the
 * terminal's sales, a QR Beltaro payment and the cancelling of a sale (VendaService). While a sale
 * closes, the other SmartPOS requests wait (ValidacaoConexaoBancoDadosFilterSmartPos).
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.POSWiFi.Business.Filters;
using Melnorel.RenlaZa.POSWiFi.Business.Services;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;

namespace Melnorel.RenlaZa.POSWiFi.Business.Controllers
{
    /// <summary>
    /// The sale routes pass the same filter chain as the other SmartPOS controllers. Reading
    /// NumeroTerminal asks TerminalPOSTEFService each time to turn the device-number serial into a
    /// terminal number. Closing a sale sets the global Sistema.isVendendoSmartPos flag and clears
    /// it again before the receipt is built. Null bodies and null service results become
    /// ErrorResponses with the status that matches the case.
    /// </summary>
    [RoutePrefix("api/smartpos")]
    [LogFilter]
    [ValidacaoRequesicaoSmartPOSFilter]
    [ValidacaoConexaoBancoDadosFilterSmartPos]
    [ValidacaoDeviceNumberFilter]
    [ValidacaoStoreCNPJFilter]
    [AutenticacaoTokenUsuarioFilter]
    public class VendaController : SmartPOSApiController
    {
        [HttpPost]
        [Route("checkout")]
        public HttpResponseMessage Checkout([FromBody] CheckoutRequest checkout)
        {
            if (checkout == null)
                return Erro(HttpStatusCode.BadRequest, "Checkout não informado.");
            // The checkout is priced for the calling terminal. A null result is a 500, while a
            // result flagged Erro is a 400 carrying the service's message.
            CheckoutResponse resposta = CheckoutService.Checkout(checkout, NumeroTerminal);
            if (resposta == null)
                return Erro(HttpStatusCode.InternalServerError, "Não foi possível conferir a venda.");
            return resposta.Erro ? Erro(HttpStatusCode.BadRequest, resposta.MensagemErro) : Resposta(resposta);
        }

        /// <summary>
        /// Closes the sale and answers its fiscal receipt in the layout's columns; the same sale
        /// sent again (same uid) is not closed twice.
        /// </summary>
        [HttpPost]
        [Route("sale")]
        public HttpResponseMessage FinalizarVenda([FromBody] SaleRequest venda)
        {
            if (venda == null)
                return Erro(HttpStatusCode.BadRequest, "Venda não informada.");
            // The terminal number is read once, so the close and the receipt below both use the
            // same value without a second lookup.
            int numeroTerminal = NumeroTerminal;
            string mensagemErro;
            // The flag is set before any check, and the finally block clears it on every path,
            // including both early returns and any exception.
            Sistema.isVendendoSmartPos = true;
            try
            {
                // The fiscal document type is checked before the sale is closed, so a sale with no
                // document available is refused without calling FinalizarOperacao.
                if (!CheckoutService.VerificaTipoDocFiscal(venda))
                    return Erro(HttpStatusCode.BadRequest, "Não há documento fiscal disponível para a venda.");
                if (!new VendaService().FinalizarOperacao(venda, numeroTerminal, out mensagemErro))
                    return Erro(HttpStatusCode.BadRequest, mensagemErro);
            }
            finally
            {
                Sistema.isVendendoSmartPos = false;
            }
            // The receipt is requested after the flag is cleared, keyed by the sale's Uid and
            // using the layout columns the terminal sent.
            return obterRecibo(venda.Uid.ToString(), venda.LayoutColumns, numeroTerminal);
        }

        [HttpGet]
        [Route("sale/{saleId}/receipt")]
        public HttpResponseMessage ObterRecibo(string saleId, int layoutColumns = 0)
        {
            // When layoutColumns is not given, 0 is passed to the service as the column count.
            return obterRecibo(saleId, layoutColumns, NumeroTerminal);
        }

        [HttpGet]
        [Route("sale")]
        public HttpResponseMessage ObterVendas()
        {
            return Resposta(new VendaService().ObterVendas(NumeroTerminal));
        }

        [HttpPost]
        [Route("sale/{saleId}/cancel")]
        public HttpResponseMessage CancelarVenda(string saleId, [FromBody] CancelRequest cancelamento)
        {
            string mensagemErro;
            // A missing body is replaced by an empty CancelRequest, so the service is always
            // called.
            VendaCanceladaResponse resposta = new VendaService().CancelaVenda(saleId, cancelamento ?? new CancelRequest(), NumeroTerminal, Serial, out mensagemErro);
            // With no message from the service, the sale is treated as not found (404). Otherwise
            // the service's message is sent as a 400.
            if (resposta == null)
                return Erro(Util.IsNullOrTrimEmpty(mensagemErro) ? HttpStatusCode.NotFound : HttpStatusCode.BadRequest, Util.IsNullOrTrimEmpty(mensagemErro) ? "Venda não encontrada." : mensagemErro);
            return Resposta(resposta);
        }

        [HttpPost]
        [Route("payment/qrbeltaro")]
        public HttpResponseMessage PagarQRBeltaro([FromBody] SalePayment pagamento)
        {
            // A missing body and a registration that returns false both give the same 400.
            if (pagamento == null || !QRBeltaroService.CriaPagamentoQRBeltaro(pagamento, NumeroTerminal))
                return Erro(HttpStatusCode.BadRequest, "Não foi possível registrar o pagamento QR Beltaro.");
            return Request.CreateResponse(HttpStatusCode.OK);
        }

        private HttpResponseMessage obterRecibo(string codigoVenda, int colunas, int numeroTerminal)
        {
            string mensagemErro;
            // A null receipt becomes a 404 carrying whatever message the service set.
            CupomFiscalResponse recibo = new VendaService().SolicitaReciboFiscal(codigoVenda, colunas, numeroTerminal, out mensagemErro);
            return recibo == null ? Erro(HttpStatusCode.NotFound, mensagemErro) : Resposta(recibo);
        }
    }
}
