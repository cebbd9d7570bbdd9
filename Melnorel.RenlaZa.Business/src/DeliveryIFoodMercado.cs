/*
 * Polls the delivery platform's order API and turns each new order into an open pre-bill with its
 * items and a card payment. ValidarConfiguracao and Iniciar must run first. The first checks the
 * licence, the payment manager and its cards. The second loads credentials, builds the endpoint
 * URLs and puts a bearer token into headerInfos. BuscarPedidos then runs at most once per 60
 * seconds: it renews an expired token, reads pending events, fetches each order not yet saved and
 * hands the list to gerarPreConta. The single shared instance keeps token, headers and URLs
 * between calls, and an order counts as saved once a reserved FichaPreConta exists with the order
 * number as its Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.IFoodMercado_Json_Classes;
using Melnorel.RenlaZa.SAT;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Reached only through Instance; as an ISistemaDelivery it is validated, started and polled by
    /// GerenciadorDelivery alongside the other delivery systems.
    /// </summary>
    public class DeliveryIFoodMercado : ISistemaDelivery
    {
        /// <summary>
        /// Primary key of the Delivery record that holds this integration's credentials; also
        /// returned by ObterDeliveryID.
        /// </summary>
        private const int DELIVERY_ID_IFOOD_MERCADO = 651;

        private static DeliveryIFoodMercado instance;
        public static DeliveryIFoodMercado Instance
        {
            get
            {
                // Created on first access and reused afterwards, so the token, headers and URLs
                // set by Iniciar are still there for later BuscarPedidos calls.
                if (instance == null) 
                {
                    instance = new DeliveryIFoodMercado();
                }
                return instance;
            }
        }

        // Dados iFood Mercado
        private string nomeDelivery = "iFood Mercado";
        private string cnpjDeliveryIfoodMercado = "";
        private string idEmpresaIfoodMercado = "";
        /// <summary>
        /// Base address; Iniciar appends each endpoint path to it. cfwin.ini [IFOODMERCADO] Url, by
        /// default the order service's address.
        /// </summary>
        private string url => Configuracao.IniProfile.GetValue("IFOODMERCADO", "Url", "https://service.sitemercado.com.br/api/v1");
        private string urlToken = string.Empty;
        private string urlEventos = string.Empty;
        private string urlPedidos = string.Empty;
        private string clientId = "YOUR_CLIENT_ID";
        private string clientSecret = "YOUR_CLIENT_SECRET";
        private string idLoja = "YOUR_STORE_ID";
        private string token = string.Empty;
        /// <summary>
        /// Set by getToken; while it is MinValue, BuscarPedidos treats the token as expired.
        /// </summary>
        private DateTime dataHoraExpiracaoToken = DateTime.MinValue;
        /// <summary>
        /// Static, unlike the other fields; MinValue makes the first BuscarPedidos call pass the
        /// 60-second check at once.
        /// </summary>
        private static DateTime dataHoraUltimaConsultaPedidos = DateTime.MinValue;
        /// <summary>
        /// Sent with every GET request; getToken keeps its Authorization entry current.
        /// </summary>
        private Dictionary<string, string> headerInfos = new Dictionary<string, string>();

        /// <summary>
        /// Private so that Instance is the only way to get an object.
        /// </summary>
        private DeliveryIFoodMercado()
        {
        }

        public int ObterDeliveryID()
        {
            return DELIVERY_ID_IFOOD_MERCADO;
        }

        public ResultadoMetodo ValidarConfiguracao()
        {
            bool sucesso = true;
            string mensagem = string.Empty;

            // A licence failure sets no message of its own. The TEF checks below still run and may
            // add one; with an empty message the caller shows no dialog.
            if (!Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.DeliveryVirtual)) sucesso = false;

            // Valida existência de gerenciador tef externo de 'delivery'
            Data.GerenciadorTEF gerenciador = DAO.RecuperarUnico<Data.GerenciadorTEF>(GerenciadorDelivery.ObterCodigoSistemaPagamentoIntegrado(IntegradoresPreConta.IFoodMercado));
            if (gerenciador == null)
            {
                sucesso = false;
                mensagem = string.Format("Não foi possível iniciar a integração com {0}.\r\n\r\nÉ necessário configurar o Gerenciador TEF {0} para habilitar a integração.", nomeDelivery);
            }
            else
            {
                // Valida existência de cartões vinculados ao gerenciador delivery
                IList<Data.Cartao> listaCartoes = Cartao.RecuperarListaCartoes(gerenciador.Id, false);
                // Cards are looked up by the manager's Id. A null or empty list fails validation,
                // since each saved order is paid through this same manager code.
                if (Util.IsNullOrEmpty(listaCartoes))
                {
                    sucesso = false;
                    mensagem = string.Format("Não foi possível iniciar a integração com {0}.\r\n\r\nÉ necessário cadastrar um cartão vinculado ao Gerenciador TEF {0}.", gerenciador.NomeTela);
                }
            }
            return new ResultadoMetodo(sucesso, mensagem);
        }

        public ResultadoMetodo Iniciar()
        {
            Util.GerarLog(TiposLog.Informacao, "IFood Mercado - Iniciando integração");
            ResultadoMetodo resultado = new ResultadoMetodo(true);
            string mensagem = string.Empty;
            // Credentials come from the Delivery row with DELIVERY_ID_IFOOD_MERCADO. Without that
            // row they are blanked outside development mode, so the token request sends empty
            // values; in development mode the field defaults stay.
            Data.Delivery delivery = DAO.RecuperarUnico<Data.Delivery>(DELIVERY_ID_IFOOD_MERCADO);
            if (delivery != null)
            {
                clientId = delivery.ClientId;
                clientSecret = delivery.ClientSecret;
                idLoja = delivery.IdLoja;
            } 
            else if (!Sistema.ModoDesenvolvimento) 
            {
                clientId = "";
                clientSecret = "";
                idLoja = "";
            }

            // The URLs depend on idLoja, so they are rebuilt on every Iniciar and must exist
            // before BuscarPedidos runs.
            urlToken = url + "/oauth/token";
            urlEventos = url + "/pedido/eventos/" + idLoja;
            urlPedidos = url + "/pedido/";

            resultado = getToken();
            if (!resultado.Sucesso) resultado.Mensagem = string.Format("Não foi possível iniciar a integração com {0}.\r\n\r\nDetalhes: {1}", nomeDelivery, resultado.Mensagem);

            return resultado;
        }

        public void BuscarPedidos()
        {
            // Throttle example: after a check at 10:00:00, a call at 10:00:45 does nothing and a
            // call at 10:01:01 runs. The timestamp is set only after gerarPreConta returns, so an
            // exception thrown out of it leaves the check due on the next call.
            if (DateTime.Now.Subtract(dataHoraUltimaConsultaPedidos).TotalSeconds > 60)
            {
                if (DateTime.Now > dataHoraExpiracaoToken)
                {
                    Util.GerarLog(TiposLog.Informacao, "IFood Mercado - Token expirado, vai renovar");
                    // The returned result is not checked here; the requests below use whatever
                    // Authorization header headerInfos holds.
                    getToken();
                }

                IList<EventosResponse> todosEventos = buscarEventosLoja();
                IList<PedidoIFood> pedidos = buscarPedidos(todosEventos);
                gerarPreConta(pedidos);
                dataHoraUltimaConsultaPedidos = DateTime.Now;
            }
        }

        private ResultadoMetodo getToken()
        {
            ResultadoMetodo resultado = new ResultadoMetodo(true);
            string mensagem = string.Empty;
            TokenResponse tokenResponse = null;

            try
            {
                TokenRequest request = new TokenRequest()
                {
                    ClientId = clientId,
                    ClientSecret = clientSecret
                };
                tokenResponse = HttpRequest.Post<TokenResponse>(
                    urlToken,
                    request,
                    TiposLog.Informacao,
                    true);

                if (tokenResponse != null && !Util.IsNullOrTrimEmpty(tokenResponse.AccessToken))
                {
                    if (headerInfos == null) headerInfos = new Dictionary<string, string>();

                    // The key is added once and then overwritten, so renewals replace the header
                    // instead of adding a second Authorization entry.
                    if (!headerInfos.ContainsKey("Authorization")) headerInfos.Add("Authorization", "");
                    headerInfos["Authorization"] = "Bearer " + tokenResponse.AccessToken;

                    // Expiry is moved 30 seconds early so renewal happens before the server stops
                    // accepting the token; e.g. ExpiresIn 3600 gives an expiry 3570 seconds from
                    // now.
                    dataHoraExpiracaoToken = DateTime.Now.AddSeconds(Util.ToInt32(tokenResponse.ExpiresIn) - 30);
                }
                else
                {
                    // Uses the server's error and description when the response has them;
                    // otherwise, as for a blank token, a generic message is used.
                    if (tokenResponse != null && !Util.IsNullOrTrimEmpty(tokenResponse.Error))
                        mensagem = string.Format("{0} - {1}", tokenResponse.Error, tokenResponse.ErrorDescription);
                    else
                        mensagem = "Erro ao obter token de autenticação do Ifood Mercado."; ;
                }
            }
            catch (Exception ex)
            {
                // The details go only to the log; the caller receives the generic message.
                Util.GerarLog(TiposLog.Informacao, "IFood Mercado - Erro ao obter token de autenticação. " + ex.StackTrace + "\r\n" + Util.GetExceptionDetails(ex));
                mensagem = "Erro ao obter token de autenticação do Ifood Mercado.";
            }
            // The result is a failure exactly when a message was set above.
            if (!Util.IsNullOrTrimEmpty(mensagem)) resultado = new ResultadoMetodo(false, mensagem);
            return resultado;
        }

        private IList<EventosResponse> buscarEventosLoja()
        {
            IList<EventosResponse> resultado = null;
            Util.GerarLog(TiposLog.Informacao, "IFood Mercado - vai consultar eventos");
            try
            {
                // Stays null when the request throws, because the catch only logs; buscarPedidos
                // treats null and empty the same way.
                resultado = HttpRequest.Get<List<EventosResponse>>(
                     urlEventos,
                     TiposLog.Informacao,
                     headerInfos: headerInfos);
                
                // Keeps only events whose Status is "PE0". The null/empty guard avoids calling
                // Where on a null list.
                if (!Util.IsNullOrEmpty(resultado))
                    resultado = resultado.Where(e => e.Status == "PE0").ToList();

                Util.GerarLog(TiposLog.Informacao, "IFood Mercado - eventos PE0: " + (!Util.IsNullOrEmpty(resultado) ? resultado.Count : 0));
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Informacao, "IFood Mercado - ocorreu um erro ao buscar eventos da loja: " + ex.StackTrace + "\r\n" + Util.GetExceptionDetails(ex));
            }
            return resultado;
        }

        private IList<PedidoIFood> buscarPedidos(IList<EventosResponse> eventos)
        {
            IList<PedidoIFood> resultado = new List<PedidoIFood>();
            Util.GerarLog(TiposLog.Informacao, "IFood Mercado - vai buscar pedidos");
            if (!Util.IsNullOrEmpty(eventos))
            {
                Data.FichaPreConta fichaPreConta = null;
                foreach (EventosResponse evento in eventos)
                {
                    try
                    {
                        // Skips idLoja.Length + 2 leading characters of the event's CodigoPedido
                        // and parses the rest as the order number. For example, with an idLoja of
                        // 3 characters the first 5 are skipped, and a CodigoPedido of 5 characters
                        // or fewer gives 0.
                        int indexCodigoPedido = idLoja.Length + 2;
                        int codigoPedido = evento.CodigoPedido.Length > indexCodigoPedido ? Util.ToInt32(evento.CodigoPedido.Substring(indexCodigoPedido)) : 0;


                        // gerarPreConta saves each order as a FichaPreConta whose Id is the order
                        // number and marks it reserved. A reserved row with this Id therefore
                        // means the order was already integrated, and SingleOrDefault expects at
                        // most one such row.
                        fichaPreConta = Sistema.Sessao.QueryOver<Data.FichaPreConta>()
                            .Where(f => f.Id == codigoPedido
                            && f.ReservadaParaIntegradorExterno) // Garante que o número do pedido não pertence a uma ficha comum
                            .SingleOrDefault(); //Busca somente um

                        // Numbers of 0 or below are skipped too, so no request is made for an
                        // event that did not yield an order number.
                        if (fichaPreConta != null || codigoPedido <= 0)
                        {
                            //Pedido já foi integrado
                            Util.GerarLog(TiposLog.Informacao, string.Format("IFood Mercado - ignorando pedido {0}, pois já havia sido integrado ou código pedido inválido", evento.CodigoPedido));
                            continue;
                        }

                        Util.GerarLog(TiposLog.Informacao, "IFood Mercado - buscando pedido " + evento.CodigoPedido);
                        // The full order is requested with the event's CodigoPedido unchanged, not
                        // the parsed number.
                        PedidoIFood pedido = HttpRequest.Get<PedidoIFood>(
                            urlPedidos + evento.CodigoPedido,
                            TiposLog.Informacao,
                            headerInfos: this.headerInfos);

                        resultado.Add(pedido);
                    }
                    catch (Exception ex)
                    {
                        // The catch is inside the loop, so one failing event is logged and the
                        // remaining events are still processed.
                        Util.GerarLog(TiposLog.Informacao, "IFood Mercado - ccorreu um erro ao buscar pedido cod=" + evento.CodigoPedido + ": " + ex.StackTrace + "\r\n" + Util.GetExceptionDetails(ex));
                    }
                }
            }
            return resultado;
        }

        /// <summary>
        /// Each order is built and saved on its own; an order rejected along the way is logged and
        /// skipped without stopping the others.
        /// </summary>
        private void gerarPreConta(IList<PedidoIFood> pedidos)
        {
            // Sai da rotina se não encontrou pedidos
            if (Util.IsNullOrEmpty(pedidos)) return;

            Data.FichaPreConta fichaPreConta = null;
            Data.PreConta preContaGerada = null;
            List<ComandoBD> comandos = new List<ComandoBD>();

            if (!Util.IsNullOrEmpty(pedidos))
            {
                foreach (PedidoIFood pedido in pedidos)
                {
                    Util.GerarLog(TiposLog.Informacao, string.Format("IFood Mercado - integrando pedido {0}", pedido.Codigo));

                    // CodigoLoja must parse to a positive number because it becomes the
                    // FichaPreConta Id; a ValorTotal of zero or below marks the order as
                    // incomplete.
                    if (Util.ToInt32(pedido.CodigoLoja) <= 0 || pedido.ValorTotal <= 0)
                    {
                        Util.GerarLog(TiposLog.Informacao, string.Format("IFood Mercado - ignorando pedido {0}, pois está incompleto", pedido.Codigo));
                        continue;
                    }

                    preContaGerada = new Data.PreConta();
                    preContaGerada.IntegradorPreConta = IntegradoresPreConta.IFoodMercado;

                    // Dados principais preconta
                    preContaGerada.NumeroDocumentoIntegrador = pedido.CodigoLoja;
                    preContaGerada.DataHoraInicioOperacaoCPU = pedido.DataHora;
                    preContaGerada.NomeConsumidor = pedido.Cliente != null ? pedido.Cliente.Nome : string.Empty;
                    preContaGerada.Endereco_Consumidor = pedido.EnderecoEntrega != null ? pedido.EnderecoEntrega.ToString() : "";
                    preContaGerada.CPF_CNPJ_Consumidor = pedido.CpfNaNota && pedido.Cliente != null ? pedido.Cliente.Cpf :"";

                    // Looks up a registered customer by the document above, which stays empty
                    // unless the order asks for the CPF on the receipt.
                    preContaGerada.Cliente = Cliente.RecuperarPorCPF_CNPJ(preContaGerada.CPF_CNPJ_Consumidor);
                    preContaGerada.Situacao = SituacoesVenda.CompletamenteAberta;

                    // Iterar nos itens do pedido
                    short numeroItem = 0;
                    // numeroItem counts only registered items. For items A (withdrawn), B and C, B
                    // becomes item 1 and C item 2.
                    foreach (ItemPedidoIFood itemPedido in pedido.Items)
                    {
                        if (itemPedido.Desistencia || itemPedido.Indisponivel)
                        {
                            Util.GerarLog(TiposLog.Informacao, string.Format("IFood Mercado - O produto {0} consta no pedido como 'desistência/indisponível' e por isso não deve ser registrado.", itemPedido.CodigoBarra, pedido.Codigo));
                            continue;
                        }

                        numeroItem++;
                        ItemPreConta itemPreConta = new ItemPreConta();
                        itemPreConta.IntegradorPreConta = IntegradoresPreConta.IFoodMercado;
                        itemPreConta.NumeroItem = numeroItem;
                        // Combines order and item number; e.g. CodigoLoja "4567" and item 2 give
                        // "4567|2".
                        itemPreConta.OrigemPreContaExterna = string.Format("{0}|{1}", pedido.CodigoLoja, itemPreConta.NumeroItem); // PED|ITEM

                        itemPreConta.Quantidade = itemPedido.Quantidade;
                        itemPreConta.PrecoUnitario = itemPedido.Valor;
                        itemPreConta.ValorTotal = itemPedido.ValorTotal;
                        itemPreConta.Situacao = SituacoesItemVenda.Ativado;

                        string codigoBarraItem = itemPedido.CodigoBarra;
                        if (!Util.IsNullOrEmpty(codigoBarraItem))
                        {
                            // The product is found by barcode first and by Plu read as a product
                            // Id second. An item with an empty barcode gets no product and rejects
                            // the order below.
                            itemPreConta.Produto = Produto.RecuperarPorCodigoBarras(codigoBarraItem);
                            if (itemPreConta.Produto == null)
                            {
                                int codigoProduto = Util.ToInt32(itemPedido.Plu);
                                if (codigoProduto > 0)
                                    itemPreConta.Produto = Produto.RecuperarPorId(codigoProduto);
                            }
                        }

                        // Valida se encontrou dados do produto
                        if (itemPreConta.Produto == null || itemPreConta.Produto.Id == 0 || !itemPreConta.Produto.Ativo)
                        {
                            // One missing, unsaved or inactive product rejects the whole order:
                            // the items are cleared, the total is set to zero and the loop ends,
                            // so the total check further down skips saving.
                            Util.GerarLog(TiposLog.Informacao, string.Format("IFood Mercado - O produto {0} consta no pedido recebido {1}, mas não foi encontrado no sistema, portanto o pedido não será integrado.",
                                itemPedido.CodigoBarra, pedido.Codigo));
                            Util.GerarLog(TiposLog.Informacao, string.Format("IFood Mercado - O pedido {0} não será integrado", pedido.Codigo));
                            preContaGerada.Itens.Clear();
                            preContaGerada.ValorTotalLiquido = 0;
                            break;
                        }

                        itemPreConta.PreConta = preContaGerada;
                        preContaGerada.Itens.Add(itemPreConta);

                        // Atualiza o valor total da pré-conta com os itens ativos
                        if (!Util.IsNullOrEmpty(preContaGerada.Itens))
                            preContaGerada.ValorTotalLiquido = Math.Round(preContaGerada.Itens.Where(i => i.Situacao == SituacoesItemVenda.Ativado).Sum(p => p.ValorTotal), 2);

                        // Define o local de estoque do item conforme o atendente
                        if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizarLocalEstoquePorAtendente) == "s")
                        {
                            // The stock location is found from the product and the item's
                            // Atendente; only a location with a positive Id is copied to the item.
                            EstoqueProdutoLocal estoqueProdutoLocal = Produto.RecuperarLocalEstoqueReferenteProdutoAtendente(itemPreConta.Produto, itemPreConta.Atendente);
                            if (estoqueProdutoLocal != null && estoqueProdutoLocal.Id > 0)
                            {
                                if (estoqueProdutoLocal.LocalEstoque != null && estoqueProdutoLocal.LocalEstoque.Id > 0)
                                    itemPreConta.IdLocalEstoque = estoqueProdutoLocal.LocalEstoque.Id;
                                // Evict detaches the entity from the NHibernate session, so it is
                                // not tracked or flushed along with the inserts that follow.
                                Sistema.Sessao.Evict(estoqueProdutoLocal);
                            }
                        }
                    }

                    // Se a pré-conta possui valores assume as informações e grava
                    if (preContaGerada.ValorTotalLiquido > 0)
                    {
                        Util.GerarLog(TiposLog.Informacao, string.Format("IFood Mercado - salvando preConta para pedido {0}", preContaGerada.NumeroDocumentoIntegrador));

                        // Salva informações da pré-conta no banco de dados
                        fichaPreConta = new Data.FichaPreConta();
                        // This Id is the order number that buscarPedidos later matches to detect
                        // orders already integrated.
                        fichaPreConta.Id = Util.ToInt32(pedido.CodigoLoja);
                        fichaPreConta.Ativa = true;
                        // The reserved flag separates these rows from ordinary pre-bill cards and
                        // is part of the duplicate query in buscarPedidos.
                        fichaPreConta.ReservadaParaIntegradorExterno = true;
                        fichaPreConta.Situacao = SituacoesFichaPreConta.Ativa;
                        fichaPreConta.PreConta = preContaGerada;

                        // Inserts are queued in a fixed order: the pre-bill, then its items, then
                        // the card once the payments are attached.
                        comandos.Clear();
                        comandos.Add(new ComandoBD(preContaGerada, TipoComandoBD.Inserir));

                        foreach (ItemPreConta item in preContaGerada.Itens)
                        {
                            comandos.Add(new ComandoBD(item, TipoComandoBD.Inserir));
                        }

                        // Adds one card payment for each entry in pedido.Pagamentos, each linked
                        // to the integrated payment manager and marked as a delivery transaction.
                        double valorDistribuido = 0d;
                        foreach(Data.IFoodMercado_Json_Classes.Pagamento pgto in pedido.Pagamentos)
                        {
                            DetalhePagamentoCartao detalhePgtoDelivery = Pagamento.CriarDetalhePgtoCartaoReferenteSistemaIntegrado(
                                GerenciadorDelivery.ObterCodigoSistemaPagamentoIntegrado(IntegradoresPreConta.IFoodMercado),
                                "");
                            detalhePgtoDelivery.FuncaoEspecificaTEF = FuncoesEspecificasTEF.TransacaoDelivery;
                            
                            Data.FormaPagamento formaPgtoDelivery = FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.CartaoCreditoRedeAdministradora);
                            // Each entry takes its part of the pre-bill's ValorTotalLiquido in proportion to
                            // its Valor, and the last one what is left, so the entries add up to the total once.
                            double valorPgto = pgto == pedido.Pagamentos.Last() ? Math.Round(preContaGerada.ValorTotalLiquido - valorDistribuido, 2) : Math.Round(preContaGerada.ValorTotalLiquido * pgto.Valor / pedido.Pagamentos.Sum(x => x.Valor), 2);
                            valorDistribuido += valorPgto;
                            Pagamento.AdicionarPagamento(preContaGerada, formaPgtoDelivery, null, valorPgto, null, detalhePgtoDelivery, null, null);
                        }
                        comandos.Add(new ComandoBD(fichaPreConta, TipoComandoBD.Inserir));

                        DAO.ExecutarComandosTransacionados(comandos);

                        // The card's Id is known only once the inserts above have run; it is then
                        // linked back and the pre-bill is saved again.
                        preContaGerada.IdFichaPreConta = fichaPreConta.Id;
                        DAO.Salvar(preContaGerada);
                    }
                    else
                    {
                        // Reached when the order was rejected for a missing product or when all
                        // its items were withdrawn or unavailable.
                        Util.GerarLog(TiposLog.Informacao, string.Format("IFood Mercado - não integrou pedido {0}", preContaGerada.NumeroDocumentoIntegrador));
                    }
                }
            }
        }

        public string ObterCNPJDelivery() 
        {
            return cnpjDeliveryIfoodMercado;
        }

        public string ObterIdEmpresaDelivery() 
        {
            return idEmpresaIfoodMercado;
        }
    }
}
