/*
 * Connects the point-of-sale sale to the partner discount program through the PostosHub API.
 * ExecutarOperacao fetches credentials and a token, hands off to one private routine per
 * operation, and stores the outcome in a StatusApp99 row per operation; ObterStatusConsultas reads
 * those rows back. Every outbound call goes through EnviarRequisicao, which sends the bearer and
 * store headers and retries only batch price pushes. A successful discount request writes the
 * returned per-item discounts into PDV.VendaAtual. Failed payment and cancellation sends are kept
 * as FalhaOperacaoApp99 rows keyed by the sale's DescontoApp99 until ReenvioOperacao resends them,
 * and all persistence goes through the shared Sistema.Sessao.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Newtonsoft.Json;
using AMS.Profile;
using System.IO;

namespace Melnorel.RenlaZa.Business.PostosHub {
    /// <summary>
    /// Holds no state except the two message fields, and mensagemErro is overwritten by several
    /// private methods.
    /// </summary>
    public static class App99 {

        #region Constants

        /// <summary>
        /// Endpoint suffixes passed with ApiPostosHub.URL to the PostosHub calls. AUTH_PARTNER is
        /// only used to get the token; each of the others serves one operation.
        /// </summary>
        private const string AUTH_PARTNER = "auth/partner/";
        private const string PRODUCT_ADJUSTMENT = "app99/product/";
        private const string PRODUCTS_BATCH_ADJUSTMENT = "app99/products/";
        private const string ORDER_DISCOUNT = "app99/order/discount/";
        private const string ORDER_PAYMENT = "app99/order/payment/";
        private const string ORDER_CANCEL = "app99/order/cancel/";

        /// <summary>
        /// Returned only when a batch price adjustment succeeds; the other operations return an
        /// empty text on success.
        /// </summary>
        private static string mensagemSucesso = "Ajuste de preços realizado com sucesso";
        /// <summary>
        /// Not readonly: EnviarDesconto, VerificarStatusAPI and EnviarRequisicao replace it with a
        /// more specific reason, and ExecutarOperacao returns whatever text it holds when an
        /// operation fails. A replaced text stays in place for later failures until something
        /// replaces it again.
        /// </summary>
        private static string mensagemErro =
            "Não foi possível estabelecer comunicação com o servidor. Portanto, o desconto pela 99 será desabilitado até que seja realizado um envio com sucesso.\n\n" +
            "Após alguns instantes reenvie os valores através do caminho:\n'ESC → Ir para o Menu → Enviar preços App 99'";
        #endregion

        #region Public Methods

        /// <summary>
        /// Gate on the installed licence flag, logging when the flag is absent so the reason a
        /// caller skipped the integration can be traced.
        /// </summary>
        public static bool VerificarLicencaApp99() {
            if (!Sistema.Registro.PossuiLicencaApp99) {
                Util.GerarLog(TiposLog.Normal, "O certificado não possui a licença de integração com a '99 APP'.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Convenience overloads set the unused flags to false and venda to null. isTrocaTurno only
        /// matters for AjustePrecosEmLote, isTrocaCodigo only for EnvioCancelamento, and venda only
        /// for payment and cancellation.
        /// </summary>
        public static ResultadoMetodo ExecutarOperacao(TipoOperacaoApp99 tipoOperacao) {
            return ExecutarOperacao(tipoOperacao, false, false, null);
        }

        public static ResultadoMetodo ExecutarOperacao(TipoOperacaoApp99 tipoOperacao, bool isTrocaTurno) {
            return ExecutarOperacao(tipoOperacao, isTrocaTurno, false, null);
        }

        public static ResultadoMetodo ExecutarOperacao(TipoOperacaoApp99 tipoOperacao, Data.Venda venda) {
            return ExecutarOperacao(tipoOperacao, false, false, venda);
        }

        public static ResultadoMetodo ExecutarOperacao(TipoOperacaoApp99 tipoOperacao, bool isTrocaCodigo, Data.Venda venda) {
            return ExecutarOperacao(tipoOperacao, false, isTrocaCodigo, venda);
        }

        /// <summary>
        /// Single entry point for every operation. It always returns a ResultadoMetodo with a
        /// success flag and a user-facing message, and any exception is turned into a failed result
        /// instead of being thrown.
        /// </summary>
        public static ResultadoMetodo ExecutarOperacao(TipoOperacaoApp99 tipoOperacao, bool isTrocaTurno, bool isTrocaCodigo, Data.Venda venda) {
            try {
                // The token is requested up front for every operation, StatusApi included. If
                // getting credentials or the token throws, control goes to the catch block and the
                // operation is recorded as failed.
                ApiPostosHub api = PostosHub.ObterCredenciaisApi();
                Token token = PostosHub.ObterToken(api, AUTH_PARTNER, TipoToken.AutenticacaoApp99);

                bool isSucessoOperacao;
                string mensagemRetorno;

                // Each case pairs the boolean from its private routine with a message. Failures
                // read mensagemErro after the routine ran, so they pick up any specific reason the
                // routine stored there.
                switch (tipoOperacao) {
                    case TipoOperacaoApp99.AjustePrecosEmLote:
                        isSucessoOperacao = AjustarPrecosEmLote(api, token, isTrocaTurno);
                        mensagemRetorno = isSucessoOperacao ? mensagemSucesso : mensagemErro;
                        break;
                    case TipoOperacaoApp99.StatusApi:
                        isSucessoOperacao = VerificarStatusAPI();
                        mensagemRetorno = isSucessoOperacao ? String.Empty : mensagemErro;
                        break;
                    case TipoOperacaoApp99.EnvioDesconto:
                        isSucessoOperacao = EnviarDesconto(api, token);
                        mensagemRetorno = isSucessoOperacao ? String.Empty : mensagemErro;
                        break;
                    case TipoOperacaoApp99.EnvioPagamento:
                        isSucessoOperacao = EnviarPagamento(api, token, venda);
                        mensagemRetorno = isSucessoOperacao ? String.Empty : mensagemErro;
                        break;
                    case TipoOperacaoApp99.EnvioCancelamento:
                        isSucessoOperacao = EnviarCancelamento(api, token, venda, isTrocaCodigo);
                        mensagemRetorno = isSucessoOperacao ? String.Empty : mensagemErro;
                        break;
                    // Replays stored payment and cancellation failures.
                    case TipoOperacaoApp99.ReEnvioOperacao:
                        isSucessoOperacao = ReenvioOperacao(api, token);
                        mensagemRetorno = isSucessoOperacao ? String.Empty : mensagemErro;
                        break;
                    default:
                        // Unknown operations return without writing a StatusApp99 row.
                        return new ResultadoMetodo(false, "Operação desconhecida");
                }

                // The resend operation has no status row of its own; its individual sends are
                // tracked through FalhaOperacaoApp99 rows instead.
                if (tipoOperacao != TipoOperacaoApp99.ReEnvioOperacao) {
                    // Stores 200 or 500 so that ObterStatusConsultas can compare the stored value
                    // with OK later.
                    GravarStatusConsulta(tipoOperacao, isSucessoOperacao ? HttpStatusCode.OK : HttpStatusCode.InternalServerError);
                }

                return new ResultadoMetodo(isSucessoOperacao, mensagemRetorno);
            } catch (Exception e) {
                if (tipoOperacao != TipoOperacaoApp99.ReEnvioOperacao) {
                    GravarStatusConsulta(tipoOperacao, HttpStatusCode.InternalServerError);
                }

                Util.GerarLog(TiposLog.Normal, $"APP 99 [ERRO: {e.Message}.]");

                return new ResultadoMetodo(false, "Ocorreu um erro inesperado durante a operação.");
            }
        }

        /// <summary>
        /// Returns true only if every listed operation's last stored status is 200. A missing row
        /// gives a null status and counts as failure. An empty argument list returns true. Example:
        /// for (AjustePrecosEmLote, StatusApi), where the price push last stored 500, the loop
        /// returns false on the first entry without reading StatusApi.
        /// </summary>
        public static bool ObterStatusConsultas(params TipoOperacaoApp99[] tiposOperacao) {
            foreach (TipoOperacaoApp99 tipoOperacao in tiposOperacao) {
                StatusApp99 retornoStatus = ObterStatusConsulta(tipoOperacao);

                if (retornoStatus?.Status != Util.GetId(HttpStatusCode.OK)) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A sale item qualifies when it is a fuel, its situation is Ok, and any fetched parameter
        /// for that fuel has Valor "S". AplicarCodigoDesconto and EnviarDesconto use the same test,
        /// so all three must be changed together.
        /// </summary>
        public static bool ExisteItemIntegradoCom99() {
            IList<Data.ValorParametroIntegracaoSistema> parametros = ValorParametroIntegracaoSistema.ObterParametros(TipoParametroIntegracao.CombustivelPosto, TipoParametroIntegracao.CategoriaCombustivelApp99);
            return PDV.VendaAtual.Itens.Any(
                item =>
                    item.Combustivel != null && item.Situacao == SituacoesItemVenda.Ok &&
                    parametros.Any(p => p.CombustivelId == item.Combustivel.Id && p.Valor == "S")
                    );
        }

        /// <summary>
        /// A null sale or item set yields null, and the "== true" comparison turns that into false.
        /// </summary>
        public static bool ExisteItemComDescontoOuAcrescimo() {
            return PDV.VendaAtual?.Itens?.Any(item => item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto || item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo) == true;
        }

        /// <summary>
        /// Must run before EnvioDesconto. EnviarDesconto reads DescontoApp99.Codigo,
        /// AplicarDescontos later stores OrderId on the same entity, and item.App99 decides which
        /// items can receive a discount.
        /// </summary>
        public static void AplicarCodigoDesconto(string codigo) {
            DescontoApp99 desconto = ObterDesconto(PDV.VendaAtual);
            IList<Data.ValorParametroIntegracaoSistema> parametros = ValorParametroIntegracaoSistema.ObterParametros(TipoParametroIntegracao.CombustivelPosto, TipoParametroIntegracao.CategoriaCombustivelApp99);
            // An existing DescontoApp99 is reused, so entering a new code overwrites Codigo and no
            // second row is created. DataHoraMovimento is set only on creation, from the sale
            // start, and is later sent as orderTime for payment and cancellation.
            PDV.VendaAtual.DescontoApp99 = PDV.VendaAtual.DescontoApp99 ?? new DescontoApp99 { Venda = PDV.VendaAtual, DataHoraMovimento = PDV.VendaAtual.DataHoraInicioOperacaoCPU };
            PDV.VendaAtual.DescontoApp99.Codigo = codigo;
            foreach (ItemVenda item in PDV.VendaAtual.Itens) {
                // The flag is recomputed for every item, so an item that no longer qualifies
                // (cancelled, or its fuel no longer marked "S") loses it.
                item.App99 = item.Combustivel != null &&
                             item.Situacao == SituacoesItemVenda.Ok &&
                             parametros.Any(p => p.CombustivelId == item.Combustivel.Id && p.Valor == "S");
                Sistema.Sessao.Update(item);
            }
            Sistema.Sessao.Update(PDV.VendaAtual);
            Sistema.Sessao.Flush();
        }

        /// <summary>
        /// Undoes what AplicarDescontos wrote. With PrecoEspecial back at 0,
        /// RecalcularValorTotalVenda prices each Ok item at PrecoUnitario again, and the sale total
        /// returns to the undiscounted sum.
        /// </summary>
        public static void RecalcularItens() {
            Iesi.Collections.Generic.ISet<ItemVenda> itens = PDV.VendaAtual.Itens;
            foreach (ItemVenda item in itens) {
                item.PrecoEspecial = 0;
                item.ValorDescontoAcrescimo = 0;
                item.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Indefinido;
                item.ValorTotal = Venda.CalcularValorTotalItem(item.Quantidade, item.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(item.TipoEntidade, item.AditivoReagente));
                Sistema.Sessao.Update(item);
            }
            RecalcularValorTotalVenda();
            Sistema.Sessao.Flush();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Builds one product entry per integrated fuel and posts them all in a single request.
        /// Only this operation gets the three-attempt retry in EnviarRequisicao.
        /// </summary>
        private static bool AjustarPrecosEmLote(ApiPostosHub apiPostosHub, Token token, bool isTrocaTurno) {
            IList<Data.ValorParametroIntegracaoSistema> parametros = ValorParametroIntegracaoSistema.ObterParametros(TipoParametroIntegracao.CombustivelPosto, TipoParametroIntegracao.CategoriaCombustivelApp99);
            // Without any integration parameters nothing is sent, and the operation is reported as
            // failed with the current mensagemErro.
            if (!parametros.Any()) {
                Util.GerarLog(TiposLog.Normal, "APP 99 [ERRO: Parâmetros de integração não encontrados.]");
                return false;
            }

            // A parameter row is kept when its Valor is "S" and the same fuel also has a
            // CategoriaCombustivelApp99 row. Only that fuel's category rows are passed to
            // ObterDadosItem. Example: fuel 7 with an "S" row and a category row is sent, while
            // fuel 8 with only an "S" row is skipped. A null result from ObterDadosItem drops the
            // fuel.
            List<Item> listaProdutos = parametros.Where(p => p.Valor == "S" && parametros.Any(x => x.Parametro.Id == Util.GetId(TipoParametroIntegracao.CategoriaCombustivelApp99) && x.CombustivelId == p.CombustivelId))
                    .Select(g => ObterDadosItem(parametros.Where(x => x.Parametro.Id == Util.GetId(TipoParametroIntegracao.CategoriaCombustivelApp99) && x.CombustivelId == g.CombustivelId).ToList(), isTrocaTurno))
                    .Where(produto => produto != null)
                    .ToList();

            // On a shift change, an empty list means no price is current for this shift, so the
            // call succeeds without sending anything. Outside a shift change, an empty products
            // array is still posted.
            if (!listaProdutos.Any() && isTrocaTurno) {
                Util.GerarLog(TiposLog.Normal, "APP 99 [AVISO: Nenhuma alteração de preço de combustível foi identificada. Se necessário, verifique a vigência dos preços e tente novamente.]");
                return true;
            }

            // gasStationID is the company CNPJ with only its digits kept, or the mock body value
            // in development mode.
            var productsBatchData = new { gasStationID = ObterCnpjEmpresa(false), products = listaProdutos };
            string productsBatchJson = JsonConvert.SerializeObject(productsBatchData);

            //Caso envie em lote para o PostosHUb, utilizar o método de manytimes para tentar reenvio
            return EnviarRequisicao(apiPostosHub.URL, PRODUCTS_BATCH_ADJUSTMENT, TipoMetodoApi.AdRequest, token.Conteudo, productsBatchJson,
                TipoOperacaoApp99.AjustePrecosEmLote);
        }

        /// <summary>
        /// Replays stored payment and cancellation failures, up to an optional limit read from the
        /// LimiteConsultas key in the APP_99 section of the ini file.
        /// </summary>
        private static bool ReenvioOperacao(ApiPostosHub apiPostosHub, Token token) {

            bool sucesso = false;
            Ini iniFile = new Ini(Path.Combine(Util.PastaExecutavel, "..\\Config\\cfwin.ini"));
            // A missing or non-numeric key gives 0, which means no limit. Example:
            // LimiteConsultas=5 with 12 stored failures handles 5 of them; no key handles all 12.
            int limiteConsultas = int.TryParse(iniFile.GetValue("APP_99", "LimiteConsultas")?.ToString(), out int result) ? result : 0;

            int falhas = ObterFalhasOperacao();

            // With nothing pending, the call counts as a success.
            if (falhas <= 0) {
                Util.GerarLog(TiposLog.Normal, $"APP 99 - Reenvio [AVISO: Nenhum envio pendente encontrado.]");

                return true;
            }

            //Define limite de reenvios
            int maxFalhas = limiteConsultas > 0 ? Math.Min(falhas, limiteConsultas) : falhas;

            // Walks offsets from high to low. Deleting the row at offset i leaves the rows at
            // lower offsets where they were, while an upward walk would skip the row that moves
            // into offset i, as long as the query returns rows in the same order each time.
            for (int i = maxFalhas - 1; i >= 0; i--) {
                FalhaOperacaoApp99 falhaOperacao = ObterFalhaOperacao(i);
                if (falhaOperacao != null) {
                    Util.GerarLog(TiposLog.Normal, $"APP 99 - Reenvio [AVISO: Reenviando falha com ID '{falhaOperacao?.Id}' " + $"(Operação: {falhaOperacao?.Operacao})]");

                    // The sale is reloaded by id through the stored DescontoApp99, because the
                    // failed sale is usually not PDV.VendaAtual anymore.
                    Data.Venda vendaReenvio = Venda.RecuperarVenda(falhaOperacao.DescontoApp99.Venda.Id);

                    // A failure row whose sale cannot be found stops the whole pass, and the
                    // remaining rows are left for a later run.
                    if (vendaReenvio == null) {
                        Util.GerarLog(TiposLog.Normal,
                            $"APP 99 - Reenvio [ERRO: Nenhuma venda encontrada para o desconto ID {falhaOperacao.DescontoApp99?.Id}.]");

                        return false;
                    }

                    // GravarFalhaOperacao is only ever called for payment and cancellation, so
                    // those are the only two operations handled.
                    switch (falhaOperacao.Operacao) {
                        case TipoOperacaoApp99.EnvioPagamento:
                            sucesso = EnviarPagamento(apiPostosHub, token, vendaReenvio);
                            break;
                        case TipoOperacaoApp99.EnvioCancelamento:
                            sucesso = EnviarCancelamento(apiPostosHub, token, vendaReenvio, false);
                            break;
                    }

                    if (!sucesso) {
                        // EnviarPagamento and EnviarCancelamento already store a failure
                        // themselves. Because GravarFalhaOperacao looks the row up by
                        // DescontoApp99, this call updates that same row, refreshing its operation
                        // and DataHoraProcessamento, and no duplicate is created.
                        GravarFalhaOperacao(falhaOperacao.Operacao, vendaReenvio);

                        Util.GerarLog(TiposLog.Normal, $"APP 99 - Reenvio [ERRO: Falha ao reenviar a operação '{falhaOperacao?.Id}' " + $"({falhaOperacao?.Operacao}).]");
                    }
                    else {
                        // Only a successful resend deletes the row. Rows that fail are logged and
                        // kept, and the method still returns true.
                        RemoverFalhaOperacao(falhaOperacao);

                        Util.GerarLog(TiposLog.Normal, $"APP 99 - Reenvio [AVISO: Operação '{falhaOperacao?.Id}' " + $"({falhaOperacao?.Operacao}) " + $"reenviada com sucesso para o desconto '{falhaOperacao?.DescontoApp99.Id} - {falhaOperacao?.DescontoApp99.OrderId}'.]");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Sends the integrated fuel items of PDV.VendaAtual together with the code stored by
        /// AplicarCodigoDesconto. PDV.VendaAtual.DescontoApp99 must already exist when this runs.
        /// </summary>
        private static bool EnviarDesconto(ApiPostosHub apiPostosHub, Token token) {
            IList<Data.ValorParametroIntegracaoSistema> parametros = ValorParametroIntegracaoSistema.ObterParametros(TipoParametroIntegracao.CombustivelPosto, TipoParametroIntegracao.CategoriaCombustivelApp99);
            List<OrderItem> itens = new List<OrderItem>();
            foreach (ItemVenda item in PDV.VendaAtual.Itens) {
                if (item.Combustivel != null && item.Situacao == SituacoesItemVenda.Ok &&
                    parametros.Any(p => p.CombustivelId == item.Combustivel.Id && p.Valor == "S")) {
                    itens.Add(new OrderItem {
                        productCode = ObterProductCode(item.Combustivel.Id.ToString()),
                        totalAmount = item.ValorTotal,
                        quantity = item.Quantidade,
                        unitPrice = item.PrecoUnitario
                    });
                }
            }

            // Sets mensagemErro to the specific reason so that ExecutarOperacao shows it instead
            // of the generic text.
            if (!itens.Any()) {
                Util.GerarLog(TiposLog.Normal,
                    "APP 99 [AVISO: Nenhum Combustível integrado com a 99 foi encontrado na venda. Verifique a configuração de integração e a vigência dos preços e tente novamente se necessário.]");
                mensagemErro = "Nenhum item integrado à 99 foi encontrado na venda.";
                return false;
            }

            // Summed as decimal and only converted to double when placed in Discount. Example:
            // item totals 50.00 and 30.50 give 80.50.
            decimal totalOrderAmount = CalcularItens(itens);

            Discount data = new Discount {
                gasStationID = ObterCnpjEmpresa(false),
                attendantName = PDV.VendaAtual.FuncionarioAtendente?.Nome ?? string.Empty,
                discountCode = PDV.VendaAtual.DescontoApp99.Codigo,
                totalOrderAmount = (double)totalOrderAmount,
                orderTime = (int)((DateTimeOffset)PDV.VendaAtual.DataHoraInicioOperacaoCPU.ToUniversalTime()).ToUnixTimeSeconds(),
                gasStationOrderId = PDV.VendaAtual.Id.ToString(),
                orderItemList = itens
            };

            string json = JsonConvert.SerializeObject(data);

            // On a 200 response EnviarRequisicao calls AplicarDescontos, which writes the returned
            // discounts into the sale before this returns true.
            return EnviarRequisicao(apiPostosHub.URL, ORDER_DISCOUNT, TipoMetodoApi.AdRequest, token.Conteudo, json, TipoOperacaoApp99.EnvioDesconto);
        }

        /// <summary>
        /// Works on the sale it is given, which is either the current sale or one reloaded by
        /// ReenvioOperacao. The discount is read back from the database.
        /// </summary>
        private static bool EnviarPagamento(ApiPostosHub apiPostosHub, Token token, Data.Venda venda) {
            DescontoApp99 descontoApp = ObterDesconto(venda);
            if (descontoApp == null) {
                Util.GerarLog(TiposLog.Normal,
                    $"APP 99 [AVISO: Não foi possível enviar o pagamento da venda ID '{venda?.Id}', " +
                    "pois a venda não está associada a um desconto 99.]");
                return false;
            }

            // orderId is the value AplicarDescontos stored from the discount response. orderTime
            // is taken from DataHoraMovimento, so it matches the time used in the discount
            // request.
            Paymant encerramentoApp = new Paymant {
                orderId = descontoApp.OrderId,
                orderTime = (int)((DateTimeOffset)descontoApp.DataHoraMovimento.ToUniversalTime()).ToUnixTimeSeconds(),
                receipt = String.Empty,
                paymentMethod = new List<PaymentMethod>(),
                orderItemList = new List<PaymentOrderItem>()
            };

            // Sums the already discounted totals of the flagged items and rounds to 2 decimals.
            // Example: 45.30 + 20.00 gives one method entry of 65.30. A zero sum sends an empty
            // paymentMethod list.
            double paymentMethodAmount = venda.Itens.Where(item => item.App99 == true).Sum(item => item.ValorTotal);
            if (paymentMethodAmount > 0) {
                encerramentoApp.paymentMethod.Add(new PaymentMethod {
                    type = ObterMetodoPagamento(venda.Pagamentos.First()).GetDescription(),
                    amount = Math.Round(paymentMethodAmount, 2)
                });
            }

            // The rows were written by AplicarDescontos, one for each item that received a
            // positive discount. originalAmount rebuilds the pre-discount value. Example:
            // ValorTotal 95.00 with DiscountAmount 5.00 gives 100.00.
            IList<ItemDescontoApp99> itemDescontoApp = ObterItensDesconto(descontoApp.Id);
            if (itemDescontoApp != null) {
                foreach (ItemDescontoApp99 item in itemDescontoApp) {
                    encerramentoApp.orderItemList.Add(new PaymentOrderItem {
                        orderItemId = item.OrderItemId,
                        productCode = item.ProductCode,
                        originalAmount = Math.Round((item.ItemVenda.ValorTotal + item.DiscountAmount), 2),
                        totalDiscount = item.DiscountAmount,
                        stationDiscount = item.StationDiscount,
                        platformDiscount = item.Discount99,
                        paymentAmount = Math.Round(item.ItemVenda.ValorTotal, 2),
                        quantity = item.ItemVenda.Quantidade,
                        partnerShipFee = item.PartnershipFee
                    });
                }
            }

            // First checks the server through a nested ExecutarOperacao(StatusApi), which also
            // gets a token and stores the StatusApi row. If the server is down, the request is
            // never sent and a failure row is stored for resend.
            ResultadoMetodo status = ExecutarOperacao(TipoOperacaoApp99.StatusApi);
            if (!status.Sucesso || !EnviarRequisicao(apiPostosHub.URL, ORDER_PAYMENT, TipoMetodoApi.AdRequest, token.Conteudo, JsonConvert.SerializeObject(encerramentoApp),
                TipoOperacaoApp99.EnvioPagamento)) {
                GravarFalhaOperacao(TipoOperacaoApp99.EnvioPagamento, venda);
                Util.GerarLog(TiposLog.Normal, "APP 99 [AVISO: Falha ao obter retorno do servidor da 99. O pagamento foi registrado como falha devido à indisponibilidade do servidor.]");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Possible outcomes: no discount gives false; a code without an OrderId is removed locally
        /// without calling the server; no code and no OrderId gives false; otherwise the
        /// cancellation is sent.
        /// </summary>
        private static bool EnviarCancelamento(ApiPostosHub apiPostosHub, Token token, Data.Venda venda, bool isTrocaCodigo) {
            DescontoApp99 descontoApp = ObterDesconto(venda);

            if (descontoApp == null) {
                Util.GerarLog(TiposLog.Normal,
                    $"APP 99 [AVISO: Não foi possível enviar o cancelamento da venda ID '{venda?.Id}', " +
                    "pois a venda não está associada a um desconto 99.]");
                return false;
            }

            // An empty OrderId means the discount request never succeeded, so the server has no
            // order to cancel and removing the local code is enough.
            if (descontoApp != null && descontoApp.OrderId.IsNullOrEmpty()) {
                if (!descontoApp.Codigo.IsNullOrEmpty()) {
                    RemoverDesconto(descontoApp, venda);

                    return true;
                }

                Util.GerarLog(TiposLog.Normal,
                    $"APP 99 [AVISO: Não foi possível enviar o cancelamento da venda ID '{venda?.Id}', " +
                    "pois a venda não possui uma ordem associada ao APP 99.]");
                return false;
            }

            Cancel encerramentoApp = new Cancel {
                orderId = descontoApp.OrderId,
                orderTime = (int)((DateTimeOffset)descontoApp.DataHoraMovimento.ToUniversalTime()).ToUnixTimeSeconds(),
                receipt = String.Empty
            };

            ResultadoMetodo status = ExecutarOperacao(TipoOperacaoApp99.StatusApi);
            if (!status.Sucesso || !EnviarRequisicao(apiPostosHub.URL, ORDER_CANCEL, TipoMetodoApi.AdRequest, token.Conteudo, JsonConvert.SerializeObject(encerramentoApp),
                TipoOperacaoApp99.EnvioCancelamento)) {
                // With isTrocaCodigo the cancellation is part of swapping the code. A failure is
                // only logged with the current mensagemErro and is not stored for resend.
                if (!isTrocaCodigo) {
                    GravarFalhaOperacao(TipoOperacaoApp99.EnvioCancelamento, venda);
                    Util.GerarLog(TiposLog.Normal, "APP 99 [AVISO: Falha ao obter retorno do servidor da 99. O cancelamento foi registrado como falha devido à indisponibilidade do servidor.]");
                }
                else {
                    Util.GerarLog(TiposLog.Normal, "APP 99 [AVISO: " + mensagemErro + "]");
                }

                return false;
            }

            // Only a code swap removes the local discount after a successful cancel, which frees
            // the sale for a new code. An ordinary cancellation keeps the DescontoApp99 row.
            if (isTrocaCodigo) {
                RemoverDesconto(descontoApp, venda);
            }

            return true;
        }

        /// <summary>
        /// The discount row is deleted and flushed before the items drop their App99 flag and
        /// ItemDescontoApp99 link. RecalcularItens then resets prices on PDV.VendaAtual, not on the
        /// venda argument.
        /// </summary>
        private static void RemoverDesconto(DescontoApp99 desconto, Data.Venda venda) {
            Sistema.Sessao.Delete(desconto);
            Sistema.Sessao.Flush();

            foreach (ItemVenda item in venda.Itens) {
                item.App99 = false;
                item.ItemDescontoApp99 = null;
                Sistema.Sessao.Update(item);
            }

            venda.DescontoApp99 = null;
            RecalcularItens();
        }

        /// <summary>
        /// Writes the server's per-item discounts into PDV.VendaAtual. It returns false and changes
        /// nothing when the response has no data.orderItems.
        /// </summary>
        private static bool AplicarDescontos(dynamic retorno) {
            if (retorno?.data?.orderItems == null) {
                return false;
            }

            DescontoApp99 descontoApp99 = PDV.VendaAtual.DescontoApp99;
            // OrderId is stored here. A non-empty OrderId is what later lets EnviarCancelamento
            // send a cancellation to the server.
            descontoApp99.OrderId = retorno.data.orderId;
            Sistema.Sessao.Update(PDV.VendaAtual);

            IEnumerable<dynamic> orderItems = (IEnumerable<dynamic>)retorno.data.orderItems;

            // Values that fail to parse become 0. "99Discount" is read through the indexer because
            // a member name cannot start with a digit. The list is sorted by discount before
            // grouping, so each product group lists its largest discount first.
            var groupDataOrderItems = orderItems
                .Select(item => new {
                    OrderItemId = item.uuid.ToString(),
                    ProductCode = int.TryParse(item.productCode?.ToString(), out int productCode) ? productCode : 0,
                    DiscountAmount = double.TryParse(item.discountAmount?.ToString(), out double discountAmount) ? discountAmount : 0,
                    StationDiscount = double.TryParse(item.stationDiscount?.ToString(), out double stationDiscount) ? stationDiscount : 0,
                    Discount99 = double.TryParse(item["99Discount"]?.ToString(), out double discount99) ? discount99 : 0,
                    PartnerShipFee = double.TryParse(item.partnershipFee?.ToString(), out double partnershipFee) ? partnershipFee : 0
                })
                .OrderByDescending(i => i.DiscountAmount)
                .GroupBy(item => item.ProductCode)
                .Select(group => new { ProductCode = group.Key, TotalDiscount = group.Sum(i => i.DiscountAmount), Itens = group.ToList() })
                .ToList();

            // Sale items are sorted by quantity, largest first, so within a product the largest
            // quantity takes the largest discount. Example: product 3 with discounts 6.00 and 2.00
            // and items of 40 and 10 litres gives 6.00 to the 40-litre item.
            List<ItemVenda> itens = PDV.VendaAtual.Itens.OrderByDescending(i => i.Quantidade).ToList();

            int orderItemIndex = 0;
            Dictionary<int, int> proximosIndices = new Dictionary<int, int>();
            foreach (ItemVenda item in itens) {
                if (item.Combustivel != null && item.App99 == true) {
                    // The int code from the response is compared as text with ObterProductCode of
                    // the fuel. A response code that did not parse became 0.
                    var groupData = groupDataOrderItems.FirstOrDefault(d => d.ProductCode.ToString().Equals(ObterProductCode(item.Combustivel.Id.ToString())));

                    if (groupData != null) {
                        // Each product keeps its own index into its group, so items of one
                        // product take successive entries even when other products lie between
                        // them.
                        proximosIndices.TryGetValue(groupData.ProductCode, out orderItemIndex);

                        if (orderItemIndex < groupData.Itens.Count) {
                            var orderItem = groupData.Itens[orderItemIndex];

                            // The discount amount is stored even when it is zero. Only a positive
                            // amount creates the link row and the special price.
                            item.ValorDescontoAcrescimo = orderItem.DiscountAmount;

                            if (item.ValorDescontoAcrescimo > 0) {
                                item.ItemDescontoApp99 = new ItemDescontoApp99 {
                                    ItemVenda = item,
                                    OrderItemId = $"{orderItem.OrderItemId}",
                                    ProductCode = $"{orderItem.ProductCode}",
                                    DescontoApp99 = PDV.VendaAtual.DescontoApp99,
                                    DiscountAmount = orderItem.DiscountAmount,
                                    StationDiscount = orderItem.StationDiscount,
                                    Discount99 = orderItem.Discount99,
                                    PartnershipFee = orderItem.PartnerShipFee
                                };
                                // Spreads the discount over the unit price. Example: 40 litres at
                                // 5.00 with a 6.00 discount gives (200 - 6) / 40 = 4.85, and
                                // ValorTotal is recomputed from that price.
                                item.PrecoEspecial = (item.Quantidade * item.PrecoUnitario - item.ValorDescontoAcrescimo) / item.Quantidade;
                                item.ValorTotal = Venda.CalcularValorTotalItem(item.Quantidade, item.PrecoEspecial, Sistema.VerificarNecessidadeArredondarValorTotalItem(item.TipoEntidade, item.AditivoReagente));
                                item.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Desconto;
                            }

                            orderItemIndex++;
                            proximosIndices[groupData.ProductCode] = orderItemIndex;
                        }
                    }
                }
                // Every item is updated, whether or not it was discounted.
                Sistema.Sessao.Update(item);
            }

            RecalcularValorTotalVenda();

            Sistema.Sessao.Flush();
            return true;
        }

        /// <summary>
        /// Prices each Ok item at PrecoEspecial when it is above zero and at PrecoUnitario
        /// otherwise. Items in any other situation keep their ValorTotal and are left out of the
        /// sum. The sale is updated but not flushed; callers flush.
        /// </summary>
        private static void RecalcularValorTotalVenda() {
            Iesi.Collections.Generic.ISet<ItemVenda> itens = PDV.VendaAtual.Itens;
            double valorTotalVenda = 0;
            foreach (ItemVenda item in itens) {
                if (item.Situacao == SituacoesItemVenda.Ok) {
                    double preco = item.PrecoEspecial > 0 ? item.PrecoEspecial : item.PrecoUnitario;
                    double valorTotal = Venda.CalcularValorTotalItem(item.Quantidade, preco, Sistema.VerificarNecessidadeArredondarValorTotalItem(item.TipoEntidade, item.AditivoReagente));
                    item.ValorTotal = valorTotal;
                    valorTotalVenda += item.ValorTotal;
                }
            }

            PDV.VendaAtual.ValorTotalLiquido = valorTotalVenda;

            Sistema.Sessao.Update(PDV.VendaAtual);
        }

        /// <summary>
        /// Sums in decimal, which avoids adding binary rounding error across items.
        /// </summary>
        private static decimal CalcularItens(List<OrderItem> orderItens) {
            return orderItens.Sum(item => (decimal)item.totalAmount);
        }

        /// <summary>
        /// Sets mensagemErro to the "server not responding" text so that the caller's failure
        /// message names that cause.
        /// </summary>
        private static bool VerificarStatusAPI() {
            if (!HeartBeat99.Heartbeat()) {
                mensagemErro =
                    "O servidor da 99 não está respondendo. Portanto, o desconto pela 99 será desabilitado até que seja realizado um envio com sucesso.\n\n" +
                    "Após alguns instantes reenvie os valores através do caminho:\n'ESC → Ir para o Menu → Enviar preços App 99'";
                Util.GerarLog(TiposLog.Normal, "APP 99 [ERRO: O servidor da 99 não está respondendo.]");
                return false;
            }

            return true;
        }

        /// <summary>
        /// parametros holds only the category rows of one fuel, already filtered by the caller, so
        /// First() always has a row.
        /// </summary>
        private static Item ObterDadosItem(IList<Data.ValorParametroIntegracaoSistema> parametros, bool trocaTurno) {
            Data.Combustivel combustivel = Combustivel.RecuperarPorId(parametros.First().CombustivelId.GetValueOrDefault());
            int tipo = combustivel.Tipo.Id;
            PrecoCombustivel precoVigente = Combustivel.RecuperarPrecoVigente(combustivel);
            // On a shift change, a price whose movement date or shift differs from
            // Sistema.UltimoCaixa is skipped. This way only prices in force for the current shift
            // are pushed.
            if (trocaTurno || precoVigente == null) {
                Data.Caixa caixa = Sistema.UltimoCaixa;
                if (caixa.DataMovimento != precoVigente?.DataMovimento || caixa.Turno != precoVigente?.Turno) {
                    Util.GerarLog(TiposLog.Normal, $"APP 99 [AVISO: [{combustivel.Id} - {combustivel.Descricao}] - Data de movimento ou turno do caixa não correspondem ao preço vigente]");
                    return null;
                }
            }

            // The type id is saved before this check because the whole Tipo is replaced by a
            // reload when its description is missing.
            if (combustivel.Tipo.Descricao == null) {
                combustivel.Tipo = Combustivel.RecuperaTipoCombustivelPorId(tipo);
            }

            // status is always Ativo and barcode is always empty. price is the current cash price.
            return new Item {
                productCode = combustivel.Id.ToString(),
                productDescription = combustivel.Descricao,
                productType = combustivel.Tipo.Descricao,
                status = TipoStatusItemApp99.Ativo.ToString(),
                price = precoVigente.PrecoVendaVista,
                fuel = isCombustivel(parametros),
                ncm = combustivel.CodigoNCM,
                anp = combustivel.CodigoANP,
                barcode = string.Empty
            };
        }

        /// <summary>
        /// True when any category row holds a value other than the ids of the three listed
        /// classifications, compared as text. Example: a fuel whose only category row holds the
        /// Lubrificante id is sent with fuel false.
        /// </summary>
        private static bool isCombustivel(IList<Data.ValorParametroIntegracaoSistema> parametros) {
            return parametros.Any(p => p.Parametro.Id == Util.GetId(TipoParametroIntegracao.CategoriaCombustivelApp99) &&
                                       p.Valor != Util.GetId(TipoClassificacaoItemApp99.Esfrecante).ToString() &&
                                       p.Valor != Util.GetId(TipoClassificacaoItemApp99.Lubrificante).ToString() &&
                                       p.Valor != Util.GetId(TipoClassificacaoItemApp99.Fluido).ToString()); ;
        }

        /// <summary>
        /// Each operation has at most one row, keyed by OperacaoNumerica. Without a session there
        /// is no row, which ObterStatusConsultas treats as failure.
        /// </summary>
        private static StatusApp99 ObterStatusConsulta(TipoOperacaoApp99 tipoOperacao) {
            if (Sistema.Sessao == null)
                return null;

            DAO.LimparSessaoAcessoBancoDados();
            return Sistema.Sessao.QueryOver<StatusApp99>()
                    .Where(x => x.OperacaoNumerica == Util.GetId(tipoOperacao))
                    .Take(1)
                    .SingleOrDefault();
        }

        /// <summary>
        /// Creates the operation's row or updates it, stamping the current time, and flushes at
        /// once so the status survives even if later steps fail.
        /// </summary>
        private static void GravarStatusConsulta(TipoOperacaoApp99 tipoOperacao, HttpStatusCode statusCode) {

            StatusApp99 statusEnvio = ObterStatusConsulta(tipoOperacao);

            if (statusEnvio == null) {
                statusEnvio = new StatusApp99 {
                    OperacaoNumerica = Util.GetId(tipoOperacao),
                    Status = Util.GetId(statusCode),
                    DataHoraUltimaConsulta = DateTime.Now
                };

                Sistema.Sessao.Save(statusEnvio);
            }
            else {
                statusEnvio.Status = Util.GetId(statusCode);
                statusEnvio.DataHoraUltimaConsulta = DateTime.Now;

                Sistema.Sessao.Update(statusEnvio);
            }
            Sistema.Sessao.Flush();
        }

        /// <summary>
        /// Keeps one row per DescontoApp99. A later failure for the same discount overwrites the
        /// stored operation. Example: a failed payment followed by a failed cancellation leaves a
        /// row that resends the cancellation. venda.DescontoApp99 must not be null.
        /// </summary>
        private static void GravarFalhaOperacao(TipoOperacaoApp99 tipoOperacao, Data.Venda venda) {

            FalhaOperacaoApp99 falhaEnvio = ObterFalhaOperacao(venda.DescontoApp99);

            if (falhaEnvio == null) {
                falhaEnvio = new FalhaOperacaoApp99 {
                    OperacaoNumerica = Util.GetId(tipoOperacao),
                    DescontoApp99 = venda.DescontoApp99
                };

                Sistema.Sessao.Save(falhaEnvio);
            }
            else {
                falhaEnvio.OperacaoNumerica = Util.GetId(tipoOperacao);
                falhaEnvio.DataHoraProcessamento = DateTime.Now;

                Sistema.Sessao.Update(falhaEnvio);
            }
            Sistema.Sessao.Flush();
        }

        /// <summary>
        /// Does nothing without a session, so the row stays and is tried again on the next resend.
        /// </summary>
        private static void RemoverFalhaOperacao(FalhaOperacaoApp99 falhaOperacao) {
            if (Sistema.Sessao == null)
                return;

            DAO.LimparSessaoAcessoBancoDados();
            Sistema.Sessao.Delete(falhaOperacao);
            Sistema.Sessao.Flush();
        }

        /// <summary>
        /// Looks the row up by the discount's id, which is what keeps GravarFalhaOperacao from
        /// creating duplicates.
        /// </summary>
        private static FalhaOperacaoApp99 ObterFalhaOperacao(DescontoApp99 descontoApp99) {
            if (Sistema.Sessao == null)
                return null;

            DAO.LimparSessaoAcessoBancoDados();
            return Sistema.Sessao.QueryOver<FalhaOperacaoApp99>()
                    .Where(x => x.DescontoApp99.Id == descontoApp99.Id)
                    .Take(1)
                    .SingleOrDefault();
        }

        /// <summary>
        /// Reads the discount from the database by sale id instead of trusting venda.DescontoApp99,
        /// so the persisted state decides.
        /// </summary>
        private static DescontoApp99 ObterDesconto(Data.Venda venda) {
            if (Sistema.Sessao == null)
                return null;

            DAO.LimparSessaoAcessoBancoDados();
            return Sistema.Sessao.QueryOver<DescontoApp99>()
                    .Where(x => x.Venda.Id == venda.Id)
                    .Take(1)
                    .SingleOrDefault();
        }

        /// <summary>
        /// The HQL join fetch loads each row's ItemVenda in the same query, so EnviarPagamento can
        /// read ValorTotal and Quantidade from it. Without a session it returns null, which
        /// EnviarPagamento treats as having no items.
        /// </summary>
        public static IList<ItemDescontoApp99> ObterItensDesconto(int descontoId) {
            if (Sistema.Sessao == null)
                return null;

            DAO.LimparSessaoAcessoBancoDados();

            string queryItens = "from ItemDescontoApp99 da join fetch da.ItemVenda where da.DescontoApp99.Id = :id";

            return Sistema.Sessao.CreateQuery(queryItens).SetParameter("id", descontoId)
                .List<ItemDescontoApp99>();
        }

        /// <summary>
        /// The total row count sets the upper offset for ReenvioOperacao.
        /// </summary>
        private static int ObterFalhasOperacao() {
            if (Sistema.Sessao == null)
                return 0;

            DAO.LimparSessaoAcessoBancoDados();

            return Sistema.Sessao.QueryOver<FalhaOperacaoApp99>()
                .RowCount();
        }

        /// <summary>
        /// Fetches one row by offset; it returns null when the offset is past the end.
        /// </summary>
        private static FalhaOperacaoApp99 ObterFalhaOperacao(int indice) {
            if (Sistema.Sessao == null)
                return null;

            DAO.LimparSessaoAcessoBancoDados();

            return Sistema.Sessao.QueryOver<FalhaOperacaoApp99>()
                    .Skip(indice)
                    .Take(1)
                    .SingleOrDefault();
        }

        /// <summary>
        /// In development mode, a ProductCode99 key in the MOCK_DATA section maps every fuel to the
        /// same code. Outside development mode, the fuel id is returned as is.
        /// </summary>
        private static string ObterProductCode(string combID) {
            var productCode = combID;

            //caso esteja em ambiente de desenvolvimento, modificar com base em um arquivo
            if (Sistema.ModoDesenvolvimento) {
                Ini iniFile = new Ini(Path.Combine(Util.PastaExecutavel, "..\\Config\\cfwin.ini"));
                productCode = iniFile.GetValue("MOCK_DATA", "ProductCode99")?.ToString() ?? productCode;
            }

            return productCode;
        }

        /// <summary>
        /// isCabecalho chooses which mock key applies in development mode: Store-CNPJ for the
        /// header or gasStationID for the body. Otherwise both get the CNPJ with only its digits
        /// kept.
        /// </summary>
        private static string ObterCnpjEmpresa(bool isCabecalho) {
            var cnpj = Util.ObterApenasNumeros(Sistema.Empresa.CNPJ);

            //caso esteja em ambiente de desenvolvimento, modificar com base em um arquivo
            if (Sistema.ModoDesenvolvimento) {
                Ini iniFile = new Ini(Path.Combine(Util.PastaExecutavel, "..\\Config\\cfwin.ini"));

                if (isCabecalho) {
                    cnpj = iniFile.GetValue("MOCK_DATA", "Store-CNPJ")?.ToString() ?? cnpj;
                }
                else {
                    cnpj = iniFile.GetValue("MOCK_DATA", "gasStationID")?.ToString() ?? cnpj;
                }
            }

            return cnpj;
        }

        private static string ObterNomeEmpresa() {
            var nomeEmpresa = Sistema.Empresa.Nome;

            //caso esteja em ambiente de desenvolvimento, modificar com base em um arquivo
            if (Sistema.ModoDesenvolvimento) {
                Ini iniFile = new Ini(Path.Combine(Util.PastaExecutavel, "..\\Config\\cfwin.ini"));
                nomeEmpresa = iniFile.GetValue("MOCK_DATA", "Store-Name")?.ToString() ?? nomeEmpresa;
            }

            return nomeEmpresa;
        }

        /// <summary>
        /// Built again for every attempt, carrying the bearer token plus the store name and CNPJ.
        /// </summary>
        private static Dictionary<string, string> CriarCabecalho(string tokenJwt) {
            var header = new Dictionary<string, string>
            {
                {"Authorization", $"Bearer {tokenJwt}" },
                {"Store-Name", ObterNomeEmpresa() },
                {"Store-CNPJ", ObterCnpjEmpresa(true) }
            };
            return header;
        }

        /// <summary>
        /// Only batch price pushes get three attempts, with a 5-second pause after each failed one,
        /// so a fully failing push blocks the calling thread for at least 15 seconds. All other
        /// operations make one attempt.
        /// </summary>
        private static bool EnviarRequisicao(string url, string endpoint, TipoMetodoApi metodoApi, string token, string json, TipoOperacaoApp99 tipoOperacao) {
            int maxTentativas = 1;
            string mensagem = string.Empty;

            if (tipoOperacao == TipoOperacaoApp99.AjustePrecosEmLote) maxTentativas = 3; //Apenas a função de atualização de precos terá reenvios

            for (int tentativa = 1; tentativa <= maxTentativas; tentativa++) {
                try {
                    dynamic resultadoReq = PostosHub.RequisicaoApi(url, endpoint, metodoApi, TipoToken.AutenticacaoApp99, CriarCabecalho(token), bodyJson: json);

                    // Anything other than status code 200, including a null result, counts as a
                    // failed attempt.
                    if (resultadoReq?.StatusCode == Util.GetId(HttpStatusCode.OK)) {
                        // Applying the returned discounts happens here and not in EnviarDesconto,
                        // because only this method holds the response.
                        if (tipoOperacao == TipoOperacaoApp99.EnvioDesconto && !AplicarDescontos(resultadoReq)) {
                            break;
                        }
                        return true;
                    }

                    // Keeps the server message of the last non-200 response. Exceptions leave it
                    // unchanged.
                    mensagem = resultadoReq?.message;
                    Util.GerarLog(TiposLog.Normal, $"APP 99 - [AVISO: Tentativa {tentativa} de {maxTentativas} falhou. StatusCode: {resultadoReq?.StatusCode}]");

                    //Aguarda 5s para uma nova tentativa
                    if (tipoOperacao == TipoOperacaoApp99.AjustePrecosEmLote) Thread.Sleep(5000);

                }
                catch (Exception ex) {
                    Util.GerarLog(TiposLog.Normal, $"APP 99 - [ERRO: Erro durante a tentativa {tentativa} de {maxTentativas}: {ex.Message}]");

                    //Aguarda 5s para uma nova tentativa
                    if (tipoOperacao == TipoOperacaoApp99.AjustePrecosEmLote) Thread.Sleep(5000);
                }
            }

            // After the last attempt, the server's message is stored as mensagemErro when there is
            // one; otherwise a generic text is stored.
            mensagemErro = !mensagem.IsNullOrEmpty() ? mensagem : "Ocorreu um erro interno. Valide os dados e tente novamente.";
            return false;
        }

        /// <summary>
        /// Maps the fiscal payment form onto the enum. Any unlisted form becomes Dinheiro, so Pix
        /// is never returned here.
        /// </summary>
        private static MetodosPagamento ObterMetodoPagamento(Data.Pagamento pagamento) {
            switch (Fiscal.ObterCodigoFormaPagamentoParaDocumentoFiscal(pagamento)) {
                case Data.Enum.FormaPagamentoDocumentoFiscal.CartaoCredito:
                    return MetodosPagamento.CartaoDeCredito;
                case Data.Enum.FormaPagamentoDocumentoFiscal.CartaoDebito:
                    return MetodosPagamento.CartaoDeDebito;
                case Data.Enum.FormaPagamentoDocumentoFiscal.CarteiraDigital:
                    return MetodosPagamento.CarteirasDigitais;
                case Data.Enum.FormaPagamentoDocumentoFiscal.Cheque:
                    return MetodosPagamento.Cheque;
            }

            return MetodosPagamento.Dinheiro;
        }

        /// <summary>
        /// The lowercase property names are the JSON field names, because JsonConvert writes
        /// property names unchanged. Renaming one changes the payload.
        /// </summary>
        private class Item {
            public string productCode { get; set; }
            public string productDescription { get; set; }
            public string productType { get; set; }
            public string status { get; set; }
            public double? price { get; set; }
            public bool fuel { get; set; }
            public string ncm { get; set; }
            public string anp { get; set; }
            public string barcode { get; set; }
        }

        /// <summary>
        /// Body of the discount request. orderItemList reuses the OrderItem entries built in
        /// EnviarDesconto.
        /// </summary>
        private class Discount {
            public string gasStationID { get; set; }
            public string attendantName { get; set; }
            public string discountCode { get; set; }
            public double? totalOrderAmount { get; set; }
            public int orderTime { get; set; }
            public string gasStationOrderId { get; set; }
            public IList<OrderItem> orderItemList { get; set; }
        }

        private class OrderItem {
            public string productCode { get; set; }
            public double totalAmount { get; set; }
            public double quantity { get; set; }
            public double unitPrice { get; set; }
        }

        /// <summary>
        /// Body of the payment report. orderItemList carries one entry per stored
        /// ItemDescontoApp99.
        /// </summary>
        private class Paymant {
            public string orderId { get; set; }
            public int orderTime { get; set; }
            public string receipt { get; set; }
            public IList<PaymentMethod> paymentMethod { get; set; }
            public IList<PaymentOrderItem> orderItemList { get; set; }
        }

        private class PaymentMethod {
            public string type { get; set; }
            public double amount { get; set; }
        }

        /// <summary>
        /// Per-item payment data. originalAmount is the discounted total plus the discount, and
        /// paymentAmount is the discounted total.
        /// </summary>
        private class PaymentOrderItem {
            public string orderItemId { get; set; }
            public string productCode { get; set; }
            public double originalAmount { get; set; }
            public double totalDiscount { get; set; }
            public double stationDiscount { get; set; }
            public double platformDiscount { get; set; }
            public double paymentAmount { get; set; }
            public double quantity { get; set; }
            public double partnerShipFee { get; set; }
        }

        /// <summary>
        /// Body of the cancellation request, carrying the order id and the same orderTime as the
        /// payment.
        /// </summary>
        private class Cancel {
            public string orderId { get; set; }
            public int orderTime { get; set; }
            public string receipt { get; set; }
        }

        /// <summary>
        /// The Description text, not the enum name, is sent as the payment type through
        /// GetDescription.
        /// </summary>
        private enum MetodosPagamento {
            [Description("Pix")]
            Pix,

            [Description("Dinheiro")]
            Dinheiro,

            [Description("Cartão de crédito")]
            CartaoDeCredito,

            [Description("Cartão de débito")]
            CartaoDeDebito,

            [Description("Carteiras digitais")]
            CarteirasDigitais,

            [Description("Cheque")]
            Cheque,
        }

        #endregion
    }
}
