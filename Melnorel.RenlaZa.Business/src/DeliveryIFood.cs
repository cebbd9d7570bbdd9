/*
 * Polls the marketplace's order API and turns each newly confirmed order into an open pre-bill in
 * the local database. Iniciar must run first: it loads the credentials, builds the endpoint URLs,
 * obtains a bearer token into the shared header state and looks up the merchant id. BuscarPedidos
 * then runs one throttled cycle. It renews the token if due and reads the CONFIRMED events, then
 * downloads each order not already stored and builds its pre-bill, items, discount and card
 * payments on a reserved ticket. Last, it acknowledges the events of the orders that were saved. A
 * single shared instance keeps the token, its expiry, the URLs and the payment map between cycles.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.IFood_Json_Classes;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe para comunicar com integração Retaguarda-Delivery (CF-Win) com o IFood
    /// </summary>

    public class DeliveryIFood : ISistemaDelivery
    {
        /// <summary>
        /// Id of the stored delivery record that holds the credentials; ObterDeliveryID also
        /// returns it.
        /// </summary>
        const int DELIVERY_ID_IFOOD = 652;

        /// <summary>
        /// Instancia única da classe DeliveryIFood na memória
        /// </summary>
        private static DeliveryIFood instance;

        /// <summary>
        /// Creates the instance on first access and returns that same object afterwards, so the
        /// state set by Iniciar is what later BuscarPedidos calls use.
        /// </summary>
        public static DeliveryIFood Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new DeliveryIFood();
                }
                return instance;
            }
        }

        private string nomeDelivery = "iFood";
        /// <summary>
        /// Returned unchanged by ObterCNPJDelivery.
        /// </summary>
        private string cnpjIfood = "14380200000121";
        /// <summary>
        /// Field defaults for the login; Iniciar replaces them from the stored delivery record, or
        /// blanks them outside development mode when there is no record.
        /// </summary>
        private string usuario = "<USUARIO>";
        private string senha = "<SENHA>";
        /// <summary>
        /// Base address; Iniciar appends each endpoint path to it. cfwin.ini [IFOOD] Url, by default
        /// the iFood order service's address.
        /// </summary>
        private string url => Configuracao.IniProfile.GetValue("IFOOD", "Url", "https://pos-api.ifood.com.br");

        /// <summary>
        /// These stay empty until Iniciar builds them, so no request may be made before Iniciar has
        /// run.
        /// </summary>
        private string urlToken = string.Empty;
        private string urlEventos = string.Empty;
        private string urlPedidos = string.Empty;
        private string urlAck = string.Empty;

        private string urlMerchants = string.Empty;

        /// <summary>
        /// Filled by obterIdEmpresaIfood with the first merchant id, and left empty if the merchant
        /// call fails or returns no entries.
        /// </summary>
        private string idEmpresaIfood = string.Empty;

        /// <summary>
        /// Set only by a successful getToken, together with the Authorization header; the expiry is
        /// kept 30 seconds ahead of the real one.
        /// </summary>
        private string token = string.Empty;
        private DateTime dataHoraExpiracaoToken = DateTime.MinValue;

        /// <summary>
        /// Static and starting at MinValue, so the first BuscarPedidos call always passes the
        /// throttle check.
        /// </summary>
        private static DateTime dataHoraUltimaConsultaPedidos = DateTime.MinValue;

        /// <summary>
        /// Headers passed to the event, order and acknowledgment calls; getToken keeps its
        /// Authorization entry as "Bearer " plus the current token.
        /// </summary>
        private Dictionary<string, string> headerInfos = new Dictionary<string, string>();

        /// <summary>
        /// Keyed by the payment code of each order payment; it stays null unless Iniciar builds it,
        /// and while null every payment gets FE_DESCONHECIDA.
        /// </summary>
        private IDictionary<string /* OrigemPreContaExterna */, FuncoesEspecificasTEF> formasPagamentoIFood;

        /// <summary>
        /// Construtor
        /// </summary>
        private DeliveryIFood()
        {
        }

        /// <summary>
        /// Método que inicia a integracao e cria as thread(s) de comunicacao com o delivery
        /// </summary>
        public ResultadoMetodo Iniciar()
        {
            // The steps run in order: credentials first, then URLs, because getToken posts usuario
            // and senha to urlToken, and the merchant lookup needs the token it stores.
            Util.GerarLog(TiposLog.Integracao, "IFood - Iniciando integração");

            ResultadoMetodo r = new ResultadoMetodo(true);
            string mensagem = string.Empty;

            // With no stored record in development mode, the field defaults are kept.
            Data.Delivery delivery = DAO.RecuperarUnico<Data.Delivery>(DELIVERY_ID_IFOOD);
            if (delivery != null)
            {
                usuario = delivery.Usuario;
                senha = delivery.Senha;
            }
            else if (!Sistema.ModoDesenvolvimento)
            {
                usuario = "";
                senha = "";
            }

            urlToken = url + "/oauth/token";
            // The colon in the polling path is sent percent-encoded as %3A.
            urlEventos = url + "/v1.0/events%3Apolling";
            urlPedidos = url + "/v2.0/orders/";
            urlAck = url + "/v1.0/events/acknowledgment";
            urlMerchants = url + "/v1.0/merchants";

            // getToken(): Método usado para fazer o token, o qual é usado para autenticar o acesso aos métodos do IFood.
            r = getToken();

            // obterIdEmpresaIfood(): Método usado para obter o id da empresa do ifood, o qual é usado para enviar e obter informações das outras requisições.
            if (r.Sucesso)
            {
                // Runs only once a token exists; a failure here is only logged and leaves r as
                // success with an empty merchant id.
                obterIdEmpresaIfood();
            }
            else
            {
                // Keeps getToken's message as the details after a fixed prefix naming the
                // delivery.
                r.Mensagem = string.Format("Não foi possível iniciar a integração com {0}.\r\n\r\nDetalhes: {1}", nomeDelivery, r.Mensagem);
            }

            // The payment-code map is built only when one of these two fiscal flags is on;
            // otherwise formasPagamentoIFood stays null.
            if (ComunicacaoSAT.AtivacaoAtoCotepeCFEv22805 || NFCe.NT2020006Ativa)
                definirFormasPagamentoIFood();

            // Returns getToken's outcome.
            return r;
        }

        /// <summary>
        /// Método que realiza as consultas via GET aos pedidos na API da Ifood
        /// </summary> 
        public void BuscarPedidos()
        {
            // o IFood aconselha que seja em no máximo a cada 30 segundos.
            if (DateTime.Now.Subtract(dataHoraUltimaConsultaPedidos).TotalSeconds <= 15)
                return;

            // caso o token tenha expirado renová-lo
            if (DateTime.Now > dataHoraExpiracaoToken)
            {
                // Renewal also updates headerInfos, which the calls below send; its result is not
                // checked here.
                Util.GerarLog(TiposLog.Integracao, "IFood - Token expirado, vai renovar");
                getToken();
            }

            // método que busca novos eventos do tipo PLACED realizados na Ifood ...
            // d eventos é necessário buscar os códigos dos pedidos para identificar quais pedidos serão inseridos
            var eventos = buscarEventos();

            // método que busca os pedidos com base nos eventos ..
            var pedidos = buscarPedidos(eventos);

            // Returns only the references of orders actually saved, so orders skipped or rejected
            // are left out of the acknowledgment.
            var refPedidos = gerarPreConta(pedidos);

            // avisa a Ifood que determinados códigos de pedidos já foram integrados
            avisarPedidoIntegrado(refPedidos, eventos);

            // Stamped only after acknowledgment, so the throttle counts from the end of a full
            // cycle.
            dataHoraUltimaConsultaPedidos = DateTime.Now;
        }

        /// <summary>
        /// Reads the merchant list with the current token. It succeeds only when the GET succeeds
        /// and yields a non-empty list, which it carries in Resultado; any other outcome,
        /// exceptions included, returns the initial failed result.
        /// </summary>
        private ResultadoMetodo obterListaMerchants()
        {
            ResultadoMetodo resultado = new ResultadoMetodo(false);
            List<MerchantResponse> response = null;

            try
            {
                RestClient client = new RestClient(urlMerchants);

                RestRequest requisicao = new RestRequest(Method.GET);

                Util.GerarLog(TiposLog.Integracao, "GET: " + urlMerchants, TiposLogComunicacao.RequestScope);

                requisicao.AddHeader("Content-Type", "application/json");
                requisicao.AddHeader("Authorization", "Bearer " + token);

                IRestResponse resposta = client.Execute(requisicao);

                if (resposta.IsSuccessful)
                {
                    response = Util.ToObjectFromJson<List<MerchantResponse>>(resposta.Content);

                    if (response != null && !response.IsNullOrEmpty())
                    {
                        Util.GerarLog(TiposLog.Integracao, "Retorno convertido: " + (response != null ? Util.ToJson(response) : "NULO"), TiposLogComunicacao.ResponseScope);

                        string mensagem = "Lista merchants obtida com sucesso.";
                        resultado = new ResultadoMetodo(true, mensagem, response);
                    }
                }
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.Integracao, "Ifood - Erro ao obter a lista de Merchants " + e.StackTrace + "\r\n" + Util.GetExceptionDetails(e));
            }

            return resultado;
        }

        /// <summary>
        /// Takes the first merchant's id; the type pattern leaves the list null when Resultado
        /// holds something else, and the id then keeps its previous value.
        /// </summary>
        private void obterIdEmpresaIfood()
        {
            ResultadoMetodo resultado = obterListaMerchants();

            if (resultado.Sucesso)
            {
                List<MerchantResponse> listaMerchants = resultado.Resultado is List<MerchantResponse> r ? r : null;

                if (listaMerchants != null && !listaMerchants.IsNullOrEmpty())
                {
                    // Como é só uma empresa aqui, basta pegar o primeiro id disponível da lista.
                    idEmpresaIfood = listaMerchants.Select(x => x.Id).FirstOrDefault();
                }
            }

            // Logged on every call, even when no id was found.
            Util.GerarLog(TiposLog.Integracao, string.Format("Ifood - Id Empresa obtido: {0}.", idEmpresaIfood));
        }

        /// <summary>
        /// Obtém o ID do delivery.
        /// </summary>
        public int ObterDeliveryID()
        {
            return DELIVERY_ID_IFOOD;
        }

        /// <summary>
        /// Verifica se a integração está apta para iniciar.
        /// </summary>
        public ResultadoMetodo ValidarConfiguracao()
        {
            // All checks run. A missing license only clears v, and m is set only by the TEF checks
            // below.
            bool v = true;
            string m = string.Empty;

            if (!Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.DELIVERY_DISCADO))
                v = false;

            // Uses the payment-system code registered for the delivery integrator as the TEF
            // manager id; gerarPreConta passes the same code when it builds card details.
            GerenciadorTEF gTEF = DAO.RecuperarUnico<GerenciadorTEF>(GerenciadorDelivery.ObterCodigoSistemaPagamentoIntegrado(IntegradoresPreConta.DELIVERY));

            if (gTEF == null)
            {
                v = false;
                m = string.Format("Não foi possível iniciar a integração com {0}.\r\n\r\nÉ necessário configurar o Gerenciador TEF {0} para habilitar a integração.", nomeDelivery);
            }
            else
            {
                // At least one card must be linked to that manager.
                IList<Data.Cartao> listaCartoes = Cartao.RecuperarListaCartoes(gTEF.Id);

                if (listaCartoes.IsNullOrEmpty())
                {
                    v = false;
                    m = string.Format("Não foi possível iniciar a integração com {0}.\r\n\r\nÉ necessário cadastrar um cartão vinculado ao Gerenciador TEF {0}.", gTEF.NomeTela);
                }
            }

            return new ResultadoMetodo(v, m);
        }

        /// <summary>
        /// Método usado para fazer o token, o qual é usado para autenticar o acesso aos métodos do IFood.
        /// </summary> 
        private ResultadoMetodo getToken()
        {
            // Starts as success and becomes a failure only when mensagemErro gets text, either
            // from a reply without a token or from an exception.
            ResultadoMetodo resultado = new ResultadoMetodo(true);
            string mensagemErro = string.Empty;
            TokenResponse response = null;

            try
            {
                Dictionary<string, string> dados = new Dictionary<string, string>
                {
                    { "client_id", "<CLIENT_ID>" },
                    { "client_secret", "<CLIENT_SECRET>" },
                    { "grant_type", "password" },
                    { "username", usuario },
                    { "password", senha }
                };

                // Builds the form body by hand, escaping every value and sending null as empty.
                // Example: username "a b" becomes username=a%20b.
                string conteudo = string.Join("&", dados.Select(x => x.Key + "=" + Uri.EscapeDataString(x.Value ?? "")).ToArray());

                RestClient client = new RestClient(urlToken);

                RestRequest requisicao = new RestRequest(Method.POST);

                Util.GerarLog(TiposLog.Integracao, "POST: " + urlToken, TiposLogComunicacao.RequestScope);

                requisicao.AddParameter("application/x-www-form-urlencoded", conteudo, ParameterType.RequestBody);

                IRestResponse resposta = client.Execute(requisicao);

                if (resposta.IsSuccessful)
                {
                    response = Util.ToObjectFromJson<TokenResponse>(resposta.Content);
                }

                // The password and client secret are masked before the sent fields are logged.
                // Only the expiry and the error fields of the reply are logged, never the token.
                Util.GerarLog(TiposLog.Integracao, "Conteúdo enviado: " + (dados != null ? Util.ToJson(dados.ToDictionary(x => x.Key, x => x.Key == "password" || x.Key == "client_secret" ? "***" : x.Value)) : "null"), TiposLogComunicacao.RequestScope);
                Util.GerarLog(TiposLog.Integracao, "Retorno convertido: " + (response != null ? Util.ToJson(new { response.ExpiresIn, response.Error, response.Message }) : "NULO"), TiposLogComunicacao.ResponseScope);

                if (response != null && !response.AccessToken.IsNullOrTrimEmpty())
                {
                    // Creates the header dictionary and its Authorization key when missing, so a
                    // renewal overwrites the old value instead of adding a second entry.
                    if (headerInfos == null)
                        headerInfos = new Dictionary<string, string>();

                    if (!headerInfos.ContainsKey("Authorization"))
                        headerInfos.Add("Authorization", "");

                    headerInfos["Authorization"] = "Bearer " + response.AccessToken;
                    token = response.AccessToken;
                    // Example: ExpiresIn 3600 gives an expiry 3570 seconds from now, so
                    // BuscarPedidos renews 30 seconds before the token lapses.
                    dataHoraExpiracaoToken = DateTime.Now.AddSeconds(response.ExpiresIn.ToInt32() - 30);
                }
                else
                {
                    // Uses the API's error code and message when the reply carries them, else a
                    // generic text.
                    if (response != null && !response.Error.IsNullOrTrimEmpty())
                        mensagemErro = string.Format("{0} - {1}", response.Error, response.Message);
                    else
                        mensagemErro = "Erro ao obter token de autenticação.";
                }
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.Integracao, "IFood - Erro ao obter token de autenticação. " + e.StackTrace + "\r\n" + Util.GetExceptionDetails(e));

                mensagemErro = "Erro ao obter token de autenticação.";
            }

            if (!mensagemErro.IsNullOrTrimEmpty())
                resultado = new ResultadoMetodo(false, mensagemErro);

            return resultado;
        }

        /// <summary>
        /// Returns only the CONFIRMED events. If an exception is thrown, it is logged and response
        /// is returned as it stood: null when the GET itself failed. buscarPedidos treats null as
        /// no events.
        /// </summary>
        private IList<EventosResponse> buscarEventos()
        {
            IList<EventosResponse> response = null;

            Util.GerarLog(TiposLog.Integracao, "IFood - vai consultar eventos");

            try
            {
                // a url é fixa, para esta requisição ...
                response = HttpRequest.Get<List<EventosResponse>>(urlEventos, TiposLog.Integracao, false, null, headerInfos);

                // a Ifood envia uma serie de eventos, porém, por enquanto o evento CONFIRMED (que é um pedido confirmado) é o que interessa ...
                if (!response.IsNullOrEmpty())
                    response = response.Where(e => e.Code == "CONFIRMED").ToList();

                Util.GerarLog(TiposLog.Integracao, "IFood - eventos confirmados: " + (!response.IsNullOrEmpty() ? response.Count : 0));
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.Integracao, "IFood - ocorreu um erro ao buscar eventos: " + e.StackTrace + "\r\n" + Util.GetExceptionDetails(e));
            }

            return response;
        }

        /// <summary>
        /// Fetches the full order for each event whose correlation id is not yet the bar code of a
        /// reserved ticket. gerarPreConta stores the order reference there, which is what lets this
        /// check skip orders already taken in. A failure on one event is logged and the loop moves
        /// on.
        /// </summary>
        private IList<PedidoIFood> buscarPedidos(IList<EventosResponse> eventos)
        {
            IList<PedidoIFood> response = new List<PedidoIFood>();

            Data.FichaPreConta preConta;

            Util.GerarLog(TiposLog.Integracao, "IFood - vai buscar pedidos");

            // percorre a lista de códigos de pedidos ...
            if (!eventos.IsNullOrEmpty())
            {
                // preConta is reassigned by the query on every pass, so this reset only covers the
                // first one.
                preConta = null;

                // The query's SingleOrDefault throws when more than one reserved ticket has the
                // code; the catch below then skips just that event.
                foreach (var e in eventos)
                {
                    try
                    {
                        string codigoPedido = e.CorrelationID.Length > 0 ? e.CorrelationID : "";
                        // busca se o código de pedido já foi inserido no BD do CF Win ...
                        preConta = Sistema.Sessao.QueryOver<Data.FichaPreConta>().Where(f => f.CodigoBarras == codigoPedido && f.ReservadaParaIntegradorExterno).SingleOrDefault();

                        // caso o código do pedido já tenha sido inserido ou o código do pedido está incorreto, pula
                        if (preConta != null || codigoPedido.IsNullOrEmpty())
                        {
                            // Skipped events are not passed on as saved, so they get no
                            // acknowledgment in this cycle.
                            Util.GerarLog(TiposLog.Integracao, string.Format("IFood - ignorando pedido {0}, pois já havia sido integrado ou código pedido inválido", e.CorrelationID));
                            continue;
                        }

                        Util.GerarLog(TiposLog.Integracao, "IFood - buscando pedido " + e.CorrelationID);

                        // caso pedido não tenha sido inserido acessa url com metodo get enviando o código do pedido na url
                        PedidoIFood resposta = HttpRequest.Get<PedidoIFood>(urlPedidos + e.CorrelationID, TiposLog.Integracao, false, null, headerInfos);

                        // adiciona pedido na resposta
                        response.Add(resposta);
                    }
                    catch (Exception ex)
                    {
                        Util.GerarLog(TiposLog.Integracao, "IFood - ocorreu um erro ao buscar pedido cod=" + e.CorrelationID + ": " + ex.StackTrace + "\r\n" + Util.GetExceptionDetails(ex));
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Builds and saves one pre-bill per order. An order is skipped when its merchant short id
        /// or total is not positive, or when a reserved ticket already uses its short reference as
        /// id. It is dropped when an item has no active local product, and it is saved only when
        /// its net total stays positive. Each saved order's reference is returned for
        /// acknowledgment.
        /// </summary>
        private List<string> gerarPreConta(IList<Melnorel.RenlaZa.Data.IFood_Json_Classes.PedidoIFood> pedidos)
        {
            List<string> refPedidos = new List<string>();

            if (pedidos.IsNullOrEmpty())
                return refPedidos;

            Data.FichaPreConta ficha = null;
            Data.PreConta preConta = null;
            List<ComandoBD> comandos = new List<ComandoBD>();

            // caso tenha pedido inicia processamento para fazer a inserção ...
            if (!pedidos.IsNullOrEmpty())
            {
                foreach (Melnorel.RenlaZa.Data.IFood_Json_Classes.PedidoIFood p in pedidos)
                {
                    Util.GerarLog(TiposLog.Integracao, string.Format("IFood - integrando pedido {0}", p.reference));

                    // A short id that converts to zero or less, or a total of zero or less, marks
                    // the order as incomplete.
                    if (Util.ToInt32(p.merchant.shortId) <= 0 || p.totalPrice <= 0)
                    {
                        Util.GerarLog(TiposLog.Integracao, string.Format("IFood - ignorando pedido {0}, pois está incompleto", p.reference));
                        continue;
                    }

                    // The order's short reference doubles as the ticket id, so an existing
                    // reserved ticket with that id means the order was already taken in.
                    ficha = FichaPreConta.RecuperarFichaPorId(Util.ToInt32(p.shortReference));
                    if ((ficha != null) && ficha.ReservadaParaIntegradorExterno)
                    {
                        Util.GerarLog(TiposLog.Integracao, string.Format("IFood - ignorando pedido {0}, pois já está cadastrado na ficha {1}", p.reference, ficha.Id));
                        continue;
                    }

                    // New pre-bill marked as coming from the delivery integrator, with the full
                    // order reference as document number and the consumer data copied from the
                    // order.
                    preConta = new Data.PreConta();
                    preConta.IntegradorPreConta = IntegradoresPreConta.DELIVERY;
                    preConta.NumeroDocumentoIntegrador = p.reference;
                    preConta.DataHoraInicioOperacaoCPU = p.createdAt;
                    preConta.NomeConsumidor = p.customer != null ? p.customer.name : string.Empty;
                    preConta.Endereco_Consumidor = p.deliveryAddress != null ? p.deliveryAddress.ToString() : "";
                    preConta.CPF_CNPJ_Consumidor = p.customer != null && p.customer.CPFCNPJ != "" ? p.customer.CPFCNPJ : "";
                    // Links a registered client only when one matches the consumer's CPF/CNPJ.
                    preConta.Cliente = (Data.Pessoa)Cliente.RecuperarPorCPF_CNPJ(preConta.CPF_CNPJ_Consumidor);
                    preConta.Situacao = Data.Enum.SituacoesVenda.Aberta;
                    // Items are numbered from 1 in the order they arrive.
                    short numItem = 0;

                    foreach (var item in p.items)
                    {
                        numItem++;

                        ItemPreConta itemPreConta = new ItemPreConta();
                        itemPreConta.IntegradorPreConta = IntegradoresPreConta.DELIVERY;
                        itemPreConta.NumeroItem = numItem;
                        // Ties the item to its source order. Example: short reference 1234, second
                        // item gives "1234|2".
                        itemPreConta.OrigemPreContaExterna = string.Format("{0}|{1}", p.shortReference, itemPreConta.NumeroItem);
                        itemPreConta.Quantidade = item.quantity;
                        itemPreConta.PrecoUnitario = item.price;
                        // The line total is computed from quantity and unit price; the rounding
                        // choice depends on the item's entity type and reagent additive.
                        itemPreConta.ValorTotal = Venda.CalcularValorTotalItem(itemPreConta.Quantidade, itemPreConta.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(itemPreConta.TipoEntidade, itemPreConta.AditivoReagente));
                        itemPreConta.Situacao = Data.Enum.SituacoesItemVenda.Vendido;

                        // externalCode must carry a local product id. A value that converts to
                        // zero or less leaves Produto unset, which the next check treats as not
                        // found.
                        int idProduto = Util.ToInt32(item.externalCode);
                        if (idProduto > 0)
                            itemPreConta.Produto = Produto.RecuperarPorId(idProduto);

                        if (itemPreConta.Produto == null || itemPreConta.Produto.Id == 0 || !itemPreConta.Produto.Ativo)
                        {
                            Util.GerarLog(TiposLog.Integracao, string.Format("IFood - O produto {0} consta no pedido recebido {1}, mas não foi encontrado no sistema, portanto o pedido não será integrado.", item.externalCode, p.reference));
                            Util.GerarLog(TiposLog.Integracao, string.Format("IFood - O pedido {0} não será integrado", p.reference));

                            // Clears the items already built and stops reading the rest of this
                            // order's items.
                            preConta.Itens.Clear();
                            preConta.ValorTotalLiquido = 0d;
                            break;
                        }

                        itemPreConta.PreConta = preConta;
                        preConta.Itens.Add(itemPreConta);

                        // Recomputed after each added item as the rounded sum of sold lines.
                        // Example: 2 × 10.00 then 1 × 5.50 gives 20.00, then 25.50.
                        if (!preConta.Itens.IsNullOrEmpty())
                            preConta.ValorTotalLiquido = Math.Round(preConta.Itens.Where(i => i.Situacao == SituacoesItemVenda.Vendido).Sum(i => i.ValorTotal), 2);

                        // Assigns a stock location to the item only when the profile setting for
                        // stock movement on delivery sales is "s".
                        if (LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PERFIL_MOVIMENTAR_ESTOQUE_VENDA_INTEGRACAO_DELIVERY) == "s")
                        {
                            EstoqueProdutoLocal localEstoqueProduto = Produto.RecuperarLocalEstoqueReferenteProdutoAtendente(itemPreConta.Produto, itemPreConta.Atendente);
                            if (localEstoqueProduto != null && localEstoqueProduto.Id > 0)
                            {
                                if (localEstoqueProduto.LocalEstoque != null && localEstoqueProduto.LocalEstoque.Id > 0)
                                    itemPreConta.IdLocalEstoque = localEstoqueProduto.LocalEstoque.Id;
                                // Detaches the stock record from the NHibernate session so it is
                                // not tracked or flushed with the pre-bill.
                                Sistema.Sessao.Evict(localEstoqueProduto);
                            }
                        }
                    }

                    #region guardando desconto no subtotal para aplicar o rateio posteriormente

                    // Only the merchant-sponsored share of each benefit counts as discount, and
                    // only while items exist. Example: net 25.50 with a merchant share of 3.00
                    // becomes 22.50 before the discount is spread over the items.
                    if (!p.benefits.IsNullOrEmpty() && !preConta.Itens.IsNullOrEmpty())
                    {
                        foreach (var b in p.benefits)
                        {
                            if (b.sponsorshipValues.MERCHANT > 0d)
                                preConta.ValorDescontoSubtotal = preConta.ValorDescontoSubtotal + b.sponsorshipValues.MERCHANT;
                        }

                        // desconta valor de desconto subtotal 
                        preConta.ValorTotalLiquido = Math.Round(preConta.ValorTotalLiquido - preConta.ValorDescontoSubtotal, 2);

                        // chama metodo que faz o rateio 
                        Venda.RatearDescontoSubtotalEntreItensCFWin(ref preConta);
                    }

                    #endregion

                    // An order whose net total is not positive is logged, not saved and not
                    // acknowledged.
                    if (preConta.ValorTotalLiquido > 0d)
                    {
                        Util.GerarLog(TiposLog.Integracao, string.Format("IFood - salvando preConta para pedido {0}", preConta.NumeroDocumentoIntegrador));

                        // The ticket is reserved for the external integrator and closed with this
                        // pre-bill. Its bar code holds the order reference that buscarPedidos
                        // checks on later cycles.
                        ficha = new Data.FichaPreConta();
                        ficha.Id = Util.ToInt32(p.shortReference);
                        ficha.CodigoBarras = p.reference;
                        ficha.Ativa = true;
                        ficha.ReservadaParaIntegradorExterno = true;
                        ficha.Situacao = SituacoesFichaPreConta.FECHADA_COM_PRE_CONTA;
                        ficha.PreConta = preConta;

                        // The command list is reused for every order, so it is emptied to keep one
                        // order's commands out of the next order's transaction.
                        comandos.Clear();
                        // The pre-bill is saved first, ahead of its items and the ticket that
                        // refer to it; adding a payment below inserts it already, so it is saved
                        // or updated, never inserted a second time.
                        comandos.Add(new ComandoBD(preConta, TipoComandoBD.SalvarOuAtualizar));

                        foreach (ItemPreConta item in preConta.Itens)
                            comandos.Add(new ComandoBD(item, TipoComandoBD.Criar));

                        double valorDistribuido = 0d;
                        foreach (var pag in p.payments)
                        {
                            // Each payment gets a card detail for the delivery payment system, and
                            // its TEF function is looked up by the payment code.
                            DetalhePagamentoCartao detalhe = Pagamento.CriarDetalhePgtoCartaoReferenteSistemaIntegrado(GerenciadorDelivery.ObterCodigoSistemaPagamentoIntegrado(IntegradoresPreConta.DELIVERY), "");

                            detalhe.FuncaoEspecificaTEF = formasPagamentoIFood != null && formasPagamentoIFood.ContainsKey(pag.code) ? formasPagamentoIFood[pag.code] : FuncoesEspecificasTEF.FE_DESCONHECIDA;
                            if (detalhe.FuncaoEspecificaTEF == FuncoesEspecificasTEF.FE_ADM_VENDA_DEBITO_CDC)
                                detalhe.TipoPagamentoTEF = TiposPagamentoTEF.tpCREDIT_CARD_PAYMENT;
                            else if (detalhe.FuncaoEspecificaTEF == FuncoesEspecificasTEF.FE_ADM_VENDA_CREDITO)
                                detalhe.TipoPagamentoTEF = TiposPagamentoTEF.tpDEBIT_CARD_PAYMENT;

                            // Every payment uses the default delivery-card payment method.
                            Data.FormaPagamento fp = FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.CARTAO_DELIVERY);

                            // Each payment takes its part of the net total in proportion to its value, and the
                            // last one what is left, so the payments add up to the total once.
                            double valorPgto = pag == p.payments.Last() ? Math.Round(preConta.ValorTotalLiquido - valorDistribuido, 2) : Math.Round(preConta.ValorTotalLiquido * pag.value / p.payments.Sum(x => x.value), 2);
                            valorDistribuido += valorPgto;
                            Pagamento.AdicionarPagamento(preConta, fp, null, valorPgto, null, detalhe, null, null);
                        }

                        // The ticket goes last in the same transaction as the pre-bill and its
                        // items.
                        comandos.Add(new ComandoBD(ficha, TipoComandoBD.Criar));

                        DAO.ExecutarComandosTransacionados(comandos);

                        // The pre-bill is saved once more after the transaction to record the id
                        // of its ticket.
                        preConta.IdFichaPreConta = ficha.Id;
                        DAO.Salvar(preConta);

                        // Only orders that reach this point are returned for acknowledgment.
                        refPedidos.Add(p.reference);
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Integracao, string.Format("IFood - não integrou pedido {0}", preConta.NumeroDocumentoIntegrador));
                    }
                }
            }

            return refPedidos;
        }

        /// <summary>
        /// Builds one acknowledgment per saved order, using the id of the first event whose
        /// correlation id equals the order reference. All of them are posted in a single request,
        /// and nothing is sent when no order was saved.
        /// </summary>
        private void avisarPedidoIntegrado(List<string> refPedidos, IList<EventosResponse> eventos)
        {
            // a Ifood aconselha que após a consulta (sucesso) avisar a Ifood que os pedidos foram aceitos ...
            var listaAcks = new List<AckRequest>();
            if (!refPedidos.IsNullOrEmpty())
            {
                foreach (var referencia in refPedidos)
                {
                    var ack = new AckRequest();
                    ack.Id = eventos.Where(x => x.CorrelationID == referencia).Select(x => x.ID).FirstOrDefault();
                    listaAcks.Add(ack);
                }

                HttpRequest.Post<TokenResponse>(urlAck, listaAcks, TiposLog.Integracao, true, null, headerInfos);
            }
        }

        /// <summary>
        /// Retorna o CNPJ do delivery.
        /// </summary>
        public string ObterCNPJDelivery()
        {
            return cnpjIfood;
        }

        /// <summary>
        /// Retorna o ID da empresa na IFood.
        /// </summary>
        public string ObterIdEmpresaDelivery()
        {
            return idEmpresaIfood;
        }

        /// <summary>
        /// Rebuilt from scratch on every Iniciar call. Each payment code maps to one of three TEF
        /// functions, and any code missing here gets FE_DESCONHECIDA in gerarPreConta.
        /// Dictionary.Add throws if a code is listed twice.
        /// </summary>
        private void definirFormasPagamentoIFood()
        {
            const FuncoesEspecificasTEF cdc = FuncoesEspecificasTEF.FE_ADM_VENDA_DEBITO_CDC;
            const FuncoesEspecificasTEF crd = FuncoesEspecificasTEF.FE_ADM_VENDA_CREDITO;
            const FuncoesEspecificasTEF desc = FuncoesEspecificasTEF.FE_DESCONHECIDA;

            formasPagamentoIFood = new Dictionary<string, FuncoesEspecificasTEF>();

            formasPagamentoIFood.Add("IFOOD_ONLINE", desc);
            formasPagamentoIFood.Add("AM", cdc);
            formasPagamentoIFood.Add("APL_MC", desc);
            formasPagamentoIFood.Add("APL_VIS", desc);
            formasPagamentoIFood.Add("CARNET", cdc);
            formasPagamentoIFood.Add("CHF", cdc);
            formasPagamentoIFood.Add("DNR", cdc);
            formasPagamentoIFood.Add("ELO", cdc);
            formasPagamentoIFood.Add("ELOD", crd);
            formasPagamentoIFood.Add("GPY_ELO", desc);
            formasPagamentoIFood.Add("GPY_MC", desc);
            formasPagamentoIFood.Add("GPY_MXMC", desc);
            formasPagamentoIFood.Add("GPY_MXVIS", desc);
            formasPagamentoIFood.Add("GPY_VIS", desc);
            formasPagamentoIFood.Add("HIPER", cdc);
            formasPagamentoIFood.Add("IFE", desc);
            formasPagamentoIFood.Add("LPCLUB", desc);
            formasPagamentoIFood.Add("MC", cdc);
            formasPagamentoIFood.Add("MCMA", crd);
            formasPagamentoIFood.Add("MOVPAY_AM", desc);
            formasPagamentoIFood.Add("MOVPAY_DNR", desc);
            formasPagamentoIFood.Add("MOVPAY_ELO", desc);
            formasPagamentoIFood.Add("MOVPAY_HIPER", desc);
            formasPagamentoIFood.Add("MOVPAY_MC", desc);
            formasPagamentoIFood.Add("MOVPAY_VIS", desc);
            formasPagamentoIFood.Add("MPAY", desc);
            formasPagamentoIFood.Add("MXAM", cdc);
            formasPagamentoIFood.Add("MXMC", cdc);
            formasPagamentoIFood.Add("MXVIS", crd);
            formasPagamentoIFood.Add("PAY", desc);
            formasPagamentoIFood.Add("PSE", desc);
            formasPagamentoIFood.Add("TOD", cdc);
            formasPagamentoIFood.Add("VIS", cdc);
            formasPagamentoIFood.Add("VISE", crd);
        }
    }
}
