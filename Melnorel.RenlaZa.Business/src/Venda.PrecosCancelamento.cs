/*
 * Static sale helpers for the point-of-sale screens, grouped around a few jobs. Price lookups read
 * through the shared NHibernate session in Sistema.Sessao, which the POS Wi-Fi app sets up on
 * demand. Other helpers convert a pre-bill into a sale, compare the two, split leftover stock into
 * receipts and sum fuel totals. EfetuarCancelamentoVenda runs its steps in a fixed order:
 * validation, authorization or loyalty-hub cancellation over a WebSocket, user confirmation, card
 * (TEF) reversal, and finally PDV.CancelarVenda. It returns false at the first step that refuses.
 * All messages go through CacheDados.ComunicacaoUsuario, so these methods wait on user input.
 */
namespace Melnorel.RenlaZa.Business
{
    using Melnorel.RenlaZa.Business.ServicosIpiranga;
    using Melnorel.RenlaZa.Data;
    using Melnorel.RenlaZa.Data.Enum;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Classe da camada de negócio que contém métodos utilitários para abstrair a lógica de negócio para a camada de visualização ao
    /// realizar vendas
    /// </summary>
    public partial class Venda
    {
        /// <summary>
        /// Returns a person's special prices, each with PrecoEspecialUnitario filled in. When the
        /// person has a price group, only the group's prices are read and prices tied directly to
        /// the person are ignored. Without a group, only the person's own prices are read.
        /// </summary>
        public static List<PrecoEspecial> ObterPrecosEspeciaisPorPessoa(Data.Pessoa pessoa)
        {
            // When true, only entries that carry a service are kept.
            bool modoNFSe = false;

            // A person whose participant-type parameter is "2" gets service-only prices while
            // NFS-e is active. Otherwise that person gets an empty list, and the database is never
            // queried.
            if (pessoa.LerParametro((int)ParametrosPessoa.TipoParticipante) == "2")
            {
                if (Sistema.NFSeAtiva)
                    modoNFSe = true;
                else
                    return new List<PrecoEspecial>();
            }

            List<PrecoEspecial> precos;
            if (pessoa.GrupoPreco != null && pessoa.GrupoPreco.Id > 0)
            {
                // In the POS Wi-Fi app the shared session may not exist yet, so it is opened from
                // Sistema.Conexao before the query.
                if (Sistema.Sessao == null && CacheDados.ExecutandoAplicativoPOSWiFi)
                    Sistema.ConfigurarSessao(Sistema.Conexao);

                // The projection builds new PrecoEspecial objects holding only the listed fields,
                // and the loop below sets PrecoEspecialUnitario on those objects.
                precos = DAO.Query<PrecoEspecial>(Sistema.Sessao).Where(p => p.GrupoPreco != null && p.GrupoPreco.Id == pessoa.GrupoPreco.Id).Select(p => new PrecoEspecial { Id = p.Id, Combustivel = p.Combustivel, Produto = p.Produto, Servico = p.Servico, ProdutoNivel1 = p.ProdutoNivel1, ServicoNivel1 = p.ServicoNivel1, ValorPreco = p.ValorPreco, TipoPrecoEspecial = p.TipoPrecoEspecial }).ToList();
            }
            else
            {
                // Same on-demand session setup as in the price-group branch.
                if (Sistema.Sessao == null && CacheDados.ExecutandoAplicativoPOSWiFi)
                    Sistema.ConfigurarSessao(Sistema.Conexao);

                precos = DAO.Query<PrecoEspecial>(Sistema.Sessao).Where(p => p.Pessoa != null && p.Pessoa.Id == pessoa.Id).Select(p => new PrecoEspecial { Id = p.Id, Combustivel = p.Combustivel, Produto = p.Produto, Servico = p.Servico, ProdutoNivel1 = p.ProdutoNivel1, ServicoNivel1 = p.ServicoNivel1, ValorPreco = p.ValorPreco, TipoPrecoEspecial = p.TipoPrecoEspecial }).ToList();
            }

            var precosProcessados = new List<PrecoEspecial>();

            foreach (var precoEspecial in precos)
            {
                // In NFS-e mode, entries with no service or a service Id of 0 or less are dropped.
                if (modoNFSe && (precoEspecial.Servico == null || precoEspecial.Servico.Id <= 0))
                    continue;

                // Prices set on a level-1 product or service group use the stored ValorPreco as
                // is, or 0 when it is null. Item-level prices are recalculated from the item's
                // base cash price.
                if ((precoEspecial.ProdutoNivel1 != null && precoEspecial.ProdutoNivel1.Id > 0) || (precoEspecial.ServicoNivel1 != null && precoEspecial.ServicoNivel1.Id > 0))
                    precoEspecial.PrecoEspecialUnitario = precoEspecial.ValorPreco.GetValueOrDefault();
                else
                {
                    TiposDescontoAcrescimo tipo;
                    var alteradoManualmente = false;

                    // Stays 0 when no item is set, or when the fuel has no current price record.
                    double precoBase = 0d;

                    // When several items are set, fuel wins over service and service wins over
                    // product. The fuel base comes from its current price record, not from a field
                    // on the fuel itself.
                    if (precoEspecial.Combustivel != null)
                    {
                        var precoVigente = Combustivel.RecuperarPrecoVigente(precoEspecial.Combustivel);
                        if (precoVigente != null && precoVigente.Id > 0)
                            precoBase = precoVigente.PrecoVendaVista.GetValueOrDefault();
                    }
                    else if (precoEspecial.Servico != null)
                        precoBase = precoEspecial.Servico.PrecoVendaVista;
                    else if (precoEspecial.Produto != null)
                        precoBase = precoEspecial.Produto.PrecoVendaVista.GetValueOrDefault();

                    // PDV.ValidarPrecoEspecial turns the base price into the special unit price
                    // for this person. The out type and the ref flag it returns are not used
                    // afterwards.
                    precoEspecial.PrecoEspecialUnitario = PDV.ValidarPrecoEspecial(pessoa, precoEspecial.Produto, precoEspecial.Servico, precoEspecial.Combustivel, precoBase, out tipo, false, ref alteradoManualmente, true);
                }
                precosProcessados.Add(precoEspecial);
            }

            return precosProcessados;
        }

