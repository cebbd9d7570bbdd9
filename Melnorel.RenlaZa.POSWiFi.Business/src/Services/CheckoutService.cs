/*
 * Validates a checkout sent by a payment terminal and builds the response totals and per-payment
 * split, then decides which fiscal document the sale will use. Checkout first cancels the
 * terminal's open pre-accounts and requires a linked till. It then calls Inicializar, which
 * reloads company and till data and, only while neither SAT nor NFC-e is active yet, tries to
 * activate the preferred one. Customer, credit-sale and NF-e rules are checked next; special
 * prices then give totals, which PreenchePagamentos spreads over the payments.
 * VerificaTipoDocFiscal is a separate entry point that sets
 * DocumentoFiscal.TipoDocumentoFiscalAtual. All state is shared through the static Sistema and
 * CacheDados members.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.SAT;
using DocumentoFiscal = Melnorel.RenlaZa.Business.DocumentoFiscal;
using NFCe = Melnorel.RenlaZa.Business.NFCe;

namespace Melnorel.RenlaZa.POSWiFi.Business.Services
{
    /// <summary>
    /// Every member is static and the class holds no fields; anything that must outlive a call is
    /// written to Sistema or CacheDados, so calls from different terminals share those values.
    /// </summary>
    public class CheckoutService
    {
        /// <summary>
        /// Runs the NF-e checks and records any failure on checkoutResp instead of returning early,
        /// so the caller must test checkoutResp.Erro afterwards. It fails when NF-e is inactive,
        /// the bonus-invoice profile is blank or the sale-invoice profile is "0", when XML backup
        /// folders are not configured, and, with customer categorisation on, when fuel and a
        /// lubricant are sold together.
        /// </summary>
        private static void validaEmissaoNFe(CheckoutRequest checkoutReq, CheckoutResponse checkoutResp)
        {
            //valida emissão NFe pq cliente é PJ
            if (Sistema.NFeAtiva == false || Perfil.RecuperarValorPerfilCobertura(PerfisLogicos.DocumentoFiscalNFeBonificacao).Valor.IsNullOrTrimEmpty()
                || Perfil.RecuperarValorPerfilCobertura(PerfisLogicos.DocumentoFiscalNFeVenda).Valor == "0")
            {
                // The checks do not stop at the first failure; every failing check sets Erro again
                // and overwrites MensagemErro, so the message returned is the one from the last
                // check that failed.
                checkoutResp.Erro = true;
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Checkout - Cliente obrigado a emitir NF-e: sistema não configurado para emissão de NF-e.");
                checkoutResp.MensagemErro = "Sistema não está configurado para emissão de " + TiposDocumentoFiscal.NFe.GetDescription();
            }

            //Valida backup de xml está ok
            if (!DocumentoFiscal.VerificarConfiguracaoDiretoriosBackupXML())
            {
                checkoutResp.Erro = true;
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Checkout - Cliente obrigado a emitir NF-e: Não foram configurados os diretórios para backup dos documentos eletrônicos (XMLs) referentes aos documentos fiscais das vendas.");
                checkoutResp.MensagemErro = "Não foram configurados os diretórios para backup dos documentos eletrônicos (XMLs) referentes aos documentos fiscais das vendas.";
            }

            //se empresa tem a funcionalidade de categorizar cliente, valida se venda de combustivel ou lubrificantes
            if (Melnorel.RenlaZa.Business.Fiscal.VerificarAtivacaoFuncionalidadeEspecial(Data.Enum.FuncionalidadesEspeciais.CategorizarCliente))
            {
                // A sale counts as fuel only through items with a positive FuellingId; an item
                // carrying only a FuelPumpId does not set this flag.
                bool produtoEhCombustivel = false;
                //verifica se é combustivel
                foreach (ItemsCheckout item in checkoutReq.Items)
                {
                    if (item.FuellingId > 0)
                    {
                        produtoEhCombustivel = true;
                        break;
                    }
                }

                //verifica se é lubrificante
                bool produtoEhLubrificante = false;
                // The flag is assigned again for every product item and the loop breaks on the
                // first lubricant, so one lubricant anywhere among the items leaves it true.
                foreach (ItemsCheckout item in checkoutReq.Items)
                {
                    if (item.ProductId > 0)
                    {
                        // Each product is read from the database once per item, and only while the
                        // loop has not yet found a lubricant; a product that is not found counts
                        // as not a lubricant.
                        Melnorel.RenlaZa.Data.Produto produto = Melnorel.RenlaZa.Business.Produto.RecuperarPorId(item.ProductId);
                        produtoEhLubrificante = produto != null && produto.ProdutoNivel1.Lubrificante;
                        if (produtoEhLubrificante)
                            break;
                    }
                }

                // The error is raised only when both flags are true; fuel on its own, or a
                // lubricant on its own, passes this check.
                if (produtoEhCombustivel && produtoEhLubrificante)
                {
                    checkoutResp.Erro = true;
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Checkout - Essa venda contém combustível e/ou lubrificante e de acordo com a legislação não pode ser emitida uma NF-e.");
                    checkoutResp.MensagemErro = "Essa venda contém combustível e/ou lubrificante e de acordo com a legislação não pode ser emitida uma " + TiposDocumentoFiscal.NFe.GetDescription();
                }
            }
        }

        /// <summary>
        /// Returns a response whose Erro and MensagemErro carry any validation failure, or null
        /// when NHibernate throws. The order is fixed: open pre-accounts are cancelled, the till is
        /// checked, then Inicializar loads the fiscal mode before the mode check reads it. After
        /// that come the customer rules, the totals and the payment split. The request items are
        /// changed in place, because their Quantity is recomputed while totals are built.
        /// </summary>
        public static CheckoutResponse Checkout(CheckoutRequest checkout, int numeroTerminal)
        {
            // The flag is set back to false on the missing-till return, the unsupported-mode
            // return and in the exception handler.
            CacheDados.ExecutandoAplicativoSmartPos = true; // Se o app é smartpos, tem que postar o pdf gerado na NFC-e
            try
            {
                //cancela a pré-venda caso o cliente tenha removido os items pelo celular
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Checkout - cancela a pre-conta caso o cliente limpe o carrinho");
                // This runs before any validation, so the terminal's open pre-accounts are
                // cancelled even when the checkout is then refused.
                PreContaService.CancelaPreContasAbertas(numeroTerminal);

                CheckoutResponse checkoutresponse = new CheckoutResponse();
                // This is checked before Inicializar, so only a till that was already linked lets
                // the checkout go on; Inicializar may load one afterwards for later calls.
                if (Sistema.UltimoCaixa == null)
                {
                    checkoutresponse.Erro = true;
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Checkout - " + "Não há caixa vinculado");
                    checkoutresponse.MensagemErro = "Não há caixa vinculado";
                    CacheDados.ExecutandoAplicativoSmartPos = false;
                    return checkoutresponse;
                }
                // Loads company and till data and may switch on SAT or NFC-e; the mode check just
                // below depends on the flags this call sets.
                Inicializar();

                //emissão NFC-e via ECF não suportado.
                if (!Sistema.EmitirNFCePeloMIDe && !Sistema.SATAtivo)
                {
                    // Reached when neither EmitirNFCePeloMIDe nor SATAtivo is true once
                    // initialisation has run, which is the only combination this service refuses
                    // outright.
                    checkoutresponse.Erro = true;
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Checkout - Daruma");
                    checkoutresponse.MensagemErro = "Emissão de NFC-e via Daruma não suportada.";
                    CacheDados.ExecutandoAplicativoSmartPos = false;
                    return checkoutresponse;
                }

                // A registered customer needs a positive Customer.Id; a customer object with only
                // a tax number and Id 0 goes down the walk-in branch below.
                if (VendaComCliente(checkout))
                {
                    // A customer id that is not found gives null, which ends the checkout with an
                    // error.
                    Melnorel.RenlaZa.Data.Cliente cliente = GetCliente(checkout.Customer);
                    if (cliente == null)
                    {
                        checkoutresponse.Erro = true;
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Checkout - " + "Cliente não cadastrado");
                        checkoutresponse.MensagemErro = "Cliente não cadastrado";
                        return checkoutresponse;
                    }

                    // Credit-sale rules apply only when some payment has the NotaPrazo type id;
                    // other payment types skip both checks.
                    if (VendaFormaPagamentoNotaPrazo(checkout))
                    {
                        if (!ValidaVendaNotaPrazoCliente(cliente, checkout))
                        {
                            checkoutresponse.Erro = true;
                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Checkout - " + "Cliente sem permissão para venda a prazo");
                            checkoutresponse.MensagemErro = "Cliente sem permissão para venda a prazo";
                            return checkoutresponse;
                        }
                        // Run only after the customer is known to have a credit term, so this
                        // check only decides whether the non-fuel items in the sale may go on
                        // credit.
                        if (!ValidaPermissaoClienteNotaPrazoProduto(checkout, cliente))
                        {
                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Checkout - " + "Cliente sem permissão para venda a prazo com produto");
                            checkoutresponse.Erro = true;
                            checkoutresponse.MensagemErro = "Cliente sem permissão para venda a prazo com produto";
                            return checkoutresponse;
                        }
                    }

                    // se cliente eh PJ e empresa esta obrigada a emitir NF-e, entao valida config fazenda
                    if (cliente.TipoPessoa == "J" && CacheDados.ObrigarNFeClientePJ)
                    {
                        // Only legal-entity customers ("J") are checked, and only while
                        // ObrigarNFeClientePJ is set; that flag is refreshed by the Inicializar
                        // call above.
                        validaEmissaoNFe(checkout, checkoutresponse);
                        if (checkoutresponse.Erro)
                            return checkoutresponse;
                    }//if

                    // Special prices are loaded per customer; a null list selects the overload
                    // that sums the plain subtotals, while an empty list goes through the
                    // special-price overload and simply matches nothing.
                    List<PrecoEspecial> precosEspeciais = GetPrecosEspeciaisCliente(cliente);

                    if (precosEspeciais != null)
                        PreencheTotaisResponse(checkout, precosEspeciais, checkoutresponse, numeroTerminal);
                    else
                        PreencheTotaisResponse(checkout, checkoutresponse, numeroTerminal);

                    // Runs after the totals because it reads the Discount and Addition that
                    // PreencheTotaisResponse has just written.
                    PreenchePagamentos(checkout, checkoutresponse);

                }//if
                else
                {
                    // Credit sales always require a registered customer, so any NotaPrazo payment
                    // on a walk-in sale is refused here.
                    if (VendaFormaPagamentoNotaPrazo(checkout))
                    {
                        checkoutresponse.Erro = true;
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Checkout - " + "Não é possivel fazer venda nota prazo para cliente não cadastrado");
                        checkoutresponse.MensagemErro = "Não é possivel fazer venda nota prazo para cliente não cadastrado";
                        return checkoutresponse;
                    }//if

                    // verifica se eh CNPJ, se terminal obrigado a emitir NFE - verifica se config cadastro fazenda esta ok
                    if (checkout.Customer != null && !checkout.Customer.Cpf.IsNullOrTrimEmpty() && Util.CNPJValido(checkout.Customer.Cpf) && CacheDados.ObrigarNFeClientePJ)
                    {
                        // For a walk-in buyer the NF-e rules apply only when the Cpf field holds a
                        // valid CNPJ; a valid personal tax number in the same field skips them.
                        validaEmissaoNFe(checkout, checkoutresponse);
                        if (checkoutresponse.Erro)
                            return checkoutresponse;
                    }//if

                    // Walk-in sales never get special prices, so only plain subtotals are summed.
                    PreencheTotaisResponse(checkout, checkoutresponse, numeroTerminal);
                    PreenchePagamentos(checkout, checkoutresponse);
                }//else


                // Reached with Erro still false on success; the early returns above carry the
                // error text instead.
                return checkoutresponse;
            }
            catch (HibernateException ex)
            {
                // Only NHibernate exceptions are caught; any other exception reaches the caller.
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Checkout - " + "Erro durante a Validação do Checkout");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Checkout - Exception: " + ex.Message);
                CacheDados.ExecutandoAplicativoSmartPos = false;
                // A null response stands for a database failure here, which is different from a
                // response with Erro set.
                return null;
            }
        }

        /// <summary>
        /// Returns false only when the customer has a credit term, the sale is paid on credit, it
        /// holds a non-fuelling item and the customer lacks ParametroAutorizaVendaPrazoProdutoLoja.
        /// Example: a customer with a term and that flag false, buying one shop product on credit,
        /// gives !(true &amp;&amp; true &amp;&amp; true) || false, which is false, so the checkout
        /// is refused.
        /// </summary>
        private static bool ValidaPermissaoClienteNotaPrazoProduto(CheckoutRequest checkout, Melnorel.RenlaZa.Data.Pessoa pessoa)
        {
            return !(ClienteTemPrazo(pessoa) && VendaFormaPagamentoNotaPrazo(checkout) && VendaTemProduto(checkout)) || ClienteAutorizaVendaAPrazoProduto(pessoa);

        }

        /// <summary>
        /// A credit term exists exactly when Prazo is not null; its contents are not read here.
        /// </summary>
        private static bool ClienteTemPrazo(Melnorel.RenlaZa.Data.Pessoa pessoa)
        {
            return pessoa.Prazo != null;
        }

        /// <summary>
        /// An item counts as a product only when both FuellingId and FuelPumpId are 0, so an item
        /// identified only by FuelPumpId is treated as fuel.
        /// </summary>
        private static bool VendaTemProduto(CheckoutRequest checkout)
        {
            foreach (ItemsCheckout item in checkout.Items)
            {
                if (item.FuellingId == 0 && item.FuelPumpId == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans every payment and compares its Id with the NotaPrazo enum value; an empty payment
        /// list gives false.
        /// </summary>
        private static bool VendaFormaPagamentoNotaPrazo(CheckoutRequest checkout)
        {
            foreach (PaymentsCheckout pay in checkout.Payments)
            {
                if (pay.Id == (int)TiposPagamento.NotaPrazo) return true;
            }
            return false;
        }

        private static bool ClienteAutorizaVendaAPrazoProduto(Melnorel.RenlaZa.Data.Pessoa pessoa)
        {

            return pessoa.ParametroAutorizaVendaPrazoProdutoLoja;
        }

        /// <summary>
        /// Decides whether one special price applies to one item. A product item matches by product
        /// or by its first-level family. A fuelling item matches through the fuel of its pending
        /// fuelling, and a pump item through the fuel whose description equals the pump's fuel
        /// description. When the database check fails this returns false, so the item is priced
        /// normally.
        /// </summary>
        private static bool EncontrouPrecoEspecial(ItemsCheckout item, PrecoEspecial preco)
        {
            if (!ValidaConexaoBD())
                return false;

            // An item with neither FuellingId nor FuelPumpId is treated as a shop product; any
            // other item is treated as fuel.
            if (item.FuellingId == 0 && item.FuelPumpId == 0)//Produto
            {
                // Lembrar que o Preco Especial de produto pode ser por produto ou por familia de produtos
                Melnorel.RenlaZa.Data.Produto produto = Melnorel.RenlaZa.Business.Produto.RecuperarPorId(item.ProductId);
                // A price tied to a specific product wins the OR first; a family price matches
                // only when the product exists and its ProdutoNivel1 id equals the price's
                // ProdutoNivel1 id.
                return ((preco.Produto != null && preco.Produto.Id == item.ProductId) ||
                    (preco.ProdutoNivel1 != null && produto != null && produto.ProdutoNivel1.Id == preco.ProdutoNivel1.Id));
            }
            else//Combustivel
            {
                Melnorel.RenlaZa.Data.Combustivel combustivelFund = null;
                Melnorel.RenlaZa.Data.Bico bico = null;
                if (item.FuellingId > 0)//Venda de abastecimento
                {
                    // A pending fuelling that is not found never matches, so that item is charged
                    // at its own unit price.
                    Melnorel.RenlaZa.Data.AbastecimentoPendente abast = Melnorel.RenlaZa.Business.Abastecimento.RecuperarPorId(item.FuellingId);
                    if (abast != null)
                        return (preco.Combustivel != null && preco.Combustivel.Id == abast.Combustivel.Id);
                    else
                        return false;
                }
                else//Venda de combustivel
                {
                    // The pump is linked to a fuel by description text rather than by id, so a
                    // price matches only when exactly that description exists in Combustivel;
                    // Take(1) keeps the first row when several share it.
                    bico = Melnorel.RenlaZa.Business.Bico.RecuperarPorId(item.FuelPumpId);
                    string descricaoCombustivel = bico.DescricaoCombustivel;
                    combustivelFund = Sistema.Sessao.QueryOver<Melnorel.RenlaZa.Data.Combustivel>()
                                                .Where(c => c.Descricao == descricaoCombustivel)
                                                .Take(1)
                                                .SingleOrDefault();
                    if (combustivelFund != null)
                        return (preco.Combustivel != null && preco.Combustivel.Id == combustivelFund.Id);
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Both a non-null Customer and a positive Id are needed; Id 0 means a walk-in buyer even
        /// when a tax number is filled in.
        /// </summary>
        private static bool VendaComCliente(CheckoutRequest checkout)
        {
            return (checkout.Customer != null && checkout.Customer.Id > 0);
        }

        /// <summary>
        /// Passes true as the second argument of RecuperarPorId; the result is null when no
        /// customer has that id.
        /// </summary>
        private static Melnorel.RenlaZa.Data.Cliente GetCliente(CustomerCheckout customer)
        {
            return Melnorel.RenlaZa.Business.Cliente.RecuperarPorId(customer.Id, true);
        }

        /// <summary>
        /// When no payment is NotaPrazo this is always true; at its only call site a credit payment
        /// already exists, so it comes down to whether the customer has a credit term.
        /// </summary>
        private static bool ValidaVendaNotaPrazoCliente(Melnorel.RenlaZa.Data.Pessoa pessoa, CheckoutRequest checkout)
        {
            return (!VendaFormaPagamentoNotaPrazo(checkout) || ClienteTemPrazo(pessoa));
        }

        /// <summary>
        /// The connection check is made before the query, and its result is not used to skip the
        /// query.
        /// </summary>
        private static List<PrecoEspecial> GetPrecosEspeciaisCliente(Melnorel.RenlaZa.Data.Pessoa pessoa)
        {
            ValidaConexaoBD();
            return Melnorel.RenlaZa.Business.Venda.ObterPrecosEspeciaisPorPessoa(pessoa);
        }

        /// <summary>
        /// Sums the item subtotals and, for the first special price that matches each item, the
        /// addition or discount it implies, then nets the two into one adjustment and a PriceRule
        /// label. Each adjustment is also recorded on the terminal's pre-account. The totals are
        /// added onto whatever values the response already holds, so it must start from a fresh
        /// response.
        /// </summary>
        private static void PreencheTotaisResponse(CheckoutRequest checkoutRequest, List<PrecoEspecial> precosEspeciais, CheckoutResponse checkoutResponse, int numeroTerminal)
        {
            double desconto = 0;
            double acrescimo = 0;
            Data.PreConta preConta;
            // Looks up the terminal's pre-account for this request; the same instance then
            // receives every per-item adjustment below.
            PreContaService.ValidaPreConta(checkoutRequest, numeroTerminal, out preConta);
            foreach (ItemsCheckout item in checkoutRequest.Items)
            {
                bool temPrecoEspecial = false;
                // Quantity is recomputed from Subtotal and UnitPrice and written back onto the
                // request item, so the special-price amounts below use that figure and not the one
                // the terminal sent.
                item.Quantity = Melnorel.RenlaZa.Business.PDV.CalcularQuantidadeUsandoTruncamentoValores(item.Subtotal, item.UnitPrice);   // acerta a quantidade - pode dar uma diferença pq quantity no response é decimal

                foreach (var preco in precosEspeciais)
                {
                    // Only the first matching price in list order is used for an item, because of
                    // the break below; a later price that would also match is ignored.
                    if (EncontrouPrecoEspecial(item, preco)) // Preco especial por par cliente x produto.
                    {
                        checkoutResponse.Subtotal += item.Subtotal;
                        // Fuel prices are absolute unit prices; an item counts as fuel here when
                        // either the fuelling id or the pump id is positive.
                        if (item.FuellingId > 0 || item.FuelPumpId > 0) // combustível
                        {
                            // Each side is truncated to two decimals before subtracting. Example:
                            // unit price 5.00, special price 5.20, quantity 10 gives 52.00 - 50.00
                            // = 2.00 of addition; when the special price is lower the addition is
                            // 0.
                            acrescimo = (Util.TruncarValor(preco.PrecoEspecialUnitario > item.UnitPrice ? (Util.TruncarValor(preco.PrecoEspecialUnitario * item.Quantity, 2) -
                                                                                                  Util.TruncarValor(item.UnitPrice * item.Quantity, 2)) : 0, 2));
                            checkoutResponse.Addition += acrescimo;

                            // Example: unit price 5.00, special price 4.80, quantity 10 gives
                            // 50.00 - 48.00 = 2.00 of discount. At most one of the addition and
                            // the discount is non-zero for an item.
                            desconto = Util.TruncarValor((preco.PrecoEspecialUnitario < item.UnitPrice ? (Util.TruncarValor(item.UnitPrice * item.Quantity, 2) -
                                                                                                  Util.TruncarValor(preco.PrecoEspecialUnitario * item.Quantity, 2)) : 0)
                                                            , 2);
                            checkoutResponse.Discount += desconto;

                            // Fuel adjustments are recorded on the pre-account by fuelling id and
                            // pump id, with product id 0.
                            PreContaService.ValidaDescontoAcrescimoItensPreConta(preConta, 0, item.FuellingId, item.FuelPumpId, 0, item.SalesmanId, acrescimo, desconto);
                        }
                        else
                        {
                            // A family price holds a percentage: a positive value adds that
                            // percent of UnitPrice * Quantity. Example: 5 on a 40.00 line gives
                            // 2.00 of addition. A product price holds an absolute unit price, and
                            // the addition is the difference times the quantity.
                            if (preco.ProdutoNivel1 != null)
                                acrescimo = Util.TruncarValor(preco.PrecoEspecialUnitario > 0 ? (item.UnitPrice * item.Quantity) * preco.PrecoEspecialUnitario / 100 : 0, 2);
                            else
                                acrescimo = Util.TruncarValor(preco.PrecoEspecialUnitario > item.UnitPrice ? ((preco.PrecoEspecialUnitario - item.UnitPrice) * item.Quantity) : 0, 2);
                            checkoutResponse.Addition += acrescimo;

                            // A negative family percentage becomes a discount, with the sign
                            // flipped by * -1. Example: -10 on a 40.00 line gives 4.00 of
                            // discount; a percentage of 0 gives neither an addition nor a
                            // discount.
                            if (preco.ProdutoNivel1 != null)
                                desconto = Util.TruncarValor(preco.PrecoEspecialUnitario < 0 ? (item.UnitPrice * item.Quantity) * preco.PrecoEspecialUnitario / 100 * -1 : 0, 2);
                            else
                                desconto = Util.TruncarValor(preco.PrecoEspecialUnitario < item.UnitPrice ? ((item.UnitPrice - preco.PrecoEspecialUnitario) * item.Quantity) : 0, 2);
                            checkoutResponse.Discount += desconto;

                            // Product adjustments are recorded on the pre-account by product id,
                            // with the fuel ids set to 0.
                            PreContaService.ValidaDescontoAcrescimoItensPreConta(preConta, item.ProductId, 0, 0, 0, item.SalesmanId, acrescimo, desconto);
                        }
                        temPrecoEspecial = true;
                        break;
                    }
                }
                // Items without a matching price add only their subtotal, so Subtotal always ends
                // up as the sum of all item subtotals.
                if (!temPrecoEspecial)
                {
                    checkoutResponse.Subtotal += item.Subtotal;
                }
            }

            // Total is computed before netting, which does not change it. Example: subtotal 100,
            // addition 3, discount 5 gives 98, and after netting discount 2 and addition 0 still
            // give 98.
            checkoutResponse.Total = checkoutResponse.Subtotal + checkoutResponse.Addition - checkoutResponse.Discount;

            // Exactly one of Addition and Discount is left non-zero, or both are zero with
            // "Nenhum". Example: addition 3 and discount 5 become discount 2 and "Desconto"; equal
            // amounts, such as 4 and 4, cancel out to "Nenhum".
            if (checkoutResponse.Addition > 0 && checkoutResponse.Discount == 0)
                checkoutResponse.PriceRule = "Acréscimo";
            else if (checkoutResponse.Addition == 0 && checkoutResponse.Discount > 0)
                checkoutResponse.PriceRule = "Desconto";
            else if (checkoutResponse.Discount > checkoutResponse.Addition)
            {
                checkoutResponse.Discount = checkoutResponse.Discount - checkoutResponse.Addition;
                checkoutResponse.Addition = 0;
                checkoutResponse.PriceRule = "Desconto";
            }
            else if (checkoutResponse.Addition > checkoutResponse.Discount)
            {
                checkoutResponse.Addition = checkoutResponse.Addition - checkoutResponse.Discount;
                checkoutResponse.Discount = 0;
                checkoutResponse.PriceRule = "Acréscimo";
            }
            else
            {
                checkoutResponse.Addition = 0;
                checkoutResponse.Discount = 0;
                checkoutResponse.PriceRule = "Nenhum";
            }
        }

        /// <summary>
        /// Used when there are no special prices: it sums item subtotals and forces Addition and
        /// Discount to 0. Total is set to the summed subtotal and PriceRule to "Nenhum".
        /// </summary>
        private static void PreencheTotaisResponse(CheckoutRequest checkoutRequest, CheckoutResponse checkoutResponse, int numeroTerminal)
        {
            Data.PreConta preConta;
            // Called for the same pre-account lookup as the special-price overload, although no
            // adjustment is recorded on it afterwards.
            PreContaService.ValidaPreConta(checkoutRequest, numeroTerminal, out preConta);
            foreach (ItemsCheckout item in checkoutRequest.Items)
            {
                checkoutResponse.Subtotal += item.Subtotal;
                // Zeroing inside the loop gives the same result as zeroing once; an empty item
                // list leaves Addition and Discount untouched.
                checkoutResponse.Addition = 0;
                checkoutResponse.Discount = 0;
            }
            checkoutResponse.Total = checkoutResponse.Subtotal + checkoutResponse.Addition - checkoutResponse.Discount;
            checkoutResponse.PriceRule = "Nenhum";
        }

        /// <summary>
        /// Builds one Pay entry per payment in request order. The whole discount and addition go to
        /// the first payment whose value is greater than the discount, and later payments get 0.
        /// Earlier payments that are not larger than the discount keep the discount figures but
        /// their Total is just their own value. The response totals are restored at the end.
        /// </summary>
        private static void PreenchePagamentos(CheckoutRequest checkoutRequest, CheckoutResponse checkoutResponse)
        {
            //Salva descontos pois checkoutResponse não contem tipo de pagamento
            double discount = checkoutResponse.Discount, addition = checkoutResponse.Addition;
            foreach (PaymentsCheckout pagamento in checkoutRequest.Payments)
            {
                // Each Pay copies the response's current Discount and Addition, which the else
                // branch below sets to 0 once they have been used.
                Pay pay = new Pay();

                pay.Id = pagamento.Id;
                pay.Discount = checkoutResponse.Discount;
                pay.Addition = checkoutResponse.Addition;
                pay.Subtotal = pagamento.Value;
                // Example: discount 5 and payments 3 then 50. The first Pay gets Discount 5 and
                // Total 3. The second gets Discount 5 and Total 45, after which later payments get
                // 0.
                if (pay.Subtotal <= pay.Discount)
                {
                    pay.Total = pay.Subtotal;
                    checkoutResponse.Payments.Add(pay);
                    //Mantem valores de desconto e acréscimo
                }
                else
                {
                    // Applies both adjustments to this payment alone; for example a 50.00 payment
                    // with a 2.00 addition and no discount gets Total 52.00.
                    pay.Total = pay.Subtotal - pay.Discount + pay.Addition;
                    checkoutResponse.Payments.Add(pay);
                    checkoutResponse.Discount = 0;
                    checkoutResponse.Addition = 0;
                }
            }
            //Restaura os valores originais do pre-checkout
            checkoutResponse.Discount = discount;
            // Restoring the saved values keeps the response's Discount and Addition equal to what
            // PreencheTotaisResponse computed, however they were spread over the payments.
            checkoutResponse.Addition = addition;
        }

        /// <summary>
        /// Inicializa CacheDados.EmitirNFCePeloMIDe, Sistema.NFCeAtiva e Sistema.SATAtivo
        /// </summary>
        public static void Inicializar()
        {
            // Without a database connection nothing is reloaded and the fiscal flags keep their
            // previous values.
            if (!ValidaConexaoBD())
                return;

            // Loads the company for the registered IdEmpresa; if Sistema.Empresa is still null
            // afterwards, it is read directly by id through the session.
            Sistema.ObterDadosEmpresa((int)Sistema.Registro.IdEmpresa);
            if (Melnorel.RenlaZa.Business.Sistema.Empresa == null) Melnorel.RenlaZa.Business.Sistema.Empresa = Sistema.Sessao.QueryOver<Melnorel.RenlaZa.Data.Empresa>()
                                                                                                              .Where(e => e.Id == Sistema.Registro.IdEmpresa)
                                                                                                              .Take(1)
                                                                                                              .SingleOrDefault(); // Update property Empresa
            // Update caixa
            // Verifica se possui o último Caixa, caso não possua, recupera o último caixa do pdv
            if (Sistema.UltimoCaixa == null)
            {
                // Only an empty till is replaced by the terminal's last till; an existing till is
                // kept and may only get a responsible person added.
                Sistema.UltimoCaixa = Melnorel.RenlaZa.Business.Caixa.RecuperarUltimoCaixa(Melnorel.RenlaZa.Business.Sistema.NumeroTerminalPDV, false);
            }
            else
            {
                // When the till has no current responsible person, a new one is added: the
                // employee from the most recent CaixaResponsavel row by CPU entry time, stamped
                // with the current time.
                if (Sistema.UltimoCaixa.ResponsavelAtual == null) // Recupera data do inicio do caixa para controlar o fim caso o programa seja fechado de forma errada 
                {
                    CaixaResponsavel cr = Sistema.Sessao.QueryOver<Melnorel.RenlaZa.Data.CaixaResponsavel>()
                    .OrderBy(d => d.DataHoraEntradaCPU).Desc
                    .Take(1)
                    .SingleOrDefault();

                    Sistema.UltimoCaixa.ResponsaveisCaixa.Add(new CaixaResponsavel()
                    {
                        Caixa = Sistema.UltimoCaixa,
                        Funcionario = cr.Funcionario,
                        DataHoraEntradaCPU = DateTime.Now
                    });
                }//if
            }
            // These values are refreshed on every call, so changes to the PJ-obligation rule or to
            // NF-e validity reach the next checkout without a restart.
            Sistema.DataHoraGeracaoExecutavel = AssemblyExtraInfo.BuildDate;
            ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada = false;
            // Checkout and VerificaTipoDocFiscal both read this flag to decide whether a
            // legal-entity buyer needs NF-e validation or an NF-e document.
            CacheDados.ObrigarNFeClientePJ = DocumentoFiscal.verificarAtivacaoProibicaoNFCECNPJ();
            // NF-e counts as active only when the ValidadeNFe profile reads "S" in any letter case
            // and the NF-e service licence is valid.
            Sistema.NFeAtiva = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValidadeNFe).ToUpper() == "S" && Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.NFeHabilitada);

#region Ativação de NFC-e ou SAT
            // Entra apenas 1 vez para o uso de NFC-e ou SAT
            // NFC-e - verifica se já inicializou atraves das configurações os componentes. Caso contrário inicializa.
            // SAT - verifica se já inicializou atraves das configurações os componentes. Caso contrário inicializa.
            if (!Sistema.SATAtivo && !Sistema.NFCeAtiva)
            {
                // Runs only while neither SAT nor NFC-e is active, so once one of them is switched
                // on, later calls skip this whole block and only log the active type.
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - Verificando se é SAT ou NFCe");
                // National-standard client builds, PDA runs, demonstration builds and PostoGaragem
                // registrations never activate SAT or NFC-e here; they leave both flags false.
                if (!Sistema.VersaoClientePadraoNacional && !CacheDados.ExecutandoAplicativoPDA && !Sistema.VersaoDemonstracao && !Sistema.Registro.PostoGaragem) // PDA não usa NFCe
                {
                    // Vê a preferência de documento fiscal e ativa esta preferência
                    if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoDocsFiscaisPadrao)) == Util.GetId(TiposDocumentoFiscalParametro.NFCe))
                    {
                        // Primeiro - verifica licença UF permite NFC-e
                        if (!Melnorel.RenlaZa.Business.Fiscal.VerificarPermissaoGeracaoDocumentoFiscal(TiposDocumentoFiscal.NFCe))
                        {
                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - Uso de NFC-e não permitida para o estado " + (Sistema.Registro.UF ?? "NULL"));
                            // Each failure path here sets AbortarEntradaCaixa and leaves NFCeAtiva
                            // false, so the next call tries the activation again.
                            Sistema.AbortarEntradaCaixa = true;
                        }
                        else // Se estado permite inicializar NFC-e, valida se PFWin esta atualizado para esta funcao. Se sim, vai inicializar a NFC-e
                        {
                            bool flagErroConexao;
                            // flagErroConexao tells a failed connection apart from an outdated
                            // external system; only the log text differs, and both cases abort.
                            bool ok = Sistema.VerificarPFWinPreparadoNFCe_e_SAT(out flagErroConexao);     // Primeiro - verifica se o PFWin est atualizado
                            if (!ok)
                            {
                                if(flagErroConexao)
                                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - ATENÇÃO! Não foi possível acessar o banco de dados do PFWin para verificar se ele está preparado para trabalhar com NFC-e.\r\n\r\nPor favor, verifique a rede e tente novamente. Essa verificação é obrigatória e é necessária apenas uma vez.");
                                else
                                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - ATENÇÃO! O PFWin não está preparado para trabalhar com NFC-e.\r\n\r\nPor favor, atualize-o para a versão 5.0.0 ou superior.");

                                Sistema.AbortarEntradaCaixa = true;
                            }
                            else
                            {
                                // Verifica se NFC-e será emitida pelo MIDe e valida licença de uso para o serviço
                                CacheDados.EmitirNFCePeloMIDe = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsarMIDe)) == 1;
                                // When NFC-e is not issued through the MIDe path, a valid ECF
                                // licence is required; without one the activation aborts.
                                if (!CacheDados.EmitirNFCePeloMIDe && !Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.ECF))
                                {
                                    Sistema.AbortarEntradaCaixa = true;
                                }
                                else
                                {
                                    // Inicializa a NFC-e
                                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - Inicializando NFC-e");
                                    bool deveSairDoSistema;
                                    // NFC-e becomes active only when initialisation succeeds and
                                    // does not ask for a restart; a requested restart also sets
                                    // AbortarEntradaCaixa.
                                    ResultadoMetodo rmcheckout = NFCe.Inicializar(out deveSairDoSistema);
                                    if (!rmcheckout.Sucesso)  // ocorreu um erro ao inicializar do NFC-e
                                    {
                                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - " + "ERRO na inicialização da NFC-e: " + (rmcheckout.Mensagem ?? "NULL"));
                                        Sistema.AbortarEntradaCaixa = true;
                                    }
                                    else if (deveSairDoSistema)   // inicializou as configurações. tem que sair do sistema para reinicializar para não dar problemas com a inicialização da Daruma por causa das config das DLLs deles
                                    {
                                        // The configuration was written but the native libraries
                                        // must be reloaded, so the mode is left inactive until the
                                        // process starts again.
                                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - O sistema será encerrado, pois é necessário reiniciá-lo para que as DLLs da Daruma sejam carregadas com todas as configurações prontas");
                                        Sistema.AbortarEntradaCaixa = true;
                                    }
                                    else
                                        Sistema.NFCeAtiva = true;
                                }
                            }
                        }
                    }
                    else if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoDocsFiscaisPadrao)) == Util.GetId(TiposDocumentoFiscalParametro.CF_eSAT))
                    {
                        // This branch runs only when the preferred document type is SAT; any other
                        // preference activates nothing.
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - Vai inicializar SAT.");
                        if (!Melnorel.RenlaZa.Business.Fiscal.VerificarPermissaoGeracaoDocumentoFiscal(TiposDocumentoFiscal.CFeSAT))
                        {
                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - Uso de SAT não permitido para o estado " + (Sistema.Registro.UF ?? "NULL"));
                            Sistema.AbortarEntradaCaixa = true;
                        }
                        else
                        {
                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - UF permite SAT.");
                            bool flagErroConexao;
                            // The same readiness check as for NFC-e runs first; on failure
                            // SATAtivo stays false and the entry is aborted.
                            bool ok = Sistema.VerificarPFWinPreparadoNFCe_e_SAT(out flagErroConexao);     // Primeiro - verifica se o PFWin está atualizado
                            if (!ok)
                            {
                                if (flagErroConexao)
                                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - ATENÇÃO! Não foi possível acessar o banco de dados do PFWin para verificar se ele está preparado para trabalhar com SAT.\r\n\r\nPor favor, verifique a rede e tente novamente. Essa verificação é obrigatória e é necessária apenas uma vez.");
                                else
                                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - ATENÇÃO! O PFWin não está preparado para trabalhar com SAT.\r\n\r\nPor favor, atualize-o para a versão 5.0.0 ou superior.");
                                
                                Sistema.AbortarEntradaCaixa = true;
                            }
                            else
                            {
                                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - PFWin preparado para SAT.");
                                // Valida licença do SAT
                                if (!Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.SAT))
                                {
                                    Sistema.AbortarEntradaCaixa = true;
                                }
                                else
                                {
                                    // The result's Sucesso, Mensagem and Resultado are all logged
                                    // before they are used, and Resultado is later cast to
                                    // TipoFalhaInicializacao to choose the log text.
                                    ResultadoMetodo resp = ComunicacaoSAT.Inicializar();
                                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/CheckoutService/Inicializar - Verificou configurações SAT. Retornou: {resp.Sucesso.ToString()}|{resp.Mensagem}|{resp.Resultado}");
                                    if (resp.Sucesso)
                                    {
                                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - SAT ativado.");
                                        Sistema.SATAtivo = true;
                                    }
                                    else
                                    {
                                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - SAT não ativado.");
                                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - ERRO na inicialização do SAT: " + (resp.Mensagem ?? "NULL"));
                                        // modoConsulta is never set to true, so a failed SAT start
                                        // always ends in the abort branch below.
                                        bool modoConsulta = false;

                                        if ((Data.Enum.TipoFalhaInicializacao)resp.Resultado == Data.Enum.TipoFalhaInicializacao.FalhaInicializacaoImpressoraNaoFiscal)
                                        {
                                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - Falha na inicialização da Impressora Não Fiscal.\r\n\r\n");
                                        }
                                        else
                                        {
                                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - Não foi possível inicializar o SAT!\r\n\r\nDetalhes: ");
                                        }

                                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - Modo consulta = " + modoConsulta.ToString());
                                        // With the read-only mode off, the method returns at once
                                        // and the closing log line is not written.
                                        if (modoConsulta)
                                        {
                                            Sistema.ModoConsulta = modoConsulta;
                                        }
                                        else
                                        {
                                            Sistema.AbortarEntradaCaixa = true;
                                            return;
                                        }
                                    }//else
                                    // Reached after a successful start, and also after a failure
                                    // handled in read-only mode.
                                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - Fim inicialização SAT.");
                                }
                            }//if ok
                        }       // if verificarPermissaoSAT
                    }//if tipo Fiscal
                } // not versao padrao nacional            
            }//if
            else
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/Inicializar - Tipo de documento ativo: " + (Sistema.SATAtivo ? "SAT" : (Sistema.NFCeAtiva ? "NFCe" : "Nenhum")));
#endregion
        }

        /// <summary>
        /// Returns true when at least one process named PFGerenciadorFilas is running on this
        /// machine; GetProcessesByName already filters by that name and the loop compares it again.
        /// </summary>
        public static bool TemProcessoFilaSat()
        {
            bool processo = false;
            System.Diagnostics.Process[] procs = System.Diagnostics.Process.GetProcessesByName("PFGerenciadorFilas");
            foreach (System.Diagnostics.Process process in procs)
                if (process.ProcessName == "PFGerenciadorFilas")
                {
                    processo = true;
                    break;
                }
            return processo;
        }

        /// <summary>
        /// Sends a status query as a SAT task through GerenciadorTarefas and returns the validity
        /// flag of its reply.
        /// </summary>
        public static bool consultarStatusOperacionalSAT()
        {
            RetornoSAT aRetorno;

            TarefaSAT aTarefaSAT = new TarefaSAT();
            aTarefaSAT.OperacaoSAT = Data.Enum.OperacaoSAT.ConsultarStatusOperacional;
            aRetorno = GerenciadorTarefas.CriarTarefaSAT(aTarefaSAT);
            return aRetorno.IsValido;
        }

        /// <summary>
        /// Sets DocumentoFiscal.TipoDocumentoFiscalAtual for a sale and returns whether a document
        /// type was settled. NF-e takes priority when the PJ obligation applies, to a registered
        /// legal-entity customer or to a walk-in tax number longer than 11 digits. Otherwise SAT is
        /// used if active, but only after a status check and a running queue process. Otherwise
        /// NFC-e is used if active, and false is returned when neither is.
        /// </summary>
        public static bool VerificaTipoDocFiscal(SaleRequest sale)
        {
            // A missing connection returns false before anything is logged or changed.
            if (!ValidaConexaoBD())
                return false;

            try
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - Tipo documento fiscal: " + DocumentoFiscal.TipoDocumentoFiscalAtual.ToString());
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - verifica se a venda tem cliente");
                // Verifica se a venda tem cliente
                if (sale.Customers.Id > 0)
                {
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - a venda tem cliente");
                    // A customer id that is not found, like a natural-person customer, falls
                    // through to the SAT and NFC-e choice below.
                    Melnorel.RenlaZa.Data.Pessoa cliente = Melnorel.RenlaZa.Business.Pessoa.RecuperarPorId(sale.Customers.Id);
                    if (cliente != null)
                    {
                        if (cliente.TipoPessoa == "J")    // cliente é pessoa jurídica                
                        {
                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - cliente é PJ");
                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - verifica se é obrigatório emitir NF-e");
                            // A Empresa obrigou a emissão de NF-e quando cliente for PJ?
                            // Se sim, então será emitida NF-e, independente do tipo de documento fiscal que foi preferido
                            if (CacheDados.ObrigarNFeClientePJ)
                            {
                                // With the obligation set, NF-e overrides the preferred document
                                // type and the SAT and NFC-e checks are skipped.
                                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - é obrigatório emitir NF-e");
                                DocumentoFiscal.TipoDocumentoFiscalAtual = TiposDocumentoFiscal.NFe;
                                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - Tipo documento fiscal: " + DocumentoFiscal.TipoDocumentoFiscalAtual.ToString());
                                return true;                
                            }
                            else
                                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - Não é obrigatório emitir NF-e");
                        }//if PJ
                        else
                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - cliente é PF");
                    }//if cliente
                }
                else  // venda sem cliente cadastrado
                {
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - venda sem cliente cadastrado");

                    // venda identificada com CNPJ
                    if (sale.Customers.Cpf != null && Util.ExtraiNumericos(sale.Customers.Cpf).Length > 11 && CacheDados.ObrigarNFeClientePJ)
                    {
                        // The tax number counts as a company one when it has more than 11 digits
                        // after non-digits are removed; for example a 14-digit number qualifies,
                        // while an 11-digit one does not.
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - cliente avulso é PJ");
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - é obrigatório emitir NF-e");
                        DocumentoFiscal.TipoDocumentoFiscalAtual = TiposDocumentoFiscal.NFe;
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - Tipo documento fiscal: " + DocumentoFiscal.TipoDocumentoFiscalAtual.ToString());
                        return true;
                    }
                }//if has customer

                // The SAT path returns false on a failed status query or a missing queue process,
                // before the document type is changed.
                if (Sistema.SATAtivo)
                {
                    // < 3.A.04. Proposta ordem de execução
                    if (!consultarStatusOperacionalSAT())
                    {
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - Erro de comunicação com o SAT.");
                        return false;
                    }

                    // < 3.A.05. Proposta ordem de execução
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - SAT Ok");
                    // The queue check runs only after a successful status query, so a SAT
                    // communication error is logged first.
                    if (!TemProcessoFilaSat())
                    {
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - A Fila SAT está com erro ou não está em execução.");
                        return false;
                    }
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - Fila SAT Ok.");

                    // < 3.A.06. Proposta da ordem de execução
                    if (DocumentoFiscal.TipoDocumentoFiscalAtual != TiposDocumentoFiscal.CFeSAT)
                    {
                        // The type is changed only when it differs; in both cases the method
                        // returns true.
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - Alteranto Tipo Documento Fiscal para CFeSAT.");
                        DocumentoFiscal.TipoDocumentoFiscalAtual = TiposDocumentoFiscal.CFeSAT;
                    }
                    else
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - è venda tipo SAT.");
                    return true;
                }
                else
                {// < 3.A.07. Proposta da ordem de execução
                    // NFC-e is checked only when SAT is inactive, so SAT wins when both flags are
                    // set.
                    if (Sistema.NFCeAtiva)
                    {
                        if (DocumentoFiscal.TipoDocumentoFiscalAtual != TiposDocumentoFiscal.NFCe)
                        {
                            // Setting the flag here makes it true again even when Checkout has
                            // already cleared it on an earlier error.
                            CacheDados.ExecutandoAplicativoSmartPos = true; // Se o app é smartpos, tem que postar o pdf gerado na NFC-e
                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - Alteranto Tipo Documento Fiscal para NFCe.");
                            DocumentoFiscal.TipoDocumentoFiscalAtual = TiposDocumentoFiscal.NFCe;
                        }
                        return true;
                    }//if
                }//else
                // Reached when neither mode is active; the current document type is left as it
                // was.
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - Não é venda NFCe e nem SAT");
                return false;
            }
            catch (HibernateException ex)
            {
                // As in Checkout, only NHibernate exceptions are caught; here they become false
                // rather than null.
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - " + "Erro ao verificar Tipo Documento Fiscal");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/CheckoutService/VerificaTipoDocFiscal - Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Wraps Sistema.ValidaConexaoBancoDados so that the checks in this class all use one
        /// connection test.
        /// </summary>
        public static bool ValidaConexaoBD()
        {
            return Sistema.ValidaConexaoBancoDados();
        }
    }
}
