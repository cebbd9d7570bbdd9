/*
 * Manages pre-accounts for POS WiFi terminals. It reserves pending fuelings and checkout products
 * as pre-account items and creates the ficha that identifies a saved pre-account. It settles a
 * ficha into a sale, marks the sale's pending fuelings as sold, and cancels or clears a terminal's
 * open pre-account. All reads go through the shared NHibernate session Business.Sistema.Sessao.
 * Writes are batched into DAO.ExecutarComandosTransacionados calls, and several steps read or
 * change the global Business.PDV.VendaAtual. Settlement runs tratarBaixaFichaPreConta, then
 * ProcurarBaixarFichaPreConta, then RegistrarPagamentosPreEfetuadosPreConta for fichas reserved
 * for an external integrator.
 */
using Melnorel.RenlaZa.Business;
using System.Collections.Generic;
using System.Linq;
using Fj = Melnorel.RenlaZa.Data;
using System;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;
using NHibernate.Linq;

namespace Melnorel.RenlaZa.POSWiFi.Business.Services
{
    using Business = Melnorel.RenlaZa.Business;

    /// <summary>
    /// The class declares no fields, so the only state its methods share is the global session,
    /// Business.Sistema and Business.PDV.VendaAtual. AdicionarItemPreConta and
    /// LimparPreContaNaoFinalizada need an instance; the other public methods are static.
    /// </summary>
    public class PreContaService
    {
        /// <summary>
        /// Reserva o abastecimento informado para a preConta informada
        /// </summary>
        /// <param name="preConta">preConta para reservar o abastecimento, caso ela seja informada como null será criada uma nova preConta</param>
        /// <param name="abastecimento">abastecimento para ser reservado</param>
        /// <returns>PreConta se a preConta for informada ele retorna ela mesma, caso contrario ele retorna a preConta criada dentro da função</returns>
        public Fj.PreConta AdicionarItemPreConta(Fj.PreConta preConta, Fj.AbastecimentoPendente abastecimento, int identificacaoTerminal, out string mensagemDeErro, string serial)
        {
            // When NFC-e is active, the global current fiscal document type is switched to NFCe
            // before validation runs, and it stays switched after this method returns.
            if (Business.Sistema.NFCeAtiva) Business.DocumentoFiscal.TipoDocumentoFiscalAtual = Fj.Enum.TiposDocumentoFiscal.NFCe;
            // Callers get an empty string unless validation or an exception supplies error text; a
            // null return together with an empty message means nothing was reported.
            mensagemDeErro = "";

            // This check only chooses which log line to write. The rest of the method reads
            // abastecimento members directly.
            if (abastecimento != null && abastecimento.Id > 0)
            {
                if (preConta != null)
                    Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/AdicionarItemPreConta - Reservando abastecimento {abastecimento.Id} para a preConta ID {preConta.Id}");
                else
                    Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/AdicionarItemPreConta - Criando a preConta e reservar abastecimento {abastecimento.Id}");
            }

            try
            {
                bool existeClienteConveniado = false;
                String cpfClienteConveniado = string.Empty;

                // A conveniado customer counts only when it has a positive Id. Its CPF/CNPJ is
                // passed to the validation sale, and the same flag later decides whether a new
                // pre-account copies the customer's data.
                if (abastecimento.ClienteConveniado != null && abastecimento.ClienteConveniado.Id > 0)
                {
                    cpfClienteConveniado = abastecimento.ClienteConveniado.NumeroCPFCNPJ;
                    existeClienteConveniado = true;
                }

                // vendaValidacao exists only to be passed to validation with origin PreConta and
                // the conveniado document, which is empty when there is no conveniado. It is not
                // saved here.
                Fj.Venda vendaValidacao = new Fj.Venda(Fj.Enum.TiposOrigemVenda.PreConta, cpfClienteConveniado);
                Double valorAbastecimento;
                string NumeroAFV = "";
                string nomeFuncionario = "";

                // Validation also fills the reais value, NumeroAFV and the employee name. Of
                // these, only NumeroAFV is used below.
                bool valido = Operacao.ValidarAbastecimentoSelecionadoPOSTEF(identificacaoTerminal, abastecimento, vendaValidacao, serial, out valorAbastecimento, out NumeroAFV, out nomeFuncionario);

                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/AdicionarItemPreConta - Criar PreConta: {valido}");

                // In the POS WiFi application, any non-empty NumeroAFV from validation is treated
                // as error text. The method returns null before anything is written, even when
                // valido is true.
                if (Fj.CacheDados.ExecutandoAplicativoPOSWiFi && !Util.IsNullOrEmpty(NumeroAFV))
                {
                    mensagemDeErro = NumeroAFV;
                    return null;
                }

                if (valido)
                {
                    // A new pre-account starts as Iniciada, with POS_WiFi as its integrator and
                    // the current local time as its start.
                    if (preConta == null)
                    {
                        Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/AdicionarItemPreConta - Criando a preConta");

                        preConta = new Fj.PreConta();
                        preConta.IntegradorPreConta = Fj.Enum.IntegradoresPreConta.POS_WiFi;
                        preConta.DataHoraInicioOperacaoCPU = DateTime.Now;
                        preConta.Situacao = Fj.Enum.SituacoesVenda.Iniciada;

                        if (existeClienteConveniado)
                        {
                            // The name falls back to NomeFantasia when Nome is null. A null
                            // CPF/CNPJ becomes an empty string, and that value is then used to
                            // look up the registered Cliente.
                            preConta.NomeConsumidor = abastecimento.ClienteConveniado.Nome != null ? abastecimento.ClienteConveniado.Nome : abastecimento.ClienteConveniado.NomeFantasia;
                            preConta.Endereco_Consumidor = Melnorel.RenlaZa.Business.Pessoa.DefinirDescricaoEndereco(abastecimento.ClienteConveniado.EnderecoPrincipal, true);
                            preConta.CPF_CNPJ_Consumidor = abastecimento.ClienteConveniado.NumeroCPFCNPJ != null ? abastecimento.ClienteConveniado.NumeroCPFCNPJ : String.Empty;
                            preConta.Cliente = Melnorel.RenlaZa.Business.Cliente.RecuperarPorCPF_CNPJ(preConta.CPF_CNPJ_Consumidor);
                        }

                        if (abastecimento.Funcionario != null && abastecimento.Funcionario.Id > 0)
                        {
                            preConta.FuncionarioResponsavel = abastecimento.Funcionario;
                        }
                    }

                    Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/AdicionarItemPreConta - Criando item pre conta");

                    Fj.ItemPreConta itemPreConta = new Fj.ItemPreConta();
                    itemPreConta.IntegradorPreConta = Fj.Enum.IntegradoresPreConta.POS_WiFi;
                    // The item number is one more than the current item count, cancelled items
                    // included. With 2 existing items, the new item is number 3.
                    itemPreConta.NumeroItem = (short)(preConta.Itens.Count + 1);
                    // Quantity is derived from the fueling's ValorTotal and PrecoUnitario through
                    // the PDV truncation helper. The item's total, however, comes from
                    // ValorTotalRecalculado rather than from ValorTotal.
                    itemPreConta.Quantidade = Melnorel.RenlaZa.Business.PDV.CalcularQuantidadeUsandoTruncamentoValores(abastecimento.ValorTotal, abastecimento.PrecoUnitario);
                    itemPreConta.PrecoUnitario = abastecimento.PrecoUnitario;
                    itemPreConta.ValorTotal = abastecimento.ValorTotalRecalculado;
                    itemPreConta.Situacao = Fj.Enum.SituacoesItemVenda.Normal;

                    if (abastecimento != null)
                        Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/AdicionarItemPreConta - ItemPreConta Abs Pendente: {abastecimento.Id}");
                    else
                        Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/AdicionarItemPreConta - Abastecimento nulo");

                    // Combustivel takes precedence over Produto. The pending fueling is linked to
                    // the item only when one of the two has a positive Id, so an item with neither
                    // keeps no AbastecimentoPendente reference.
                    if (abastecimento.Combustivel != null && abastecimento.Combustivel.Id > 0)
                    {
                        itemPreConta.Combustivel = abastecimento.Combustivel;
                        itemPreConta.AbastecimentoPendente = abastecimento;
                    }
                    else if (abastecimento.Produto != null && abastecimento.Produto.Id > 0)
                    {
                        itemPreConta.Produto = abastecimento.Produto;
                        itemPreConta.AbastecimentoPendente = abastecimento;
                    }

                    itemPreConta.Bico = abastecimento.Bico;

                    if (abastecimento.Funcionario != null)
                    {
                        itemPreConta.Atendente = abastecimento.Funcionario;
                    }

                    // The item points back to the pre-account before it is added to the Itens
                    // collection, so both sides of the relation are set before saving.
                    itemPreConta.PreConta = preConta;
                    itemPreConta.NumeroTerminal = (short)identificacaoTerminal;
                    // The terminal number goes through a short cast, the same as NumeroTerminal on
                    // the item, and is stored on the pre-account as well as the item.
                    preConta.IdSmartPos = (int)(short)identificacaoTerminal;
                    preConta.Itens.Add(itemPreConta);

                    if (!Util.IsNullOrEmpty(preConta.Itens))
                    {
                        // The net total sums only items in Normal situation, rounded to 2
                        // decimals. For example, items of 49.999 and 30.0 give 80.00, and a
                        // cancelled item adds nothing.
                        preConta.ValorTotalLiquido = Math.Round(preConta.Itens.Where(i => i.Situacao == Fj.Enum.SituacoesItemVenda.Normal).Sum(p => p.ValorTotal), 2);
                    }

                    List<Fj.ComandoBD> comandosTransacionados = new List<Fj.ComandoBD>();
                    // The batch clears the session first: a pre-account already saved is updated, a new one saved.
                    comandosTransacionados.Add(new Fj.ComandoBD(preConta, preConta.Id > 0 ? Fj.TipoComandoBD.Atualizar : Fj.TipoComandoBD.Salvar));
                    // The item is always a new record, so it is saved and never updated. Both
                    // commands run in one transaction, so the pre-account total and its new item
                    // are written together.
                    comandosTransacionados.Add(new Fj.ComandoBD(itemPreConta, Fj.TipoComandoBD.Salvar));

                    Melnorel.RenlaZa.Business.DAO.ExecutarComandosTransacionados(comandosTransacionados);
                }

                // The global POS WiFi terminal number is taken from the fueling's NumeroPDV on
                // every non-exception path, including when validation failed.
                Business.Sistema.NumeroTerminalPOSWiFi = (int)abastecimento.NumeroPDV;

                return preConta;
            }
            catch (Exception ex)
            {
                // Any exception returns null, with its message in mensagemDeErro, so callers learn
                // of failures only through that message.
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/AdicionarItemPreConta - Exception ao reservar abastecimento");
                mensagemDeErro = ex.Message;
                Fj.CacheDados.gravaLogSmartPos(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Copies customer, cashier, pre-account links and sale data into vendaAtual and saves it.
        /// Unlike the other methods, it logs and rethrows exceptions.
        /// </summary>
        public static void PreencherVendaAtual(SaleRequest sale, Fj.Venda vendaAtual, Fj.PreConta preConta)
        {
            Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/PreencherVendaAtual - Preenchendo a venda Atual.");

            try
            {
                vendaAtual.Iniciada = true;

                // A positive customer Id loads a registered Cliente and vehicle data. Otherwise
                // the sale uses a ClienteAvulso when ExtraInfo gives a positive id, or else just
                // the CPF.
                if (sale.Customers != null)
                {
                    if (sale.Customers.Id > 0)
                    {
                        vendaAtual.Cliente = Business.Cliente.RecuperarPorId(sale.Customers.Id, true);

                        if (sale.Customers.Plate != null)
                            vendaAtual.PlacaVeiculo = sale.Customers.Plate;

                        if (sale.Customers.Mileage > 0)
                            vendaAtual.Kilometragem = sale.Customers.Mileage;

                        if (sale.Customers.Driver != null)
                            vendaAtual.Motorista = sale.Customers.Driver;

                        Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/PreencherVendaAtual - Assinatura do cliente: " + (sale.Customers.Signature != null ? "Presente" : "Ausente"));
                    }
                    else
                    {
                        if (sale.Customers.ExtraInfo != null && sale.Customers.ExtraInfo.ClienteAvulsoID > 0)
                            vendaAtual.ClienteAvulso = Business.ClienteAvulso.RecuperarPorID(sale.Customers.ExtraInfo.ClienteAvulsoID);
                        else
                            vendaAtual.CPF_CNPJ_Consumidor = sale.Customers?.Cpf;
                    }
                }

                // The cash register comes from the last caixa of the current PDV, whose Id is cast
                // to short.
                vendaAtual.Caixa = Business.Caixa.RecuperarUltimoCaixa((short)Business.Sistema.PDV.Id, false);
                vendaAtual.IdVendaSmart = preConta.IdVendaSmart;
                vendaAtual.FuncionarioAtendente = preConta.FuncionarioResponsavel;
                // A new Guid is generated on every call, so repeated calls on the same sale
                // replace its Guid.
                vendaAtual.Guid = Guid.NewGuid();
                vendaAtual.ValorTotalLiquido = sale.Total;
                vendaAtual.NomeConsumidor = sale.Customers?.Name;
                vendaAtual.Endereco_Consumidor = sale.Customers?.Address;
                // These assignments run after the customer branch, so they set the final plate,
                // mileage and driver. Without customers, mileage becomes 0. The driver is cut to
                // 20 characters by SubstringEx.
                vendaAtual.PlacaVeiculo = sale.Customers?.Plate;
                vendaAtual.Kilometragem = sale.Customers?.Mileage ?? 0;
                vendaAtual.Motorista = sale.Customers != null ? Util.SubstringEx(sale.Customers.Driver, 20) : null;
                vendaAtual.DataHoraInicioOperacaoCPU = DateTime.Now;
                vendaAtual.DataHoraInicioOperacaoECF = DateTime.Now;
                vendaAtual.IdFichaPreConta = preConta.IdFichaPreConta;
                vendaAtual.IdSmartPos = preConta.IdSmartPos;

                vendaAtual.assinaturaClienteSmartPos = sale.Customers?.Signature;
                vendaAtual.IndicadorPresenca = Fj.Enum.IndicadorPresenca.Presente;
                vendaAtual.DataMovimentoECF = DateTime.Now;

                vendaAtual.CustomTefReceipts = sale.CustomTefReceipts;

                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/PreencherVendaAtual - Venda atual preenchida");

                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/PreencherVendaAtual - Salvando venda Atual");

                // The sale is saved only after all fields are set; any failure here reaches the
                // catch below and is rethrown after logging.
                Business.Venda.Salvar(vendaAtual);

                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/PreencherVendaAtual - Venda Atual salva");
            }
            catch (Exception ex)
            {
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/PreencherVendaAtual - Erro ao preencher a venda Atual.");
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/PreencherVendaAtual - Exception: " + ex.Message);
                throw;
            }

            return;
        }

        /// <summary>
        /// Returns the pre-account's existing ficha when one matches IdFichaPreConta. Otherwise it
        /// creates one, stores it and returns it. Returns null with a fixed message on any
        /// exception.
        /// </summary>
        public static Fj.FichaPreConta CriarFichaPreConta(SaleRequest sale, Fj.PreConta preConta, out string mensagemErro)
        {
            Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/VendaService/CriarFichaPreConta - Criando a ficha da preConta.");
            mensagemErro = "";

            try
            {
                // The lookup uses the Id stored on the pre-account. When that Id is 0 or unknown,
                // no ficha is found and a new one is created.
                Fj.FichaPreConta ficha = Business.Sistema.Sessao.QueryOver<Fj.FichaPreConta>()
                    .Where(x => x.Id == preConta.IdFichaPreConta).Take(1).SingleOrDefault();

                if (ficha == null)
                {
                    ficha = new Fj.FichaPreConta();
                    // The ficha Id is derived from the pre-account Id, so the pre-account must
                    // already be saved. For example, pre-account 57 gives ficha 100000057, and an
                    // unsaved pre-account with Id 0 gives 100000000.
                    ficha.Id = 100000000 + preConta.Id;
                    ficha.Ativa = true;
                    ficha.ReservadaParaIntegradorExterno = true;
                    ficha.Situacao = Fj.Enum.SituacoesFichaPreConta.Normal;
                    ficha.PreConta = preConta;
                    // The derived Id is written back to the pre-account so later calls, and
                    // LimparPreContaNaoFinalizada, find this ficha.
                    preConta.IdFichaPreConta = ficha.Id;

                    Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/CriarFichaPreConta - Os dados da ficha foram preenchidos.");

                    List<Fj.ComandoBD> comandosTransacionados = new List<Fj.ComandoBD>();
                    // The ficha insert and the pre-account update holding its Id run in one
                    // transaction, so the link is stored with the ficha.
                    comandosTransacionados.Add(new Fj.ComandoBD(ficha, Fj.TipoComandoBD.Inserir));
                    comandosTransacionados.Add(new Fj.ComandoBD(preConta, Fj.TipoComandoBD.Atualizar));
                    Melnorel.RenlaZa.Business.DAO.ExecutarComandosTransacionados(comandosTransacionados);

                    Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/CriarFichaPreConta - A ficha referente a preConta " + preConta.Id + " foi criada.");
                }

                return ficha;
            }
            catch (Exception ex)
            {
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/CriarFichaPreConta - Erro ao criar a ficha da preConta");
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/CriarFichaPreConta - Exception: " + ex.Message);
                mensagemErro = "Erro ao criar a ficha da preConta";
                return null;
            }
        }

        /// <summary>
        /// Processa a ficha informada retornando a situação da ficha processada
        /// </summary>
        /// <param name="codigoFicha">código da ficha</param>
        /// <param name="consultaPorNumero">se o código da ficha será processado baseado no numero da ficha</param>
        /// <param name="mensagemErro">mensagem de erro caso ocorra algum erro durante o processamento da ficha</param>
        /// <param name="erroValidarEntidadeItemVenda">flag utilizada para identificar o erro se é em criar a venda ou em baixar a ficha</param>
        /// <returns>ficha processada ou null em caso de erro</returns>
        public static Fj.FichaPreConta tratarBaixaFichaPreConta(string codigoFicha, bool consultaPorNumero, out string mensagemErro, out bool erroValidarEntidadeItemVenda)
        {
            // Returns the settled ficha only on full success. Every failure returns null, with the
            // reason in mensagemErro or the erroValidarEntidadeItemVenda flag.
            Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/tratarBaixaFichaPreConta - Iniciando o tratamento da baixa da ficha.");
            mensagemErro = "";

            try
            {
                //garante que o código da ficha esteja no formato correto caso seja uma consulta por número da ficha
                if (consultaPorNumero && !codigoFicha.StartsWith("/"))
                    codigoFicha = "/" + codigoFicha;

                Fj.FichaPreConta ficha = null;
                bool retornarSituacaoFicha;
                Fj.Enum.SituacoesFichaPreConta situacaoAnteriorFicha;

                // All real work happens in ProcurarBaixarFichaPreConta. This method only reacts to
                // its outputs, in the order checked below.
                ProcurarBaixarFichaPreConta(codigoFicha, consultaPorNumero, out ficha, out retornarSituacaoFicha, out situacaoAnteriorFicha, out mensagemErro, out erroValidarEntidadeItemVenda);

                // An item validation error takes priority over the message check. The current sale
                // is put back to Iniciada and saved, so it can be retried, and null is returned.
                if (erroValidarEntidadeItemVenda)
                {
                    Fj.Venda vendaAtualTmp = Business.PDV.VendaAtual;
                    if (vendaAtualTmp != null)
                    {
                        vendaAtualTmp.Situacao = Fj.Enum.SituacoesVenda.Iniciada;
                        List<Fj.ComandoBD> comandosTransacionados = new List<Fj.ComandoBD>();
                        comandosTransacionados.Add(new Fj.ComandoBD(vendaAtualTmp, Fj.TipoComandoBD.Atualizar));
                        Melnorel.RenlaZa.Business.DAO.ExecutarComandosTransacionados(comandosTransacionados);
                    }

                    return null;
                }

                // Any other error text, such as a missing ficha or a ficha without consumption,
                // returns null without touching the current sale.
                if (!Util.IsNullOrEmpty(mensagemErro))
                {
                    return null;
                }

                // The ficha's previous situation is restored only when the settlement step asked
                // for it, which happens after a sale was effected without an item validation
                // error.
                if (ficha != null && retornarSituacaoFicha)
                    Melnorel.RenlaZa.Business.PreConta.RetornarSituacaoFicha(ficha, situacaoAnteriorFicha);

                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/tratarBaixaFichaPreConta - Retornando a ficha");

                return ficha;
            }
            catch (Exception ex)
            {
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/tratarBaixaFichaPreConta - Erro ao tratar a baixa da ficha.");
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/tratarBaixaFichaPreConta - Exception: " + ex.Message);

                // Out parameters must be assigned on every return path, and an exception may occur
                // before the inner call has set this flag, so it is set here.
                erroValidarEntidadeItemVenda = false;
                mensagemErro = "Falha na realização da venda. Por favor cancele a venda e tente novamente.";
                return null;
            }
        }

        /// <summary>
        /// Processa a ficha informada retornando a situação da ficha e a flag para retornar a situação da ficha
        /// </summary>
        /// <param name="codigo">código da ficha</param>
        /// <param name="consultaPorNumero">se o código da ficha será processado baseado no numero da ficha</param>
        /// <param name="ficha">ficha processada</param>
        /// <param name="retornarSituacaoFicha">flag para avisar se o valor retornado na variável situacaoPreConta deve ou não deve ser retornado no método tratarBaixaFichaPreConta</param>
        /// <param name="situacaoAnteriorFicha">situação da ficha (FichaPreConta) encontrada</param>
        /// <param name="mensagemErro">mensagem de erro caso ocorra algum erro durante o processamento da ficha</param>
        private static void ProcurarBaixarFichaPreConta(string codigo, bool consultaPorNumero, out Fj.FichaPreConta ficha, out bool retornarSituacaoFicha, out Fj.Enum.SituacoesFichaPreConta situacaoAnteriorFicha, out string mensagemErro, out bool erroValidarEntidadeItemVenda)
        {
            // Every out value is set to a default before any work, so each early return below
            // leaves consistent outputs.
            erroValidarEntidadeItemVenda = false;

            Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/ProcurarBaixarFichaPreConta - Iniciando a baixa da ficha");

            mensagemErro = "";
            situacaoAnteriorFicha = new Fj.Enum.SituacoesFichaPreConta();
            ficha = null;
            retornarSituacaoFicha = false;
            string descricaoFicha;
            string mensagemErroBD = null;

            Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/ProcurarBaixarFichaPreConta - Iniciando a baixa da ficha.");

            try
            {
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/ProcurarBaixarFichaPreConta - Recuperando a ficha da PreConta");

                // In the national standard client version, a current sale that already has settled
                // fichas refuses another one. Only one pre-account can be settled per sale.
                if ( Business.Sistema.VersaoClientePadraoNacional && Business.PDV.VendaAtual != null && !Util.IsNullOrEmpty(Business.PDV.VendaAtual.FichasBaixadasNestaVenda) )
                {
                    ficha = null;
                    retornarSituacaoFicha = false;
                    situacaoAnteriorFicha = new Fj.Enum.SituacoesFichaPreConta();
                    mensagemErro = "Não é permitido baixar mais de uma pré-conta na mesma venda.";
                    return;
                }

                // The helper returns both the ficha and its situation before this settlement. A
                // null ficha is reported as "Não existe ficha".
                ficha = Melnorel.RenlaZa.Business.FichaPreConta.RecuperarValidarFicha(codigo, consultaPorNumero, out situacaoAnteriorFicha);
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/ProcurarBaixarFichaPreConta - Ficha {codigo} recuperada");

                if (ficha == null)
                {
                    retornarSituacaoFicha = false;
                    mensagemErro = "Não existe ficha";
                    return;
                }

                descricaoFicha = String.Format("Ficha {0}", ficha.Id);

                if (ficha.PreConta != null && !Util.IsNullOrTrimEmpty(ficha.PreConta.Observacao))
                    Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/ProcurarBaixarFichaPreConta - Observação da preConta: " + ficha.PreConta.Observacao);
                    
                // Settlement proceeds only for a ficha that was Normal and whose pre-account has
                // at least one item. Any other case releases the ficha with a "Ficha sem consumo"
                // message.
                if (situacaoAnteriorFicha == Fj.Enum.SituacoesFichaPreConta.Normal && ficha.PreConta != null && !Util.IsNullOrEmpty(ficha.PreConta.Itens))
                {
                    Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/ProcurarBaixarFichaPreConta - Atribuindo dados preConta integrador externo");
                    // External-integrator data is copied into the sale only for fichas reserved
                    // for an external integrator, such as those made by CriarFichaPreConta.
                    if (ficha.ReservadaParaIntegradorExterno)
                        Melnorel.RenlaZa.Business.PDV.AtribuirDadosPreContaIntegradorExterno(ficha);

                    Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/ProcurarBaixarFichaPreConta - Efetivando a venda");

                    try
                    {
                        // On success the effected sale is looked up by the pre-account's
                        // IdVendaSmart, and the highest Id wins when several share it.
                        if (Melnorel.RenlaZa.Business.FinalizarOperacao.EfetivarVendaPreConta(ficha, out mensagemErroBD, out erroValidarEntidadeItemVenda))
                        {
                            String idVendaSmart = ficha.PreConta.IdVendaSmart;

                            Fj.Venda novaVenda = Business.Sistema.Sessao.QueryOver<Fj.Venda>().Where(v => v.IdVendaSmart == idVendaSmart).OrderBy(v => v.Id).Desc.Take(1).SingleOrDefault();

                            if (novaVenda != null)
                            {
                                // Filtra os itens da nova venda que são bicos e que não tem (estão sem) AbastecimentoAutomacao
                                int[] idsBicoInt = novaVenda.Itens.Where(x => x.Bico != null && x.AbastecimentoAutomacao == null).Select(x => x.Bico.Id).ToArray();

                                // Only nozzles on items without AbastecimentoAutomacao are used to
                                // load the UltimoEncerranteBico rows. If none are loaded, the
                                // meter update is skipped and logged.
                                if ((idsBicoInt != null) && (idsBicoInt.Length > 0))
                                {
                                    // Verifica se os bicos da nova venda (que não tem AbastecimentoAutomacao) existem na lista de UltimoEncerranteBico 
                                    IList<Melnorel.RenlaZa.Data.UltimoEncerranteBico> ultimosEncerrantes = Business.Sistema.Sessao.QueryOver<Fj.UltimoEncerranteBico>().Where(x => x.Bico != null).WhereRestrictionOn(x => x.Bico.Id).IsIn(idsBicoInt).List();
                                    if ((ultimosEncerrantes != null) && (ultimosEncerrantes.Count > 0))
                                    {
                                        // Trata a lista dos bicos da venda para atualizar o último encerrante deles na tabela UltimoEncerranteBico e 
                                        // cria os itens da lista 'EncerranteAbastecimentoSemAutomacao'
                                        List<Fj.ComandoBD> comandosBD = new List<Fj.ComandoBD>();
                                        // The loop visits every item with a nozzle, so any item
                                        // whose nozzle has a loaded row adds its quantity. The row
                                        // is removed and then re-added, so a second item on the
                                        // same nozzle finds the already raised value.
                                        foreach (var item in novaVenda.Itens.Where(x => x.Bico != null).ToList())
                                        {
                                            // Apenas os itens que tem bico na lista de UltimoEncerranteBico são atualizados
                                            var ultimoEncerrante = ultimosEncerrantes.Where(x => x.Bico != null && x.Bico.Id == item.Bico.Id).Take(1).SingleOrDefault();
                                            if (ultimoEncerrante != null)
                                            {
                                                // Tira da lista de ultimoEncerrantes usados neste loop
                                                ultimosEncerrantes.Remove(ultimoEncerrante);

                                                // Cria os itens da lista 'EncerranteAbastecimentoSemAutomacao'
                                                Fj.EncerranteAbastecimentoSemAutomacao encerranteAbastecimentoSemAutomacao = new Fj.EncerranteAbastecimentoSemAutomacao();
                                                // The new reading is the last reading plus the
                                                // item's quantity. A row at 1000.5 with a 20-litre
                                                // item becomes 1020.5, and a further 10-litre item
                                                // on that nozzle makes it 1030.5.
                                                encerranteAbastecimentoSemAutomacao.EncerranteFinal = ultimoEncerrante.UltimoEncerrante + item.Quantidade;
                                                encerranteAbastecimentoSemAutomacao.ItemVenda = item;

                                                // Atualiza o valor do último encerrante
                                                ultimoEncerrante.UltimoEncerrante = encerranteAbastecimentoSemAutomacao.EncerranteFinal;

                                                // Insere o comando a ser executado na session
                                                comandosBD.Add(new Fj.ComandoBD
                                                {
                                                    Objeto = encerranteAbastecimentoSemAutomacao,
                                                    TipoComando = Fj.TipoComandoBD.Salvar
                                                });

                                                // Inclui novamente o ultimoEncerrante com os dados atualizados
                                                ultimosEncerrantes.Add(ultimoEncerrante);
                                            }
                                        }

                                        // Para cada ultimoEncerranteBico faltando (que não achou bico na nova venda), atualiza o ultimo encerrante dele igual a ele
                                        foreach (var item in ultimosEncerrantes)
                                            comandosBD.Add(new Fj.ComandoBD { Objeto = item, TipoComando = Fj.TipoComandoBD.Atualizar });

                                        // Executa os comandos salvos nesta sessão
                                        if (comandosBD.Count > 0)
                                        {
                                            Melnorel.RenlaZa.Business.DAO.ExecutarComandosTransacionados(comandosBD);
                                        }
                                    }
                                    else
                                    {
                                        Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/ProcurarBaixarFichaPreConta - Não foi possível localizar os bicos dos abastecimentos manuais");
                                    }
                                }
                                else
                                {
                                    Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/ProcurarBaixarFichaPreConta - A venda não possui abastecimentos manuais");
                                }
                            }

                            // Prepaid payments are replayed into the current sale only for
                            // externally reserved fichas whose pre-account has a payment
                            // collection.
                            if (ficha.ReservadaParaIntegradorExterno)
                            {
                                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/ProcurarBaixarFichaPreConta - Registrando os pagamentos Pre Efetuados");
                                if (ficha.PreConta.Pagamentos != null)
                                    RegistrarPagamentosPreEfetuadosPreConta(ficha.PreConta.Pagamentos.ToList());
                            }
                        }
                        else
                        {
                            Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/ProcurarBaixarFichaPreConta - Não foi possível efetivar a venda");
                        }

                        // The flag comes from EfetivarVendaPreConta whether or not it returned
                        // true. On error, the ficha is set to Processando and saved, and its
                        // earlier situation is not restored.
                        if (erroValidarEntidadeItemVenda)
                        {
                            mensagemErro = mensagemErroBD;
                            ficha.Situacao = Fj.Enum.SituacoesFichaPreConta.Processando;
                            List<Fj.ComandoBD> comandosTransacionados = new List<Fj.ComandoBD>();
                            comandosTransacionados.Add(new Fj.ComandoBD(ficha, Fj.TipoComandoBD.Atualizar));
                            Melnorel.RenlaZa.Business.DAO.ExecutarComandosTransacionados(comandosTransacionados);

                            mensagemErro = mensagemErroBD;
                            Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/ProcurarBaixarFichaPreConta - Erro ao efetivar a venda da preConta -> {mensagemErroBD}");
                            retornarSituacaoFicha = false;
                        }
                        else
                        {
                            // Asking the caller to restore the previous situation happens only on
                            // this path, after effecting ran with no item validation error.
                            retornarSituacaoFicha = true;
                            Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/ProcurarBaixarFichaPreConta - Retornando a situação da ficha: {retornarSituacaoFicha}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from effecting, the meter update or the payment replay end
                        // here with a generic message. retornarSituacaoFicha keeps the value it
                        // had, which is false unless it was already set above.
                        Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/ProcurarBaixarFichaPreConta - Erro ao efetivar a venda");
                        Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/ProcurarBaixarFichaPreConta - Exception: {ex.Message}");
                        mensagemErro = "Falha na realização da venda. Por favor cancele a venda e tente novamente.";
                    }
                }
                else
                {
                    // Fichas that are not Normal or have no items are released through
                    // LiberarFicha. The message is prefixed with the ficha Id, for example "Ficha
                    // 100000057".
                    Melnorel.RenlaZa.Business.PreConta.LiberarFicha(ficha);
                    mensagemErro = descricaoFicha + "\r\n\r\nFicha sem consumo";
                    retornarSituacaoFicha = false;
                }
            }
            catch (Exception ex)
            {
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/ProcurarBaixarFichaPreConta - Erro ao baixar ficha");
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/ProcurarBaixarFichaPreConta - Exception: {ex.Message}");
                mensagemErro = "Falha na realização da venda. Por favor cancele a venda e tente novamente.";
                retornarSituacaoFicha = false;
            }
        }

        /// <summary>
        /// Registra os registros de pagamentos na venda atual
        /// </summary>
        /// <param name="pagamentosPreEfetuados">lista de pagamentos já efetuados</param>
        private static void RegistrarPagamentosPreEfetuadosPreConta(List<Fj.Pagamento> pagamentosPreEfetuados)
        {
            // Adds each prepaid payment to Business.PDV.VendaAtual, then finalizes that sale and
            // marks it Concluida or Erro by the finalize result.
            Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/RegistrarPagamentosPreEfetuadosPreConta - Iniciando o registro dos pagamentos pre efetuados");
            foreach (Fj.Pagamento pagamentoPreEfetuado in pagamentosPreEfetuados)
            {
                if (pagamentoPreEfetuado.DetalhePgtoCartao != null)
                {
                    // Before reuse, the card detail's Id is reset to 0, so it is handed to the new
                    // payment without the key it had on the pre-account payment.
                    pagamentoPreEfetuado.DetalhePgtoCartao.Id = 0;
                    Business.Pagamento.AdicionarPagamento(Business.PDV.VendaAtual, pagamentoPreEfetuado.FormaPagamento, null, pagamentoPreEfetuado.Valor, null, pagamentoPreEfetuado.DetalhePgtoCartao, null, null);
                }
                else
                    Business.Pagamento.AdicionarPagamento(Business.PDV.VendaAtual, pagamentoPreEfetuado.FormaPagamento, null, pagamentoPreEfetuado.Valor, null, null, null, null);
            }

            Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/RegistrarPagamentosPreEfetuadosPreConta - Pagamentos adicionados");

            bool ecfEmitida = false;
            bool ecfEmEmissao = false;
            bool ecfRealizouFinalizacaoVenda = false;

            try
            {
                // The three ecf flags start false and are passed by reference; their values after
                // the call are not used here. The final argument is passed as false.
                if (Melnorel.RenlaZa.Business.FinalizarOperacao.SmartPos(Melnorel.RenlaZa.Business.PDV.VendaAtual, ref ecfEmitida, ref ecfEmEmissao, ref ecfRealizouFinalizacaoVenda, false))
                {
                    Business.PDV.VendaAtual.Situacao = Fj.Enum.SituacoesVenda.Concluida;
                }
                else
                {
                    Business.PDV.VendaAtual.Situacao = Fj.Enum.SituacoesVenda.Erro;
                }

                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/RegistrarPagamentosPreEfetuadosPreConta - Operação Finalizada");
            }
            catch (Exception ex)
            {
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/RegistrarPagamentosPreEfetuadosPreConta - Erro ao Finalizar Operação");
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/RegistrarPagamentosPreEfetuadosPreConta - Exception: " + ex.Message);
                // Finalize exceptions are rethrown, so the caller's catch in
                // ProcurarBaixarFichaPreConta turns them into the generic failure message.
                throw;
            }
        }

        /// <summary>
        /// Atualiza o abastecimento pendente informado
        /// </summary>
        /// <param name="preConta">preConta vinculada ao abastecimento</param>
        /// <param name="venda">venda vinculada ao abastecimento</param>
        public static void AtualizaAbastecimentoPendente(Fj.PreConta preConta, Fj.Venda venda)
        {
            // Marks the pre-account's pending fuelings as EfetivadoEmVenda with the sale's Id.
            // Errors are only logged, so callers are never told that the update failed.
            Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/AtualizaAbastecimentoPendente - Atualizando os abastecimentos pendentes.");

            try
            {
                if (preConta == null || (preConta != null && preConta.Itens == null))
                {
                    Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/AtualizaAbastecimentoPendente - Pre Conta e ou Itens da Pre Conta são nulos, atualização dos abastecimentos pendentes abortada");
                    return;
                }

                List<Fj.ComandoBD> comandosTransacionados = new List<Fj.ComandoBD>();

                // Ids are taken from the items' pending fueling references. The records themselves
                // are then reloaded through the session in one IN query, so the updates run on
                // freshly loaded entities.
                int[] idsAbastecimento = preConta.Itens.Where(x => x.AbastecimentoPendente != null).Select(x => x.AbastecimentoPendente).ToList().Select(x => x.Id).ToArray();

                if (idsAbastecimento != null && idsAbastecimento.Length > 0)
                {
                    IList<Melnorel.RenlaZa.Data.AbastecimentoPendente> listaAbastecimentosPendentes = Business.Sistema.Sessao.QueryOver<Melnorel.RenlaZa.Data.AbastecimentoPendente>().WhereRestrictionOn(x => x.Id).IsIn(idsAbastecimento).List();

                    if (listaAbastecimentosPendentes != null)
                    {
                        foreach (var item in preConta.Itens)
                        {
                            if (item.AbastecimentoPendente != null)
                            {
                                // The IN query returns at most one record per Id, so
                                // SingleOrDefault finds the match or null. A fueling that was not
                                // found is skipped without an update.
                                Melnorel.RenlaZa.Data.AbastecimentoPendente abastecimento = listaAbastecimentosPendentes.Where(x => x.Id == item.AbastecimentoPendente.Id).SingleOrDefault();
                                if (abastecimento != null)
                                {
                                    // The sale must already have its Id, because it is copied
                                    // here. A sale with Id 0 would link every fueling to 0.
                                    abastecimento.IdVenda = venda.Id;
                                    abastecimento.Situacao = Fj.Enum.SituacoesAbastecimentoPendente.EfetivadoEmVenda;

                                    comandosTransacionados.Add(new Fj.ComandoBD(abastecimento, Fj.TipoComandoBD.Atualizar));
                                }
                            }
                        }
                    }
                    else
                    {
                        Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/AtualizaAbastecimentoPendente - Não foi possível recuperar os abastecimentos pendentes para atualizá-los");
                    }

                    if (comandosTransacionados.Count > 0)
                    {
                        Melnorel.RenlaZa.Business.DAO.ExecutarComandosTransacionados(comandosTransacionados);
                        Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/AtualizaAbastecimentoPendente - Abastecimentos pendentes atualizados.");
                    }
                }
                else
                {
                    //teste para verificar se não há informações referente ao abastecimento pendente
                    Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/VendaService/FinalizarOperacao/AtualizaAbastecimentosPendente - Não retornou os ids dos abastecimentos pendentes para prosseguir na atualização dos mesmos");
                }
            }
            catch (Exception ex)
            {
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/AtualizaAbastecimentoPendente - Erro ao atualizar os abastecimentos pendentes.");
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/AtualizaAbastecimentoPendente - Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks one of the pre-account's items by the ids given and applies the net surcharge or
        /// discount to it. clienteId and funcionarioId are not read.
        /// </summary>
        public static void ValidaDescontoAcrescimoItensPreConta(Fj.PreConta preConta, int produtoId, int abastecimentoId, int bicoId, int clienteId, int funcionarioId, double acrescimo, double desconto)
        {
            Fj.ItemPreConta itemPreConta = null;

            try
            {
                // The branches are tried in order: fueling without product, then nozzle, then
                // product without fueling. For example, abastecimentoId 5, produtoId 3 and bicoId
                // 0 match no branch, so nothing changes.
                if (abastecimentoId > 0 && produtoId == 0)
                {
                    // Atualiza acréscimos em itens de abastecimentos
                    itemPreConta = Business.Sistema.Sessao.QueryOver<Melnorel.RenlaZa.Data.ItemPreConta>().Where(ipc => ipc.AbastecimentoPendente.Id == abastecimentoId && ipc.PreConta.Id == preConta.Id).Take(1).SingleOrDefault();
                    // If no item matches, null reaches CalculaDescontoAcrescimo, whose own catch
                    // logs the failure, so no exception comes back here.
                    CalculaDescontoAcrescimo(itemPreConta, acrescimo, desconto);
                }
                else if (bicoId > 0)
                {
                    // Atualiza acréscimos em itens de bicos
                    itemPreConta = Business.Sistema.Sessao.QueryOver<Melnorel.RenlaZa.Data.ItemPreConta>().Where(ipc => ipc.Bico.Id == bicoId && ipc.PreConta.Id == preConta.Id).Take(1).SingleOrDefault();
                    CalculaDescontoAcrescimo(itemPreConta, acrescimo, desconto);
                }
                else if (produtoId > 0 && abastecimentoId == 0)
                {
                    // Atualiza acréscimos em itens de produtos
                    itemPreConta = Business.Sistema.Sessao.QueryOver<Melnorel.RenlaZa.Data.ItemPreConta>().Where(ipc => ipc.Produto.Id == produtoId && ipc.PreConta.Id == preConta.Id).Take(1).SingleOrDefault();
                    CalculaDescontoAcrescimo(itemPreConta, acrescimo, desconto);
                }
            }
            catch (Exception ex)
            {
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/VendaService/TemAbastecimentoVenda - Erro ao Validar preConta.");
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/VendaService/TemAbastecimentoVenda - Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Stores acrescimo minus desconto as a single positive value with a type, then saves the
        /// item. Exceptions are logged and not rethrown.
        /// </summary>
        public static void CalculaDescontoAcrescimo(Fj.ItemPreConta itemPreConta, double acrescimo, double desconto)
        {
            try
            {
                itemPreConta.TipoDescontoAcrescimo = Fj.Enum.TiposDescontoAcrescimo.Nenhum;

                double valorTotalAcrescimoDesconto = 0;

                // For example, acrescimo 5 and desconto 2 give a surcharge of 3, and acrescimo 2
                // and desconto 5 give a discount of 3. Equal values leave type Nenhum with value
                // 0.
                valorTotalAcrescimoDesconto = acrescimo - desconto;

                if (valorTotalAcrescimoDesconto > 0)
                    itemPreConta.TipoDescontoAcrescimo = Fj.Enum.TiposDescontoAcrescimo.Acrescimo;
                else if (valorTotalAcrescimoDesconto < 0)
                {
                    itemPreConta.TipoDescontoAcrescimo = Fj.Enum.TiposDescontoAcrescimo.Desconto;
                    valorTotalAcrescimoDesconto *= -1;
                }

                itemPreConta.ValorDescontoAcrescimo = valorTotalAcrescimoDesconto;

                // The item is saved on its own through DAO.Salvar. The pre-account's
                // ValorTotalLiquido is not recalculated here.
                Business.DAO.Salvar(itemPreConta);
            }
            catch (Exception ex)
            {
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/VendaService/TemAbastecimentoVenda - Erro ao Adicionar desconto/acréscimo no item pre conta.");
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/VendaService/TemAbastecimentoVenda - Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Valida pré-conta com os itens da pesquisa
        /// caso não exista a pré-conta lançada é incluída, se existir o item do pedido no item da pré-conta o item não pode ser incluído novamente
        /// caso não exista o item do pedido na pré-conta os itens são incluídos
        /// </summary>
        /// <param name="checkout">checkout da requisição</param>
        /// <param name="numeroTerminal">número do terminal</param>
        /// <param name="preConta">referência da pré-conta</param>
        public static void ValidaPreConta(CheckoutRequest checkout, int numeroTerminal, out Fj.PreConta preConta)
        {
            List<Fj.ComandoBD> comandosTransacionados = new List<Fj.ComandoBD>();
            Fj.ItemPreConta itemPreConta = null;
            preConta = null;

            // Without a database connection, preConta stays null and the method returns, so
            // callers must check for null.
            if (!CheckoutService.ValidaConexaoBD())
                return;

            // Fueling items are used only to find an existing pre-account and are never added
            // here. Products are items with FuellingId 0 and a positive ProductId, so negative
            // FuellingIds fall in neither list.
            List<SmartPOS.ItemsCheckout> itensAbastecimentos = checkout.Items.Where(x => x.FuellingId > 0).ToList();
            List<SmartPOS.ItemsCheckout> itensProduto = checkout.Items.Where(x => x.FuellingId == 0 && x.ProductId > 0).ToList();

            // verifica se existe o abastecimento informado na pré-conta
            if (itensAbastecimentos != null && itensAbastecimentos.Count > 0)
            {
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/ValidaPreConta - Tentando recuperar pré conta pelo item (abastecimento) da pré conta");

                foreach (var abastecimento in itensAbastecimentos)
                {
                    // The first fueling that has an item whose numeric situation is not 2 decides
                    // the pre-account, and the remaining fuelings are not checked.
                    itemPreConta = Business.Sistema.Sessao.QueryOver<Fj.ItemPreConta>().Where(i => i.AbastecimentoPendente.Id == abastecimento.FuellingId && i.SituacaoNumerica != 2).Take(1).SingleOrDefault();
                    if (itemPreConta != null)
                    {
                        preConta = itemPreConta.PreConta;
                        Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/ValidaPreConta - Encontrada a pré conta {preConta.Id} através do item {itemPreConta.Id}");
                        break;
                    }
                }
            }

            // caso não tenha achado a pré-conta através dos itens de abastecimento vendo se existe outros itens para serem incluídos
            if (preConta == null)
            {
                // When the checkout has only products, the log reads "Criando a preConta";
                // otherwise it says that no pre-account was found through the items.
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/ValidaPreConta - " + ((itensProduto != null && itensProduto.Count > 0 && (itensAbastecimentos == null || itensAbastecimentos.Count == 0)) ? "C" : "Não localizada um pré conta através dos itens. Portanto, c") + "riando a preConta");
                preConta = new Fj.PreConta();
                preConta.IntegradorPreConta = Fj.Enum.IntegradoresPreConta.POS_WiFi;
                preConta.DataHoraInicioOperacaoCPU = DateTime.Now;
                preConta.Situacao = Fj.Enum.SituacoesVenda.Iniciada;
                preConta.IdSmartPos = (int)(short)numeroTerminal;
            }

            // adiciona o cliente da pré-conta
            if (checkout.Customer != null)
            {
                // The customer is replaced only when the checkout brings one. A missing Id match
                // sets Cliente to null.
                preConta.Cliente = Business.Sistema.Sessao.QueryOver<Fj.Cliente>().Where(c => c.Id == checkout.Customer.Id).Take(1).SingleOrDefault();
            }

            // verifica se é necessário incluir novos itens na pré-conta
            if (itensProduto != null)
            {
                int preContaID = preConta.Id;
                Fj.Funcionario funcionario = null;
                IList<Fj.ItemPreConta> itensPreConta = null;
                // Existing items are loaded only for product ids without a fuel pump, and only
                // when the pre-account is already saved. Items with a FuelPumpId are therefore
                // never matched and are always added.
                int[] ids = itensProduto.Where(x => x.ProductId > 0 && x.FuelPumpId == 0).Select(x => x.ProductId).ToArray();
                if (ids != null && ids.Length > 0)
                {
                    if (preContaID > 0)
                    {
                        itensPreConta = Business.Sistema.Sessao.QueryOver<Fj.ItemPreConta>().Where(i => i.PreConta != null && i.PreConta.Id == preContaID && i.SituacaoNumerica != 2 && i.Produto != null).WhereRestrictionOn(x => x.Produto.Id).IsIn(ids).List();
                    }
                }

                bool possuiProdutos = (itensPreConta != null && itensPreConta.Count > 0);

                foreach (var item in itensProduto)
                {
                    itemPreConta = null;

                    // The employee is looked up from the first item whose SalesmanId returns a
                    // record, and every later item reuses that employee.
                    if (funcionario == null)
                        funcionario = Business.Sistema.Sessao.QueryOver<Fj.Funcionario>().Where(f => f.Id == item.SalesmanId).Take(1).SingleOrDefault();

                    Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/ValidaPreConta - Verifica se o produto já existe na pre conta");

                    if (possuiProdutos)
                    {
                        // An existing product item blocks a new one with the same ProductId, so
                        // repeating a checkout does not duplicate products.
                        itemPreConta = itensPreConta.Where(x => x.Produto != null && x.Produto.Id == item.ProductId).FirstOrDefault();
                    }

                    if (itemPreConta != null)
                        Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/ValidaPreConta - produto já existe na pre conta não será incluido");
                    else
                    {
                        Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/ValidaPreConta - produto não existe na pre conta");
                        Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/AdicionarItemPreConta - Criando item pre conta");

                        itemPreConta = new Fj.ItemPreConta();
                        itemPreConta.IntegradorPreConta = Fj.Enum.IntegradoresPreConta.POS_WiFi;
                        itemPreConta.NumeroItem = (short)(preConta.Itens.Count + 1);
                        // Quantity comes from the request, except for fuel pump items, where it is
                        // recomputed from Subtotal and UnitPrice with the PDV truncation helper.
                        // Total is always taken from the request.
                        itemPreConta.Quantidade = item.Quantity;
                        itemPreConta.PrecoUnitario = item.UnitPrice;
                        itemPreConta.ValorTotal = item.Total;
                        itemPreConta.Situacao = Fj.Enum.SituacoesItemVenda.Normal;

                        if (item.FuelPumpId > 0)
                        {
                            Fj.Bico bico = Business.Sistema.Sessao.QueryOver<Fj.Bico>().Where(b => b.Id == item.FuelPumpId).Take(1).SingleOrDefault();
                            Fj.Combustivel combustivel = Business.Sistema.Sessao.QueryOver<Fj.Combustivel>().Where(c => c.Id == item.ProductId).Take(1).SingleOrDefault();
                            itemPreConta.Quantidade = Melnorel.RenlaZa.Business.PDV.CalcularQuantidadeUsandoTruncamentoValores(item.Subtotal, item.UnitPrice);
                            itemPreConta.Bico = bico;
                            itemPreConta.Combustivel = combustivel;
                        }
                        else
                        {
                            itemPreConta.Produto = Business.Sistema.Sessao.QueryOver<Fj.Produto>().Where(p => p.Id == item.ProductId).Take(1).SingleOrDefault();
                        }

                        itemPreConta.Atendente = funcionario;
                        itemPreConta.PreConta = preConta;

                        preConta.Itens.Add(itemPreConta);

                        // Every new item also queues a save of the pre-account, so the batch can
                        // hold several saves of the same pre-account ahead of its items.
                        comandosTransacionados.Add(new Fj.ComandoBD(preConta, Fj.TipoComandoBD.Salvar));
                        comandosTransacionados.Add(new Fj.ComandoBD(itemPreConta, Fj.TipoComandoBD.Salvar));
                    }
                }
            }

            if (!Util.IsNullOrEmpty(preConta.Itens))
            {
                // The net total sums the Normal items, rounded to 2 decimals, and a final save of
                // the pre-account is queued whenever it has any items.
                preConta.ValorTotalLiquido = Math.Round(preConta.Itens.Where(i => i.Situacao == Fj.Enum.SituacoesItemVenda.Normal).Sum(p => p.ValorTotal), 2);
                comandosTransacionados.Add(new Fj.ComandoBD(preConta, Fj.TipoComandoBD.Salvar));
            }

            // Everything runs in a single transaction, so the pre-account and its new items are
            // stored together or not at all.
            if (comandosTransacionados.Count > 0)
                Melnorel.RenlaZa.Business.DAO.ExecutarComandosTransacionados(comandosTransacionados);
        }

        /// <summary>
        /// Works only on the terminal's most recent Iniciada pre-account. It cancels its product
        /// items and cancels the whole pre-account when nothing else is left.
        /// </summary>
        public static void CancelaPreContasAbertas(int numeroTerminal)
        {
            Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/CancelaPreContasAbertas - Cancela pre conta aberta do terminal");
            Fj.PreConta preConta = Business.Sistema.Sessao.QueryOver<Fj.PreConta>().OrderBy(x => x.Id).Desc.Where(p => p.IdSmartPos == numeroTerminal && p.SituacaoNumerica == (int)Fj.Enum.SituacoesVenda.Iniciada).Take(1).SingleOrDefault();

            if (preConta != null)
            {
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/CancelaPreContasAbertas - Verificando se existe produtos na pré-conta {preConta.Id} a ser cancelados.");
                // Only Normal product items without a pending fueling are cancelled. Fueling items
                // stay reserved on the pre-account.
                List<Fj.ItemPreConta> itensPreConta = preConta.Itens.Where(x => x.Situacao == Fj.Enum.SituacoesItemVenda.Normal && x.AbastecimentoPendente == null && x.Produto != null).ToList();
                List<Fj.ComandoBD> comandos = new List<Fj.ComandoBD>();
                // An empty pre-account is cancelled outright. When cancellable items exist, the
                // pre-account is cancelled only if they are all of its items.
                bool cancelarPreConta = (preConta.Itens == null || preConta.Itens.Count == 0);

                if (itensPreConta != null && itensPreConta.Count > 0)
                {
                    Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/CancelaPreContasAbertas - A pré-conta {preConta.Id} tem {itensPreConta.Count} item(ns) a serem cancelado(s)");
                    foreach (Fj.ItemPreConta item in itensPreConta)
                    {
                        item.Situacao = Fj.Enum.SituacoesItemVenda.Cancelado;
                        comandos.Add(new Fj.ComandoBD(item, Fj.TipoComandoBD.Atualizar));
                    }

                    // For example, 3 items of which 2 are products cancel the 2 products, while
                    // the pre-account stays Iniciada because of the fueling item.
                    cancelarPreConta = preConta.Itens.Count.Equals(itensPreConta.Count);
                }else
                    Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/CancelaPreContasAbertas - A pré-conta {preConta.Id} não possui produtos a serem cancelados");

                if (cancelarPreConta)
                {
                    preConta.Situacao = Fj.Enum.SituacoesVenda.Cancelada;
                    comandos.Add(new Fj.ComandoBD(preConta, Fj.TipoComandoBD.Atualizar));
                }

                // The batch runs even when it holds no commands, which happens when no item is
                // cancellable and items remain.
                Melnorel.RenlaZa.Business.DAO.ExecutarComandosTransacionados(comandos);
            }
            else
            {
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/CancelaPreContasAbertas - não há pre conta aberta no terminal");
            }
        }

        /// <summary>
        /// Cancels the terminal's latest open pre-account that has no IdVendaSmart, releasing its
        /// fuelings and inactivating its ficha in one transaction.
        /// </summary>
        public void LimparPreContaNaoFinalizada(int numeroTerminal)
        {
            Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/LimparPreContaNaoFinalizada - verifica se existe pre-conta aberta para o terminal");
            // Only pre-accounts started since midnight of the previous day count. A call at 14:00
            // accepts those started from 00:00 of the day before.
            Fj.PreConta preConta = Business.Sistema.Sessao.QueryOver<Fj.PreConta>().OrderBy(x => x.Id).Desc.Where(p => p.IdSmartPos == numeroTerminal && p.SituacaoNumerica == (int)Fj.Enum.SituacoesVenda.Iniciada && p.DataHoraInicioOperacaoCPU >= DateTime.Now.Date.AddDays(-1) && p.IdVendaSmart == null).Take(1).SingleOrDefault();

            if (preConta != null)
            {
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/LimparPreContaNaoFinalizada - encontrada pré-conta {preConta.Id}");
                // This flag only chooses a log line. The loop below releases fuelings item by item
                // regardless.
                bool possuiAbastecimento = preConta.Itens.Where(i => i.AbastecimentoPendente != null).Count() > 0;
                if (possuiAbastecimento)
                    Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/LimparPreContaNaoFinalizada - pré-conta {preConta.Id} tem abastecimentos");

                List<Fj.ComandoBD> comandos = new List<Fj.ComandoBD>();

                // Every item is cancelled, whatever its situation. Each item with a pending
                // fueling first sets that fueling to Liberado, with NumeroPDV and IdVenda cleared
                // to 0, so it can be reserved again.
                foreach (Fj.ItemPreConta item in preConta.Itens)
                {
                    if (item.AbastecimentoPendente != null)
                    {
                        Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/LimparPreContaNaoFinalizada - libera abastecimento pendente {item.AbastecimentoPendente.Id} da pré-conta {preConta.Id}");
                        item.AbastecimentoPendente.Situacao = Fj.Enum.SituacoesAbastecimentoPendente.Liberado;
                        item.AbastecimentoPendente.NumeroPDV = 0;
                        item.AbastecimentoPendente.IdVenda = 0;
                        comandos.Add(new Fj.ComandoBD(item.AbastecimentoPendente, Fj.TipoComandoBD.Atualizar));
                    }

                    Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/LimparPreContaNaoFinalizada - cancela item {item.Id} da pré-conta {preConta.Id}");
                    item.Situacao = Fj.Enum.SituacoesItemVenda.Cancelado;
                    comandos.Add(new Fj.ComandoBD(item, Fj.TipoComandoBD.Atualizar));
                }
                
                // caso exista ficha vinculada a préConta ela é inativada para reaproveitamento
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/LimparPreContaNaoFinalizada - verifica se existe ficha vinculada a pré-conta {preConta.Id}");
                // The ficha is only inactivated, with a reason, and not deleted, so the row
                // remains under its derived Id.
                if (preConta.IdFichaPreConta > 0)
                {
                    Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/LimparPreContaNaoFinalizada - ficha {preConta.IdFichaPreConta} vinculada a pré-conta {preConta.Id}");
                    Fj.FichaPreConta fichaPreConta = Business.Sistema.Sessao.QueryOver<Fj.FichaPreConta>()
                        .Where(x => x.Id == preConta.IdFichaPreConta)
                        .Take(1).SingleOrDefault();

                    if( fichaPreConta != null )
                    {
                        Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/LimparPreContaNaoFinalizada - ficha {preConta.IdFichaPreConta} inativada");
                        fichaPreConta.Ativa = false;
                        fichaPreConta.MotivoInativacao = "Pré-conta finalizada antes do encerramento";
                        comandos.Add(new Fj.ComandoBD(fichaPreConta, Fj.TipoComandoBD.Atualizar));
                    }
                }
                
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + $": SmartPOS/PreContaService/LimparPreContaNaoFinalizada - cancela pré-conta {preConta.Id}");
                // The pre-account is cancelled last, and all queued fueling, item, ficha and
                // pre-account updates are written in the single transaction below.
                preConta.Situacao = Fj.Enum.SituacoesVenda.Cancelada;
                comandos.Add(new Fj.ComandoBD(preConta, Fj.TipoComandoBD.Atualizar));

                Melnorel.RenlaZa.Business.DAO.ExecutarComandosTransacionados(comandos);
            }
            else
            {
                Fj.CacheDados.gravaLogSmartPos(Business.Sistema.VersaoSmartPos + ": SmartPOS/PreContaService/LimparPreContaNaoFinalizada - não existe pré-conta em aberto para o terminal");
            }
        }
    }
}