        /// <summary>
        /// Obtém o preço de um produto ou serviço para um cliente. O preço a prazo só é retornado para clientes com prazo
        /// cadastrado, conforme o perfil e o parâmetro do cliente; nos demais casos retorna o preço à vista
        /// </summary>
        public static double ObterPrecoProdutoServicoParaCliente(Data.Pessoa pessoa, Data.Produto produto, Data.Servico servico)
        {
            // Product wins over service when both are given. With neither, both prices stay 0, so
            // 0 is returned.
            double precoPrazo = 0;
            double precoVista = 0;
            if (produto != null)
            {
                precoVista = produto.PrecoVendaVista.GetValueOrDefault();
                precoPrazo = produto.PrecoVendaPrazo.GetValueOrDefault();
            }
            else if (servico != null)
            {
                precoVista = servico.PrecoVendaVista;
                precoPrazo = servico.PrecoVendaPrazo;
            }
            // A zero or missing credit price always falls back to the cash price, whatever the
            // customer.
            if (precoPrazo <= 0)
                return precoVista;
            else
            {
                // The credit price needs a saved customer with a payment term, the generic profile
                // value "s", and a customer parameter other than "s". Example: profile "s",
                // parameter "n", credit 12.50, cash 11.90 gives 12.50; with parameter "s" it gives
                // 11.90.
                if (pessoa != null && pessoa.Id > 0 && pessoa.Prazo != null && pessoa.Prazo.Id > 0)
                {
                    var usarSempreValorVistaCliente = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsarSempreValorVistaClienteNaVendaAPrazo);
                    if (usarSempreValorVistaCliente == "s" && pessoa.LerParametro((int)ParametrosPessoa.Fenranex_NFACMD) != "s")
                        return precoPrazo;
                }
                return precoVista;
            }
        }

