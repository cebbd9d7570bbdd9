/*
 * The lists the SmartPOS terminal searches while selling: products and combos, customers with
 * their drivers, fleet and credit, and employees (ProdutoService, ClienteService,
 * FuncionarioService); pages start at 1. Also the cash movements of the till: withdrawal (sangria)
 * and supply (suprimento).
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.POSWiFi.Business.Filters;
using Melnorel.RenlaZa.POSWiFi.Business.Services;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;

namespace Melnorel.RenlaZa.POSWiFi.Business.Controllers
{
    /// <summary>
    /// Every route here first passes the class-level filters for logging, request checks, database
    /// connection, device-number, store-cnpj and the cashier's pos-token. Each action then creates
    /// its service, queries it and has the same service shape the answer. A null search string is
    /// turned into an empty one before it reaches a service. Refusals go back through the base Erro
    /// as an ErrorResponse.
    /// </summary>
    [RoutePrefix("api/smartpos")]
    [LogFilter]
    [ValidacaoRequesicaoSmartPOSFilter]
    [ValidacaoConexaoBancoDadosFilterSmartPos]
    [ValidacaoDeviceNumberFilter]
    [ValidacaoStoreCNPJFilter]
    [AutenticacaoTokenUsuarioFilter]
    public class ConsultaController : SmartPOSApiController
    {
        [HttpGet]
        [Route("product")]
        public HttpResponseMessage ObterProdutos(string search = "", int groupId = 0, int page = 1, int limit = 20)
        {
            ProdutoService produtoService = new ProdutoService();
            // Products are paged by page and limit and may be narrowed to a group, while groupId 0
            // is passed on unchanged.
            IList<Produto> produtos = produtoService.ObterProdutos(search ?? string.Empty, groupId, page, limit);
            // Combos are looked up by the search text alone, without the group or paging
            // arguments.
            IList<ComboMix> combos = produtoService.ObterProdutosComboMix(search ?? string.Empty);
            // The count adds what both lists returned, and a null list counts as zero. For
            // example, 20 products and 3 combos give 23.
            int quantidade = (produtos == null ? 0 : produtos.Count) + (combos == null ? 0 : combos.Count);
            // The terminal's serial from the device-number header goes into the answer along with
            // the paging values. A null answer becomes a 500.
            ProductResponse resposta = produtoService.PreencherProductResponse(produtos, combos, page, limit, quantidade, Serial);
            return resposta == null ? Erro(HttpStatusCode.InternalServerError, "Não foi possível consultar os produtos.") : Resposta(resposta);
        }

        [HttpGet]
        [Route("customer")]
        public HttpResponseMessage ObterClientes(string search = "", int page = 1, int limit = 20)
        {
            ClienteService clienteService = new ClienteService();
            IList<Cliente> clientes = null;
            ClienteAvulso clienteAvulso = null;
            int quantidade;
            // Both lists start null and are passed by ref for the service to fill, and the total
            // comes back through quantidade. The answer is built from whatever the service left in
            // them.
            clienteService.ObterClientesSmartPOS(ref clientes, ref clienteAvulso, search ?? string.Empty, page, limit, out quantidade);
            return Resposta(clienteService.PreencherCustomerResponse(clientes, clienteAvulso, quantidade, page, limit));
        }

        [HttpGet]
        [Route("customer/{customerId:int}/driver")]
        public HttpResponseMessage ObterMotoristas(int customerId, string search = "")
        {
            ClienteService clienteService = new ClienteService();
            // The int constraint on customerId means a non-numeric id does not match this route at
            // all.
            return Resposta(clienteService.PreencherCustomerDriver(clienteService.ConsultaConveniadosPorCliente(customerId, search)));
        }

        [HttpGet]
        [Route("customer/{customerId:int}/fleet")]
        public HttpResponseMessage ObterVeiculos(int customerId, string plate = "")
        {
            ClienteService clienteService = new ClienteService();
            return Resposta(clienteService.PreencherCustomerFleet(clienteService.ConsultaVeiculosPorCliente(customerId, plate)));
        }

        [HttpGet]
        [Route("customer/credit")]
        public HttpResponseMessage ConsultarCredito(string search = "")
        {
            // A null result from the credit lookup is answered as 404.
            RestricaoCreditoClienteResponse resposta = new ClienteService().ConsultarClienteRestricaoCredito(search ?? string.Empty);
            return resposta == null ? Erro(HttpStatusCode.NotFound, "Cliente não encontrado.") : Resposta(resposta);
        }

        [HttpPost]
        [Route("customer/validation")]
        public HttpResponseMessage ValidarCliente([FromBody] CustomerSaleValidationRequest cliente)
        {
            // This default is what the caller sees when the body is missing, because the service
            // is then never called. When the service rejects the customer, its out message
            // replaces it.
            string mensagem = "Cliente não informado.";
            if (cliente == null || !new ClienteService().ValidarClienteVenda(cliente, out mensagem))
                return Erro(HttpStatusCode.BadRequest, mensagem);
            return Request.CreateResponse(HttpStatusCode.OK);
        }

        [HttpGet]
        [Route("employee")]
        public HttpResponseMessage ObterFuncionarios(string search = "", int page = 1, int limit = 20)
        {
            FuncionarioService funcionarioService = new FuncionarioService();
            // The same page and limit drive both the query and the paging data in the answer.
            return Resposta(funcionarioService.PreencherEmployeeResponse(funcionarioService.ObterFuncionariosSmartPOS(search ?? string.Empty, page, limit), page, limit));
        }

        [HttpPost]
        [Route("cash/withdrawal")]
        public HttpResponseMessage RealizarSangria([FromBody] SangriaRequest sangria)
        {
            string mensagem = "Sangria não informada.";
            // A missing body or a null answer from the service both give a 400. The message is
            // either the default above or the one the service set.
            SangriaResponse resposta = sangria == null ? null : new FuncionarioService().RealizarSangria(sangria, out mensagem);
            return resposta == null ? Erro(HttpStatusCode.BadRequest, mensagem) : Resposta(resposta);
        }

        [HttpPost]
        [Route("cash/supply")]
        public HttpResponseMessage RealizarSuprimento([FromBody] SuprimentoRequest suprimento)
        {
            string mensagem = "Suprimento não informado.";
            // Supply follows the same pattern as withdrawal, with its own default message for a
            // missing body.
            SuprimentoResponse resposta = suprimento == null ? null : new FuncionarioService().RealizarSuprimento(suprimento, out mensagem);
            return resposta == null ? Erro(HttpStatusCode.BadRequest, mensagem) : Resposta(resposta);
        }
    }
}