        /// <summary>
        /// Ajusta a quantidade e o desconto/acrescimo de um item em que foi fornecido um valor final de apenas um item
        /// </summary>
        public static void AcertarValoresVenda(TiposEntidadeItemVenda tipoEntidade, Object entidade, double valorTotalLiquidoItem, double precoUnitarioOriginal, double precoUnitarioEspecial, ref double qtd, ref double descAcresc, ref TiposDescontoAcrescimo tipoDescAcresc)
        {
            // A quantity of zero or less is derived from the net total and the original unit price
            // with the truncating helper. A positive quantity is kept, and then
            // valorTotalLiquidoItem plays no part.
            if (qtd <= 0)
                qtd = PDV.CalcularQuantidadeUsandoTruncamentoValores(valorTotalLiquidoItem, precoUnitarioOriginal);
            // Gross value at the original price, truncated, not rounded, to two decimals.
            double valorBruto = Util.TruncarValor(qtd * precoUnitarioOriginal, 2);
            // The difference between the item total at the special price and the gross value.
            // Example: qtd 2, original 5.00, special 4.50; gross is 10.00, and if the total comes
            // out as 9.00 the difference is -1.00, which becomes a Desconto of 1.00.
            descAcresc = Math.Round(CalcularValorTotalItem(qtd, precoUnitarioEspecial, Sistema.VerificarNecessidadeArredondarValorTotalItem(tipoEntidade, false)) - valorBruto, 2);
            // A negative difference is stored as a positive amount of type Desconto. When the
            // difference is exactly 0, descAcresc becomes 0 and tipoDescAcresc keeps the value
            // passed in.
            if (descAcresc < 0)
            {
                tipoDescAcresc = TiposDescontoAcrescimo.Desconto;
                descAcresc *= -1;
            }
            else if (descAcresc > 0)
                tipoDescAcresc = TiposDescontoAcrescimo.Acrescimo;
        }

        /// <summary>
        /// Returns true only when sale and pre-bill agree on special-price client, client,
        /// agreement member, walk-in client, consumer CPF/CNPJ and plate. For each entity, null or
        /// an Id of 0 or less counts as absent. Absent on both sides matches; present on one side
        /// only, or two different Ids, returns false.
        /// </summary>
        public static bool CompararClienteConveniadoVeiculoVendaPreConta(Data.Venda venda, Data.PreConta preConta)
        {
            // Clientes com preço especial
            if ((venda.ClientePrecoEspecial == null || venda.ClientePrecoEspecial.Id <= 0) && (preConta.ClientePrecoEspecial != null && preConta.ClientePrecoEspecial.Id > 0))
                return false;
            else if (venda.ClientePrecoEspecial != null && venda.ClientePrecoEspecial.Id > 0 && ((preConta.ClientePrecoEspecial == null || preConta.ClientePrecoEspecial.Id <= 0)))
                return false;
            else if (venda.ClientePrecoEspecial != null && preConta.ClientePrecoEspecial != null && venda.ClientePrecoEspecial.Id != preConta.ClientePrecoEspecial.Id)
                return false;

            // Clientes
            if ((venda.Cliente == null || venda.Cliente.Id <= 0) && (preConta.Cliente != null && preConta.Cliente.Id > 0))
                return false;
            else if (venda.Cliente != null && venda.Cliente.Id > 0 && ((preConta.Cliente == null || preConta.Cliente.Id <= 0)))
                return false;
            else if (venda.Cliente != null && preConta.Cliente != null && venda.Cliente.Id != preConta.Cliente.Id)
                return false;

            // Conveniados
            if ((venda.Conveniado == null || venda.Conveniado.Id <= 0) && (preConta.Conveniado != null && preConta.Conveniado.Id > 0))
                return false;
            else if (venda.Conveniado != null && venda.Conveniado.Id > 0 && ((preConta.Conveniado == null || preConta.Conveniado.Id <= 0)))
                return false;
            else if (venda.Conveniado != null && preConta.Conveniado != null && venda.Conveniado.Id != preConta.Conveniado.Id)
                return false;

            // ClientesAvulsos
            if ((venda.ClienteAvulso == null || venda.ClienteAvulso.Id <= 0) && (preConta.ClienteAvulso != null && preConta.ClienteAvulso.Id > 0))
                return false;
            else if (venda.ClienteAvulso != null && venda.ClienteAvulso.Id > 0 && ((preConta.ClienteAvulso == null || preConta.ClienteAvulso.Id <= 0)))
                return false;
            else if (venda.ClienteAvulso != null && preConta.ClienteAvulso != null && venda.ClienteAvulso.Id != preConta.ClienteAvulso.Id)
                return false;

            // CPF/CNPJ Cliente
            if (venda.CPF_CNPJ_Consumidor != preConta.CPF_CNPJ_Consumidor)
                return false;

            // Placa do Veículo
            if ((venda.PlacaVeiculo ?? string.Empty).Replace("-", "").Trim() != (preConta.PlacaVeiculo ?? string.Empty).Replace("-", "").Trim())
                return false;

            // Reached only when every check passes. CPF/CNPJ is compared as an exact string, so a
            // null value only matches null. Plates ignore hyphens and outer spaces, with null read
            // as empty, so "ABC-1234" matches "ABC1234 ".
            return true;
        }

        /// <summary>
        /// Divide os saldos remanescentes de produtos em vários cupons caso necessário
        /// </summary>
        public static List<List<ItemVendaResumido>> DividirCupomSaldoRemanescenteProdutos(List<EstoqueProdutoLocalResumoTurno> itemsSaldoRemanescentePositivo)
        {
            // The profile value caps each receipt's total. Zero or less means no cap, so every
            // priced item ends up in a single receipt.
            var valorMinimoParaOperacao = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorMinimoComandaSaldoRestantePorPedido));
            if (valorMinimoParaOperacao <= 0)
                valorMinimoParaOperacao = double.MaxValue;

            var vendas = new List<List<ItemVendaResumido>>();
            var cupom = new List<ItemVendaResumido>();

            double valorVendaCupomUtilizadoAtual = 0;

            foreach (var item in itemsSaldoRemanescentePositivo)
            {
                var precoVendaProdutoItem = item.Produto.PrecoVendaVista.GetValueOrDefault();

                // Items without a cash price are skipped and appear in no receipt.
                if (precoVendaProdutoItem <= 0)
                    continue;

                var valorTotalItemAtual = Math.Round(item.QtdSaldoRemanescente * precoVendaProdutoItem, 2);

                // A new receipt starts with the first priced item, or when adding the item would
                // push the running total past the cap. Example, cap 100 with items worth 60, 30
                // and 20: the receipts are [60, 30] and [20]. An item worth more than the cap
                // still goes into its own fresh receipt.
                if (vendas.Count == 0 || Math.Round(valorVendaCupomUtilizadoAtual + valorTotalItemAtual, 2) > valorMinimoParaOperacao)
                {
                    cupom = new List<ItemVendaResumido>();
                    vendas.Add(cupom);

                    valorVendaCupomUtilizadoAtual = 0;
                }

                // Each line carries the whole remaining quantity at the cash price, with no
                // discount.
                var itemVenda = new ItemVendaResumido(new ItemVenda { Quantidade = item.QtdSaldoRemanescente, Produto = item.Produto, PrecoUnitario = precoVendaProdutoItem });
                cupom.Add(itemVenda);
                valorVendaCupomUtilizadoAtual = Math.Round(valorVendaCupomUtilizadoAtual + valorTotalItemAtual, 2);
            }

            // An empty input, or one where no item has a price, shows a warning and returns an
            // empty list, not null.
            if (vendas.IsNullOrEmpty())
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível tratar os saldos remanescentes dos itens, pois não foram encontrados os respectivos preços de venda.", TiposMensagem.Atencao);

            return vendas;
        }

        /// <summary>
        /// Sums ValorTotal of active fuel items only, rounding to two decimals after each addition
        /// so small floating-point errors do not build up. Inactive items and non-fuel items are
        /// left out.
        /// </summary>
        internal static double ObterValorVendaCombustiveis(Data.Venda venda)
        {
            var valor = 0d;

            foreach (ItemVenda item in venda.Itens)
            {
                if (item.Situacao == SituacoesItemVenda.Ativo && item.Combustivel != null && item.Combustivel.Id > 0)
                    valor = Math.Round(valor + item.ValorTotal, 2);
            }

            return valor;
        }

        /// <summary>
        /// Converts the pre-bill and its items into a Data.Venda bound to the latest cashier shift,
        /// Sistema.UltimoCaixa.
        /// </summary>
        public static Data.Venda RecuperarVendaFromPreConta(Data.FichaPreConta ficha)
        {
            var novaVenda = Util.ConverterTipoObjeto<Data.Venda>(ficha.PreConta);

            novaVenda.Caixa = Sistema.UltimoCaixa;

            foreach (ItemPreConta item in ficha.PreConta.Itens)
            {
                novaVenda.Itens.Add(Util.ConverterTipoObjeto<ItemVenda>(item));
                // Links each converted item back to the new sale as its parent.
                novaVenda.Itens.Last().Venda = novaVenda;
            }

            // A client that converted as a plain Pessoa rather than Data.Cliente is reloaded by
            // Id, so the sale holds a full Cliente record.
            if (novaVenda.Cliente != null && novaVenda.Cliente.Id > 0 && (novaVenda.Cliente is Data.Cliente) == false)
                novaVenda.Cliente = (Data.Pessoa)Cliente.RecuperarPorId(novaVenda.Cliente.Id);

            return novaVenda;
        }

        /// <summary>
        /// Returns true only when PDV.CancelarVenda succeeds. pedirConfirmacao adds a final yes/no
        /// prompt, and an empty or blank msgConfirmacao is replaced by a default question.
        /// </summary>
        public static bool EfetuarCancelamentoVenda(Data.Venda vendaACancelar, bool pedirConfirmacao, string msgConfirmacao)
        {
            bool estornadoTEF;

            #region Validar cancelamento

            // These checks run only outside the PDA app. They allow current-shift sales only,
            // reject sales already cancelled (before or after the fiscal document), allow RPS sales only in console mode, and block
            // sales with open consumption on the customer card.
            if (CacheDados.ExecutandoAplicativoPDA == false)
            {
                if (vendaACancelar.Caixa.Id != Sistema.UltimoCaixa.Id)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido cancelar vendas que ocorreram em turnos anteriores.");
                    return false;
                }

                if (vendaACancelar.Situacao == SituacoesVenda.Cancelada || vendaACancelar.Situacao == SituacoesVenda.CanceladaAposECF)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa venda já foi cancelada");
                    return false;
                }

                if (vendaACancelar.TipoVenda == TiposVenda.RPSNotaFiscalServicosEletronica && !ComunicacaoECF.Console)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa venda é um RPS, portanto não é possível cancelá-la");
                    return false;
                }

                if (!VendaAuto.ValidarCancelamentoUltimaVendaFichaPAA(vendaACancelar))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível cancelar a venda, pois existe consumo em aberto para o cartão de cliente Nº " + vendaACancelar.NumCartaoClientePaa + ".\n\n" + "Para cancelar esta venda é necessário dar baixa no consumo em aberto.");
                    return false;
                }
            }

            #endregion Validar cancelamento

            // The default question says "operação" for own consumption and "venda" for anything
            // else.
            if (msgConfirmacao.IsNullOrTrimEmpty())
                msgConfirmacao = String.Format("Deseja realmente cancelar essa {0}?", vendaACancelar.TipoVenda == TiposVenda.ConsumoProprio ? "operação" : "venda");

            #region Interação com o usuário

            // In the PDA app, only pre-bills with a positive total need authorization; zero-value
            // ones go straight on. The profile value decides who may authorize: 0 forbids
            // cancelling, 1 asks for an operator, 3 for a manager, and any other value for a
            // supervisor.
            if (CacheDados.ExecutandoAplicativoPDA)
            {
                if (vendaACancelar.ValorTotalLiquido > 0)
                {
                    var usarSenhaSupervisorParaCancelamentoPreConta = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsarSenhaSupervisorParaCancelamentoPreConta));
                    if (usarSenhaSupervisorParaCancelamentoPreConta == 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O cancelamento de pré conta não é permitido", TiposMensagem.AcaoNaoPermitida);
                        return false;
                    }

                    PapeisUsuario idPapelAutorizado = PapeisUsuario.Supervisor;
                    if (usarSenhaSupervisorParaCancelamentoPreConta == 1)
                        idPapelAutorizado = PapeisUsuario.Operador;
                    else if (usarSenhaSupervisorParaCancelamentoPreConta == 3)
                        idPapelAutorizado = PapeisUsuario.Gerente;

                    var login = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Cancelamento de pré conta", idPapelAutorizado);

                    if (login == null)
                        return false;

                    // The audit entry records the Id of the login that authorized.
                    Auditoria.Registrar("Autorizado cancelamento de pré conta (ID = " + vendaACancelar.Id + ") através da senha de usuário autorizado", OperacoesTrilhaAuditoria.PermissaoParaExecutarFuncionalidadeRegulamentada, login.Id);
                }
            }
            else
            {
                // Own-consumption entries need permission only while pending fiscal data; in any
                // other state they need no authorization here.
                if (vendaACancelar.TipoVenda == TiposVenda.ConsumoProprio)
                {
                    if (vendaACancelar.Situacao == SituacoesVenda.PendenteDadosFiscais && !Sistema.VerificarPermissaoAcessoFuncionalidadeUsandoPadraoParametroPrivilegioMinimo(PerfisLogicos.LiberarAcessoCancelamentoConsumoProprio, "Cancelamento de Consumo Próprio", "O lançamento de Consumo Próprio não é permitido"))
                        return false;
                }
                else
                {
                    // Sales with a loyalty-class payment must first be cancelled at the loyalty
                    // payment hub. Any failure asks the user to retry: no session code, a null
                    // reply, an event containing FAILED, ERROR or NOT_FOUND, any other event, or
                    // an exception. Yes reruns the whole method from the start, and No returns
                    // false without cancelling locally.
                    if (vendaACancelar.Pagamentos.Any(a => a.FormaPagamento.Classe == ClassesFormaPagamento.FidelidadeVelvanex))
                    {
                        #region Cancelamento Ipiraga WebSocket

                        RetornoWebSocket retorno = null;
                        try
                        {
                            var codeServiceIpiranga = new ComunicacaoApiRealTime();
                            // The async session-code call is awaited synchronously, so the UI
                            // thread blocks until it finishes.
                            var sessioToken = codeServiceIpiranga.ObterSessionCode().GetAwaiter().GetResult();

                            if (string.IsNullOrEmpty(sessioToken))
                            {
                                var resultRetorno = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Ocorreu um erro ao tentar se conectar com Hub de pagamentos Ipiranga, deseja tentar novamente? \r\nCaso escolha Não a operação será cancelada.", TiposMensagem.Pergunta);

                                if (resultRetorno)
                                {
                                    return EfetuarCancelamentoVenda(vendaACancelar, pedirConfirmacao, msgConfirmacao);
                                }
                                else
                                {
                                    return false;
                                }
                            }

                            retorno = CancelarVendaWebSocket(vendaACancelar, sessioToken);

                            if (retorno == null || retorno.evento.Contains("FAILED") || retorno.evento.Contains("ERROR") || retorno.evento.Contains("NOT_FOUND"))
                            {
                                var resultRetorno = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Ocorreu um erro ao tentar se conectar com Hub de pagamentos Ipiranga, deseja tentar novamente? \r\nCaso escolha Não a operação será cancelada.", TiposMensagem.Pergunta);

                                if (resultRetorno)
                                {
                                    return EfetuarCancelamentoVenda(vendaACancelar, pedirConfirmacao, msgConfirmacao);
                                }
                                else
                                {
                                    return false;
                                }
                            }
                            else
                            {

                                // Only this exact event counts as success; any other reply goes
                                // back to the retry prompt.
                                if (retorno.evento != "CANCELLED_REQUEST_SUCCESS")
                                {
                                    var resultRetorno = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Ocorreu um erro ao tentar se conectar com Hub de pagamentos Ipiranga, deseja tentar novamente? \r\nCaso escolha Não a operação será cancelada.", TiposMensagem.Pergunta);

                                    if (resultRetorno)
                                    {
                                        return EfetuarCancelamentoVenda(vendaACancelar, pedirConfirmacao, msgConfirmacao);
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }

                                // Logged with no login Id, since the hub reply stands in for a
                                // password here.
                                Auditoria.Registrar("Autorizado cancelamento de venda (ID = " + vendaACancelar.Id + ")", OperacoesTrilhaAuditoria.PermissaoParaExecutarFuncionalidadeRegulamentada);
                            }

                        }
                        catch (Exception)
                        {
                            var resultRetorno = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Ocorreu um erro ao tentar se conectar com Hub de pagamentos Ipiranga, deseja tentar novamente? \r\nCaso escolha Não a operação será cancelada.", TiposMensagem.Pergunta);

                            if (resultRetorno)
                            {
                                return EfetuarCancelamentoVenda(vendaACancelar, pedirConfirmacao, msgConfirmacao);
                            }
                            else
                            {
                                return false;
                            }
                        }

                        #endregion

                    }
                    else
                    {
                        // Other sales need a password when the profile value is "s" or when they
                        // include a QR payment. The message tells the user about the QR case
                        // before the prompt.
                        var vendaComPagamentoQr = QrBeltaro.VendaContemPagamentoQRBeltaro(vendaACancelar.Pagamentos.ToList());

                        if (LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.ExigirSenhaSuperOuGerenteParaCancelarVenda) == "s" || vendaComPagamentoQr)
                        {
                            if (vendaComPagamentoQr)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"Essa venda contém pagamento QR Beltaro e por isso é necessária a liberação de um {PapeisUsuario.Supervisor.GetDescription()} para realizar o cancelamento.");

                            // The required role is read from a separate profile value and cast
                            // straight to PapeisUsuario.
                            var idNivelSenhaExigirSenhaSuperOuGerenteParaCancelarVenda = (PapeisUsuario)Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.NivelSenhaDaPermissaoPorPerfilParaCancelarVenda));

                            var login = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Cancelamento de venda", idNivelSenhaExigirSenhaSuperOuGerenteParaCancelarVenda);

                            if (login == null)
                                return false;
                            Auditoria.Registrar("Autorizado cancelamento de venda (ID = " + vendaACancelar.Id + ") através da senha do supervisor", OperacoesTrilhaAuditoria.PermissaoParaExecutarFuncionalidadeRegulamentada, login.Id);
                        }
                    }
                }
            }

            // The confirmation comes after authorization, so saying no here still leaves the audit
            // entry already written.
            if (pedirConfirmacao)
            {
                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgConfirmacao, TiposMensagem.Pergunta) == false)
                    return false;
            }

            #endregion Interação com o usuário

            estornadoTEF = false;

            // Card reversal runs only outside the PDA app. An invalid mode, or a failed reversal,
            // returns false before PDV.CancelarVenda is called.
            if (CacheDados.ExecutandoAplicativoPDA == false)
            {
                int nf;
                bool estornarPagamentosTEFParaCancelarVenda = PDV.VerificarNecessidadeEstornarPgtosTEFParaCancelarVenda(vendaACancelar, out bool modoInvalido, out nf);

                if (modoInvalido)
                    return false;

                if (estornarPagamentosTEFParaCancelarVenda)
                {
                    CacheDados.ComunicacaoUsuario.PrepararTelaCancelamentoTEF();
                    if (PDV.EstornarPagamentosTEFVenda(vendaACancelar, nf, false) == false)
                    {
                        return false;
                    }

                    estornadoTEF = true;
                }
            }


            // Status label: "operação" for own consumption, otherwise "pré conta" in the PDA app
            // and "venda" elsewhere.
            var labelTipoVenda = "operação";

            if (vendaACancelar.TipoVenda != TiposVenda.ConsumoProprio)
                labelTipoVenda = CacheDados.ExecutandoAplicativoPDA ? "pré conta" : "venda";


            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Cancelando " + labelTipoVenda);

            // Passes whether a card reversal already happened, and its negation as the next flag.
            // The processing status is hidden on both the failure and the success path.
            if (PDV.CancelarVenda(vendaACancelar, false, estornadoTEF, !estornadoTEF) == false)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return false;
            }

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return true;

        }

        #region IpirangaMetodosWebSocket

        //Cancelar Venda
        private static RetornoWebSocket CancelarVendaWebSocket(Data.Venda vendaACancelar, string sessionToken)
        {
            // Opens a client with the hub session token, sends one CANCEL action for the sale,
            // waits for a typed reply, then disconnects.
            var websocket = new AbasteceAiWebSocketClient(sessionToken);

            // The action is built with a null second argument and the whole sale as the payload.
            var dadosWS = new DadosWebSocket("CANCEL", null, vendaACancelar);

            websocket.EnviarAcao(dadosWS);

            RetornoWebSocket retorno = websocket.ObterResposta<RetornoWebSocket>();

            websocket.Desconectar();

            return retorno;
        }

        #endregion
    }
}
