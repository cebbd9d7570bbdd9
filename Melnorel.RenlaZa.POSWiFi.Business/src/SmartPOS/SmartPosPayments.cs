/*
 * Records every payment in a terminal's sale request onto a pre-bill (PreConta) and saves it.
 * AddPayment clears the bill's payments and net total, then routes each payment by its shape.
 * Entries with TEF data go through AddCardPayment to one per-acquirer builder, and ids 4, 1 and 7
 * go to the term-sale, cash and QR builders. Each builder adds a Pagamento, adds payment.Value to
 * ValorTotalLiquido, saves PDV.VendaAtual and catches and logs its own exceptions, so one failed
 * payment does not stop the others. Sistema.TipoSmartPos, PDV.VendaAtual and the session are
 * shared static state, and the bill itself is saved once, in a transaction, after the loop.
 */
using AMS.Profile;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.POSWiFi.Business.Enums;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cartao = Melnorel.RenlaZa.Data.Cartao;
using PreConta = Melnorel.RenlaZa.Data.PreConta;
using FormaPagamento = Melnorel.RenlaZa.Data.FormaPagamento;
using Pagamento = Melnorel.RenlaZa.Business.Pagamento;
using PDV = Melnorel.RenlaZa.Business.PDV;
using Requisicao = Melnorel.RenlaZa.Data.Requisicao;
using Cliente = Melnorel.RenlaZa.Data.Cliente;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    /// <summary>
    /// Holds only static methods. All the state it touches lives in Sistema, PDV and the PreConta
    /// passed in.
    /// </summary>
    class SmartPosPayments
    {
        /// <summary>
        /// Entry point for one sale. PDV.VendaAtual must already be the sale being paid, because
        /// every builder writes to it and saves it. Exceptions inside the builders never reach
        /// here. A failure in this method itself is logged and leaves the bill unsaved, and no
        /// exception reaches the caller. Such failures include an empty Payments list, the QR
        /// record lookup and the final save.
        /// </summary>
        public static void AddPayment(SaleRequest sale, PreConta preConta, int numeroTerminal)
        {
            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddPayment - Criando os pagamentos");
            try
            {
                // Only the final save of the bill goes into this list. The per-payment saves of
                // the sale happen earlier, one by one, outside this transaction.
                List<ComandoBD> comandos = new List<ComandoBD>();

                // Starting from an empty set and a zero total makes each call replace the payments
                // already on the bill instead of adding to them. Afterwards the net total is the
                // sum of Value over the payments whose builder got past adding its Pagamento. For
                // example, card 30 and cash 20 give 50; if the card builder throws before adding,
                // the total is 20.
                preConta.Pagamentos = new OrderedSet<Data.Pagamento>();
                preConta.ValorTotalLiquido = 0;

                // Index 0 throws ArgumentOutOfRangeException on an empty list, and the catch below
                // logs it, so nothing is saved. The value set here is only a starting point,
                // because each card builder overwrites TipoSmartPos. After the loop it holds the
                // tag of the last card payment that reached that assignment.
                Sistema.TipoSmartPos = sale.Payments[0].TefModule;

                foreach (var payment in sale.Payments)
                {
                    // The order of these tests matters. Any payment carrying Tefs is treated as a
                    // card whatever its Id, so Id is checked only for payments without TEF data. A
                    // payment with no Tefs and an Id other than 4, 1 or 7 is logged and skipped,
                    // and adds nothing to the total.
                    if (payment.Tefs.IsNotNull())
                    {
                        AddCardPayment(payment, preConta, numeroTerminal);
                    }
                    else if (payment.Id == 4)
                    {
                        AddTermSalePayment(sale, payment, preConta);
                    }
                    else if (payment.Id == 1)
                    {
                        AddCashPayment(payment, preConta);
                    }
                    else if (payment.Id == 7)
                    {
                        AddQRBeltaroPayment(payment, preConta, numeroTerminal);
                    }
                    else
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddPayment - Não foi possivel adicionar a forma de pagamento");
                }

                // Queued after the loop so the bill is saved once, with all the payments and the
                // accumulated total. ExecutarComandosTransacionados runs the queued commands as
                // one transaction.
                comandos.Add(new ComandoBD(preConta, TipoComandoBD.Salvar));

                DAO.ExecutarComandosTransacionados(comandos);

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddPayment - Pagamentos criados.");
            }
            catch (Exception e)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddPayment - Erro ao criar os pagamentos");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddPayment - Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Routes a card payment on two independent fields. The first switch picks a builder by
        /// AcquirerCode. The second switch adds the PagSeguro or Safra builder
        /// by TefModule only when the first switch found no builder, so each payment is added once.
        /// One that matches neither is only logged for its unknown acquirer and adds nothing.
        /// </summary>
        public static void AddCardPayment(Payments payment, PreConta preConta, int numeroTerminal)
        {
            try
            {
                bool adicionado = true;
                switch (payment.Tefs.AcquirerCode)
                {
                    // This numeric acquirer code takes the DTEF path. That path parses the date
                    // with one fixed pattern and builds the institution name from two
                    // zero-stripped codes, not from brand plus payment type.
                    case "0026":
                        AddCardPaymentDtef(payment, preConta, numeroTerminal);
                        break;
                    case "GETNET":
                        AddCardPaymentGetNet(payment, preConta, numeroTerminal);
                        break;
                    case "CIELO":
                        AddCardPaymentCielo(payment, preConta, numeroTerminal);
                        break;
                    case "STONE":
                        AddCardPaymentStone(payment, preConta, numeroTerminal);
                        break;
                    case "REDE":
                        AddCardPaymentRede(payment, preConta, numeroTerminal);
                        break;
                    default:
                        adicionado = false;
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPayment - Não foi possivel adicionar a forma de pagamento em cartão: " + payment.Tefs.AcquirerCode);
                        break;
                }

                if (!adicionado)
                switch (payment.TefModule)
                {
                    case "PAGSEGURO":
                        AddCardPaymentPagseguro(payment, preConta, numeroTerminal);
                        break;
                    case "SAFRA":
                        AddCardPaymentSafra(payment, preConta, numeroTerminal);
                        break;
                }
            }
            catch (Exception e)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPayment - Erro ao salvar pagamento em cartão");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPayment - Exception: " + e.Message);
            }            
        }

        /// <summary>
        /// Builds a TransacaoDTEF from the terminal's TEF fields and passes it to
        /// Operacao.AdicionarPagamentoPreConta to get the card detail. It then adds a card
        /// Pagamento to the bill. Unlike the other acquirer builders, it leaves Confirmada at its
        /// default and tags TipoSmartPos as "GETNET". Any exception, such as a null CardBrandCode
        /// or an unparsable Datetime, is logged and the payment is dropped with nothing added to
        /// the total.
        /// </summary>
        public static void AddCardPaymentDtef(Payments payment, PreConta preConta, int numeroTerminal)
        {
            try
            {
                Sistema.TipoSmartPos = "GETNET";

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentDtef - Adicionando pagamento Cartão DTEF");

                TransacaoDTEF transacaoTEF = new TransacaoDTEF();

                transacaoTEF.BinCartao = Util.ToInt32(payment.Tefs.CardBinNumber);

                // Derived from payment.Id, not from TransactionCode; see CarregaTipoPagamentoTEF.
                transacaoTEF.TipoPagamentoTEF = CarregaTipoPagamentoTEF(payment);

                string FinancingType = payment.Tefs.FinancingType;

                string codigoBandeira = payment.Tefs.CardBrandCode;

                string codigoRede = payment.Tefs.TransactionCode;

                // Leading zeros are removed from each code before the two are joined. For example,
                // CardBrandCode "0003" and TransactionCode "02" give "32". A code made only of
                // zeros becomes empty, so "000" and "01" give "1".
                string nomeInstituicao = codigoBandeira.TrimStart('0') + codigoRede.TrimStart('0');

                transacaoTEF.CNPJRedeAdquirente = payment.Tefs.AcquirerCnpj;
                transacaoTEF.CodigoBandeira = Util.ToInt32(payment.Tefs.CardBrandCode);
                transacaoTEF.CodigoRede = Util.ToInt32(payment.Tefs.CardBrandCode);
                transacaoTEF.NomeInstituicao = nomeInstituicao;

                // Here the transaction code only picks the log label. Any value other than "01" or
                // "02" is logged as voucher.
                if (payment.Tefs.TransactionCode == "01")
                    CacheDados.gravaLogSmartPos("Débito");
                else if (payment.Tefs.TransactionCode == "02")
                    CacheDados.gravaLogSmartPos("Crédito");
                else
                    CacheDados.gravaLogSmartPos("Voucher");

                CacheDados.gravaLogSmartPos("Código Cartão: " + nomeInstituicao);

                transacaoTEF.CodigoEstabelecimento = payment.Tefs.AcquirerCnpj;
                transacaoTEF.NSU_DTEF = payment.Tefs.NsuNumber;
                transacaoTEF.NSUHost = payment.Tefs.NsuAuthorizer;
                transacaoTEF.CodigoAutorizacao = payment.Tefs.AuthorizationCode;

                transacaoTEF.NumeroParcelas = Util.ToInt32(payment.Tefs.Installments);
                transacaoTEF.ComprovanteVia1 = payment.Tefs.StoreTefReceipt;
                transacaoTEF.ComprovanteVia2 = payment.Tefs.CustomerTefReceipt;

                string data = payment.Tefs.Datetime;

                DateTime dateTime;
                // ParseExact accepts only an eight-digit date, one space and a six-digit time. Any
                // other shape throws FormatException, which drops this payment.
                dateTime = DateTime.ParseExact(data, "yyyyMMdd HHmmss", CultureInfo.InvariantCulture);

                CultureInfo culture = new CultureInfo("pt-BR", false);

                // ToString with a culture's DateTimeFormat uses that culture's general pattern, so
                // the pt-BR text puts the day first. Util.ToDateTime then turns that text back
                // into the DataHora that is stored.
                transacaoTEF.DataHora = (Util.ToDateTime(dateTime.ToString(culture.DateTimeFormat)));
                transacaoTEF.Valor = payment.Value;

                CacheDados.gravaLogSmartPos("Valor: " + transacaoTEF.Valor);

                // The card detail must come from this call before the Pagamento is created,
                // because AdicionarPagamento receives it. The terminal's authorisation code and
                // transaction id are copied onto it afterwards.
                DetalhePagamentoCartao detalhePagamentoCartao = Operacao.AdicionarPagamentoPreConta(transacaoTEF, numeroTerminal);

                detalhePagamentoCartao.AuthorizationCode = payment.Tefs.AuthorizationCode;
                detalhePagamentoCartao.TransactionId = payment.Tefs.TransactionId;

                FormaPagamento formaPagamento = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.CartaoCreditoDebito);

                Pagamento.AdicionarPagamento(preConta, formaPagamento, null, payment.Value, null, detalhePagamentoCartao, null, null);

                // Added only after AdicionarPagamento returns, so if that call throws, this
                // payment leaves the total unchanged.
                preConta.ValorTotalLiquido += payment.Value;

                // The sale is saved here on its own, outside the transaction that later saves the
                // bill. The acquirer tag therefore stays saved even if that final save fails.
                PDV.VendaAtual.AdquirenteSmartPos = payment.TefModule;

                DAO.Salvar(PDV.VendaAtual);
            }
            catch (Exception e)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentDtef - Erro ao salvar pagamento em cartão DTEF");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentDtef - Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Follows the same flow as the Cielo, Stone, Rede, Safra and PagSeguro builders, sets
        /// Confirmada to true and tags TipoSmartPos as "GETNETNATIVA". It logs through
        /// Util.GerarLog under TiposLog.GetNet, not through the SmartPOS log.
        /// </summary>
        static void AddCardPaymentGetNet(Payments payment, PreConta preConta, int numeroTerminal)
        {
            try
            {
                Sistema.TipoSmartPos = "GETNETNATIVA";

                Util.GerarLog(TiposLog.GetNet, Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentGetNet - Adicionando pagamento Cartão GETNET NATIVO");

                TransacaoDTEF transacaoTEF = new TransacaoDTEF();
                transacaoTEF.Confirmada = true;

                transacaoTEF.BinCartao = Util.ToInt32(payment.Tefs.CardBinNumber);

                transacaoTEF.TipoPagamentoTEF = CarregaTipoPagamentoTEF(payment);

                string FinancingType = payment.Tefs.FinancingType;

                transacaoTEF.CNPJRedeAdquirente = payment.Tefs.AcquirerCnpj;
                transacaoTEF.CodigoBandeira = Util.ToInt32(payment.Tefs.CardBrandCode);
                transacaoTEF.CodigoRede = Util.ToInt32(payment.Tefs.TransactionCode);
                // The enum value is appended by name. For example, CardBrandCode "abc" with
                // TransacaoDebito gives "ABCTRANSACAODEBITO", and an unmapped payment id gives the
                // suffix DESCONHECIDO.
                transacaoTEF.NomeInstituicao = (payment.Tefs.CardBrandCode + transacaoTEF.TipoPagamentoTEF).ToUpper();

                Util.GerarLog(TiposLog.GetNet, Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentGetNet - Relação Cartão: " + (payment.Tefs.CardBrandCode + transacaoTEF.TipoPagamentoTEF).ToUpper());
                Util.GerarLog(TiposLog.GetNet, Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentGetNet - Pagamento: " + payment.Tefs.CardBrandCode + " - " + transacaoTEF.TipoPagamentoTEF);

                transacaoTEF.CodigoEstabelecimento = payment.Tefs.AcquirerCnpj;
                transacaoTEF.NSU_DTEF = payment.Tefs.NsuNumber;
                // In this builder both NSU fields take NsuNumber.
                transacaoTEF.NSUHost = payment.Tefs.NsuNumber;
                transacaoTEF.CodigoAutorizacao = payment.Tefs.AuthorizationCode;

                transacaoTEF.NumeroParcelas = Util.ToInt32(payment.Tefs.Installments);
                transacaoTEF.ComprovanteVia1 = payment.Tefs.StoreTefReceipt;
                transacaoTEF.ComprovanteVia2 = payment.Tefs.CustomerTefReceipt;

                string data = payment.Tefs.Datetime;
                DateTime dateTime;
                // DateTime.Parse reads the text using the current thread culture, so the formats
                // it accepts depend on the machine's regional settings. A parse failure drops this
                // payment.
                dateTime = DateTime.Parse(payment.Tefs.Datetime);

                CultureInfo culture = new CultureInfo("pt-BR", false);

                transacaoTEF.DataHora = (Util.ToDateTime(dateTime.ToString(culture.DateTimeFormat)));
                transacaoTEF.Valor = payment.Value;

                Util.GerarLog(TiposLog.GetNet, Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentGetNet - Valor: " + transacaoTEF.Valor);

                DetalhePagamentoCartao detalhePagamentoCartao = Operacao.AdicionarPagamentoPreConta(transacaoTEF, numeroTerminal);

                detalhePagamentoCartao.AuthorizationCode = payment.Tefs.AuthorizationCode;
                detalhePagamentoCartao.TransactionId = payment.Tefs.TransactionId;
                FormaPagamento formaPagamento = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.CartaoCreditoDebito);

                Pagamento.AdicionarPagamento(preConta, formaPagamento, null, payment.Value, null, detalhePagamentoCartao, null, null);

                preConta.ValorTotalLiquido += payment.Value;

                PDV.VendaAtual.AdquirenteSmartPos = payment.TefModule;

                DAO.Salvar(PDV.VendaAtual);
            }
            catch (Exception e)
            {
                Util.GerarLog(TiposLog.GetNet, Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentGetNet - Erro ao salvar pagamento em cartão GETNET Nativo");
                Util.GerarLog(TiposLog.GetNet, Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentGetNet - Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Cielo builder. It follows the same flow as the Stone and Rede builders and takes NSUHost
        /// from NsuAuthorizer.
        /// </summary>
        public static void AddCardPaymentCielo(Payments payment, PreConta preConta, int numeroTerminal)
        {
            try
            {
                Sistema.TipoSmartPos = "CIELO";

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentCielo - Adicionando pagamento Cartão CIELO");

                TransacaoDTEF transacaoTEF = new TransacaoDTEF();
                transacaoTEF.Confirmada = true;

                transacaoTEF.BinCartao = Util.ToInt32(payment.Tefs.CardBinNumber);

                transacaoTEF.TipoPagamentoTEF = CarregaTipoPagamentoTEF(payment);

                string FinancingType = payment.Tefs.FinancingType;

                transacaoTEF.CNPJRedeAdquirente = payment.Tefs.AcquirerCnpj;
                transacaoTEF.CodigoBandeira = Util.ToInt32(payment.Tefs.CardBrandCode);
                transacaoTEF.CodigoRede = Util.ToInt32(payment.Tefs.TransactionCode);
                transacaoTEF.NomeInstituicao = (payment.Tefs.CardBrandCode + transacaoTEF.TipoPagamentoTEF).ToUpper();

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentCielo - Relação Cartão: " + (payment.Tefs.CardBrandCode + transacaoTEF.TipoPagamentoTEF).ToUpper());
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentCielo - Pagamento: " + payment.Tefs.CardBrandCode + " - " + transacaoTEF.TipoPagamentoTEF);

                transacaoTEF.CodigoEstabelecimento = payment.Tefs.AcquirerCnpj;
                transacaoTEF.NSU_DTEF = payment.Tefs.NsuNumber;
                transacaoTEF.NSUHost = payment.Tefs.NsuAuthorizer;
                transacaoTEF.CodigoAutorizacao = payment.Tefs.AuthorizationCode;

                transacaoTEF.NumeroParcelas = Util.ToInt32(payment.Tefs.Installments);
                transacaoTEF.ComprovanteVia1 = payment.Tefs.StoreTefReceipt;
                transacaoTEF.ComprovanteVia2 = payment.Tefs.CustomerTefReceipt;

                string data = payment.Tefs.Datetime;
                DateTime dateTime;
                dateTime = DateTime.Parse(payment.Tefs.Datetime);

                CultureInfo culture = new CultureInfo("pt-BR", false);

                transacaoTEF.DataHora = (Util.ToDateTime(dateTime.ToString(culture.DateTimeFormat)));
                transacaoTEF.Valor = payment.Value;

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentCielo - Valor: " + transacaoTEF.Valor);

                DetalhePagamentoCartao detalhePagamentoCartao = Operacao.AdicionarPagamentoPreConta(transacaoTEF, numeroTerminal);

                detalhePagamentoCartao.AuthorizationCode = payment.Tefs.AuthorizationCode;
                detalhePagamentoCartao.TransactionId = payment.Tefs.TransactionId;

                FormaPagamento formaPagamento = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.CartaoCreditoDebito);

                Pagamento.AdicionarPagamento(preConta, formaPagamento, null, payment.Value, null, detalhePagamentoCartao, null, null);

                preConta.ValorTotalLiquido += payment.Value;

                PDV.VendaAtual.AdquirenteSmartPos = payment.TefModule;

                DAO.Salvar(PDV.VendaAtual);
            }
            catch (Exception e)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentCielo - Erro ao salvar pagamento em cartão CIELO");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentCielo - Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Stone builder. It differs from the Cielo builder only in its TipoSmartPos tag and its
        /// log texts.
        /// </summary>
        public static void AddCardPaymentStone(Payments payment, PreConta preConta, int numeroTerminal)
        {
            try
            {
                Sistema.TipoSmartPos = "STONE";

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentStone - Adicionando pagamento Cartão STONE");

                TransacaoDTEF transacaoTEF = new TransacaoDTEF();
                transacaoTEF.Confirmada = true;

                transacaoTEF.BinCartao = Util.ToInt32(payment.Tefs.CardBinNumber);

                transacaoTEF.TipoPagamentoTEF = CarregaTipoPagamentoTEF(payment);

                string FinancingType = payment.Tefs.FinancingType;

                transacaoTEF.CNPJRedeAdquirente = payment.Tefs.AcquirerCnpj;
                transacaoTEF.CodigoBandeira = Util.ToInt32(payment.Tefs.CardBrandCode);
                transacaoTEF.CodigoRede = Util.ToInt32(payment.Tefs.TransactionCode);
                transacaoTEF.NomeInstituicao = (payment.Tefs.CardBrandCode + transacaoTEF.TipoPagamentoTEF).ToUpper();

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentStone - Relação Cartão: " + (payment.Tefs.CardBrandCode + transacaoTEF.TipoPagamentoTEF).ToUpper());
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentStone - Pagamento: " + payment.Tefs.CardBrandCode + " - " + transacaoTEF.TipoPagamentoTEF);

                transacaoTEF.CodigoEstabelecimento = payment.Tefs.AcquirerCnpj;
                transacaoTEF.NSU_DTEF = payment.Tefs.NsuNumber;
                transacaoTEF.NSUHost = payment.Tefs.NsuAuthorizer;
                transacaoTEF.CodigoAutorizacao = payment.Tefs.AuthorizationCode;

                transacaoTEF.NumeroParcelas = Util.ToInt32(payment.Tefs.Installments);
                transacaoTEF.ComprovanteVia1 = payment.Tefs.StoreTefReceipt;
                transacaoTEF.ComprovanteVia2 = payment.Tefs.CustomerTefReceipt;

                string data = payment.Tefs.Datetime;
                DateTime dateTime;
                dateTime = DateTime.Parse(payment.Tefs.Datetime);

                CultureInfo culture = new CultureInfo("pt-BR", false);

                transacaoTEF.DataHora = (Util.ToDateTime(dateTime.ToString(culture.DateTimeFormat)));
                transacaoTEF.Valor = payment.Value;

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentStone - Valor: " + transacaoTEF.Valor);

                DetalhePagamentoCartao detalhePagamentoCartao = Operacao.AdicionarPagamentoPreConta(transacaoTEF, numeroTerminal);

                detalhePagamentoCartao.AuthorizationCode = payment.Tefs.AuthorizationCode;
                detalhePagamentoCartao.TransactionId = payment.Tefs.TransactionId;

                FormaPagamento formaPagamento = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.CartaoCreditoDebito);

                Pagamento.AdicionarPagamento(preConta, formaPagamento, null, payment.Value, null, detalhePagamentoCartao, null, null);

                preConta.ValorTotalLiquido += payment.Value;

                PDV.VendaAtual.AdquirenteSmartPos = payment.TefModule;

                DAO.Salvar(PDV.VendaAtual);
            }
            catch (Exception e)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentStone - Erro ao salvar pagamento em cartão STONE");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentStone - Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Safra builder, reached from the TefModule switch. On top of the fields the other
        /// builders copy, it also stores the transaction time and the acquirer's own transaction
        /// code on the card detail.
        /// </summary>
        public static void AddCardPaymentSafra(Payments payment, PreConta preConta, int numeroTerminal)
        {
            try
            {
                Sistema.TipoSmartPos = "SAFRA";

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentSafra - Adicionando pagamento Cartão SAFRA");

                TransacaoDTEF transacaoTEF = new TransacaoDTEF();
                transacaoTEF.Confirmada = true;

                transacaoTEF.BinCartao = Util.ToInt32(payment.Tefs.CardBinNumber);

                transacaoTEF.TipoPagamentoTEF = CarregaTipoPagamentoTEF(payment);

                string FinancingType = payment.Tefs.FinancingType;

                transacaoTEF.CNPJRedeAdquirente = payment.Tefs.AcquirerCnpj;
                transacaoTEF.CodigoBandeira = Util.ToInt32(payment.Tefs.CardBrandCode);
                transacaoTEF.CodigoRede = Util.ToInt32(payment.Tefs.TransactionCode);
                transacaoTEF.NomeInstituicao = (payment.Tefs.CardBrandCode + transacaoTEF.TipoPagamentoTEF).ToUpper();

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentSafra - Relação Cartão: " + (payment.Tefs.CardBrandCode + transacaoTEF.TipoPagamentoTEF).ToUpper());
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentSafra - Pagamento: " + payment.Tefs.CardBrandCode + " - " + transacaoTEF.TipoPagamentoTEF);

                transacaoTEF.CodigoEstabelecimento = payment.Tefs.AcquirerCnpj;
                transacaoTEF.NSU_DTEF = payment.Tefs.NsuNumber;
                transacaoTEF.NSUHost = payment.Tefs.NsuAuthorizer;
                transacaoTEF.CodigoAutorizacao = payment.Tefs.AuthorizationCode;

                transacaoTEF.NumeroParcelas = Util.ToInt32(payment.Tefs.Installments);
                transacaoTEF.ComprovanteVia1 = payment.Tefs.StoreTefReceipt;
                transacaoTEF.ComprovanteVia2 = payment.Tefs.CustomerTefReceipt;

                string data = payment.Tefs.Datetime;
                DateTime dateTime;
                dateTime = DateTime.Parse(payment.Tefs.Datetime);

                CultureInfo culture = new CultureInfo("pt-BR", false);

                transacaoTEF.DataHora = (Util.ToDateTime(dateTime.ToString(culture.DateTimeFormat)));
                transacaoTEF.Valor = payment.Value;

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentSafra - Valor: " + transacaoTEF.Valor);

                DetalhePagamentoCartao detalhePagamentoCartao = Operacao.AdicionarPagamentoPreConta(transacaoTEF, numeroTerminal);

                detalhePagamentoCartao.AuthorizationCode = payment.Tefs.AuthorizationCode;
                detalhePagamentoCartao.TransactionId = payment.Tefs.TransactionId;
                // DataHora is the value already rebuilt through the pt-BR round trip above, so the
                // card detail and the transaction hold the same timestamp.
                detalhePagamentoCartao.DataHoraTransacao = transacaoTEF.DataHora;
                detalhePagamentoCartao.CodigoAdquirenteTransacao = payment.Tefs.TransactionAcquirerCode;

                FormaPagamento formaPagamento = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.CartaoCreditoDebito);

                Pagamento.AdicionarPagamento(preConta, formaPagamento, null, payment.Value, null, detalhePagamentoCartao, null, null);

                preConta.ValorTotalLiquido += payment.Value;

                PDV.VendaAtual.AdquirenteSmartPos = payment.TefModule;

                DAO.Salvar(PDV.VendaAtual);
            }
            catch (Exception e)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentSafra - Erro ao salvar pagamento em cartão SAFRA");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentSafra - Exception: " + e.Message);
            }
        }

        /// <summary>
        /// PagSeguro builder, reached from the TefModule switch. It also copies the acquirer
        /// transaction code onto the card detail, but not the transaction time.
        /// </summary>
        public static void AddCardPaymentPagseguro(Payments payment, PreConta preConta, int numeroTerminal)
        {
            try
            {
                Sistema.TipoSmartPos = "PAGSEGURO";

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentPagseguro - Adicionando pagamento Cartão PAGSEGURO");

                TransacaoDTEF transacaoTEF = new TransacaoDTEF();
                transacaoTEF.Confirmada = true;

                transacaoTEF.BinCartao = Util.ToInt32(payment.Tefs.CardBinNumber);

                transacaoTEF.TipoPagamentoTEF = CarregaTipoPagamentoTEF(payment);

                string FinancingType = payment.Tefs.FinancingType;

                transacaoTEF.CNPJRedeAdquirente = payment.Tefs.AcquirerCnpj;
                transacaoTEF.CodigoBandeira = Util.ToInt32(payment.Tefs.CardBrandCode);
                transacaoTEF.CodigoRede = Util.ToInt32(payment.Tefs.TransactionCode);
                transacaoTEF.NomeInstituicao = (payment.Tefs.CardBrandCode + transacaoTEF.TipoPagamentoTEF).ToUpper();

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentPagseguro - Relação Cartão: " + (payment.Tefs.CardBrandCode + transacaoTEF.TipoPagamentoTEF).ToUpper());
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentPagseguro - Pagamento: " + payment.Tefs.CardBrandCode + " - " + transacaoTEF.TipoPagamentoTEF);

                transacaoTEF.CodigoEstabelecimento = payment.Tefs.AcquirerCnpj;
                transacaoTEF.NSU_DTEF = payment.Tefs.NsuNumber;
                transacaoTEF.NSUHost = payment.Tefs.NsuAuthorizer;
                transacaoTEF.CodigoAutorizacao = payment.Tefs.AuthorizationCode;

                transacaoTEF.NumeroParcelas = Util.ToInt32(payment.Tefs.Installments);
                transacaoTEF.ComprovanteVia1 = payment.Tefs.StoreTefReceipt;
                transacaoTEF.ComprovanteVia2 = payment.Tefs.CustomerTefReceipt;

                string data = payment.Tefs.Datetime;
                DateTime dateTime;
                dateTime = DateTime.Parse(payment.Tefs.Datetime);

                CultureInfo culture = new CultureInfo("pt-BR", false);

                transacaoTEF.DataHora = (Util.ToDateTime(dateTime.ToString(culture.DateTimeFormat)));
                transacaoTEF.Valor = payment.Value;

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentPagSeguro - Valor: " + transacaoTEF.Valor);

                DetalhePagamentoCartao detalhePagamentoCartao = Operacao.AdicionarPagamentoPreConta(transacaoTEF, numeroTerminal);

                detalhePagamentoCartao.AuthorizationCode = payment.Tefs.AuthorizationCode;
                detalhePagamentoCartao.TransactionId = payment.Tefs.TransactionId;
                detalhePagamentoCartao.CodigoAdquirenteTransacao = payment.Tefs.TransactionAcquirerCode;

                FormaPagamento formaPagamento = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.CartaoCreditoDebito);

                Pagamento.AdicionarPagamento(preConta, formaPagamento, null, payment.Value, null, detalhePagamentoCartao, null, null);

                preConta.ValorTotalLiquido += payment.Value;

                PDV.VendaAtual.AdquirenteSmartPos = payment.TefModule;

                DAO.Salvar(PDV.VendaAtual);
            }
            catch (Exception e)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentPagseguro - Erro ao salvar pagamento em cartão PAGSEGURO");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentPagseguro - Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Rede builder, with the same flow and field mapping as the Cielo builder.
        /// </summary>
        public static void AddCardPaymentRede(Payments payment, PreConta preConta, int numeroTerminal)
        {
            try
            {
                Sistema.TipoSmartPos = "REDE";

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentRede - Adicionando pagamento Cartão REDE");

                TransacaoDTEF transacaoTEF = new TransacaoDTEF();
                transacaoTEF.Confirmada = true;

                transacaoTEF.BinCartao = Util.ToInt32(payment.Tefs.CardBinNumber);

                transacaoTEF.TipoPagamentoTEF = CarregaTipoPagamentoTEF(payment);

                string FinancingType = payment.Tefs.FinancingType;

                transacaoTEF.CNPJRedeAdquirente = payment.Tefs.AcquirerCnpj;
                transacaoTEF.CodigoBandeira = Util.ToInt32(payment.Tefs.CardBrandCode);
                transacaoTEF.CodigoRede = Util.ToInt32(payment.Tefs.TransactionCode);
                transacaoTEF.NomeInstituicao = (payment.Tefs.CardBrandCode + transacaoTEF.TipoPagamentoTEF).ToUpper();

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentRede - Relação Cartão: " + (payment.Tefs.CardBrandCode + transacaoTEF.TipoPagamentoTEF).ToUpper());
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentRede - Pagamento: " + payment.Tefs.CardBrandCode + " - " + transacaoTEF.TipoPagamentoTEF);

                transacaoTEF.CodigoEstabelecimento = payment.Tefs.AcquirerCnpj;
                transacaoTEF.NSU_DTEF = payment.Tefs.NsuNumber;
                transacaoTEF.NSUHost = payment.Tefs.NsuAuthorizer;
                transacaoTEF.CodigoAutorizacao = payment.Tefs.AuthorizationCode;

                transacaoTEF.NumeroParcelas = Util.ToInt32(payment.Tefs.Installments);
                transacaoTEF.ComprovanteVia1 = payment.Tefs.StoreTefReceipt;
                transacaoTEF.ComprovanteVia2 = payment.Tefs.CustomerTefReceipt;

                string data = payment.Tefs.Datetime;
                DateTime dateTime;
                dateTime = DateTime.Parse(payment.Tefs.Datetime);

                CultureInfo culture = new CultureInfo("pt-BR", false);

                transacaoTEF.DataHora = (Util.ToDateTime(dateTime.ToString(culture.DateTimeFormat)));
                transacaoTEF.Valor = payment.Value;

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentRede - Valor: " + transacaoTEF.Valor);

                DetalhePagamentoCartao detalhePagamentoCartao = Operacao.AdicionarPagamentoPreConta(transacaoTEF, numeroTerminal);

                detalhePagamentoCartao.AuthorizationCode = payment.Tefs.AuthorizationCode;
                detalhePagamentoCartao.TransactionId = payment.Tefs.TransactionId;

                FormaPagamento formaPagamento = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.CartaoCreditoDebito);

                Pagamento.AdicionarPagamento(preConta, formaPagamento, null, payment.Value, null, detalhePagamentoCartao, null, null);

                preConta.ValorTotalLiquido += payment.Value;

                PDV.VendaAtual.AdquirenteSmartPos = payment.TefModule;

                DAO.Salvar(PDV.VendaAtual);
            }
            catch (Exception e)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentRede - Erro ao salvar pagamento em cartão REDE");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCardPaymentRede - Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Records a QR payment. It finds this terminal's open QR record for
        /// payment.QrBeltaro.paymentId and marks it pending. It then builds a TransacaoQRBeltaro and a
        /// card detail from that record and adds a card Pagamento. If anything fails after the
        /// record is found, the catch voids the payment with the QR service and reopens the record.
        /// If no open record matches, the payment is only logged and nothing is added.
        /// </summary>
        static void AddQRBeltaroPayment(Payments payment, PreConta preConta, int numeroTerminal)
        {
            // The query runs outside the try, so a session or query error does not trigger the
            // void below. It propagates to AddPayment, whose catch logs it and skips saving the
            // bill. Take(1) stops SingleOrDefault from throwing when several open rows match.
            DetalhePgtoQrlinxSmartPos detalhePgtoQrlinxPosWiFi = Sistema.Sessao.QueryOver<DetalhePgtoQrlinxSmartPos>()
                .Where(d => d.PaymentId == payment.QrBeltaro.paymentId && d.NumeroTerminal == numeroTerminal && d.Situacao == (int) SituacoesTransacaoQRBeltaro.Aberta)
                .Take(1).SingleOrDefault();

            try
            {
                if (detalhePgtoQrlinxPosWiFi == null)
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddQRBeltaroPayment - Pagamento QRBeltaro não identificado");
                else 
                {
                    // Marked pending and saved before any other work, so a repeated request no
                    // longer finds this record as open while this one is in progress. On failure,
                    // the catch sets it back to open.
                    detalhePgtoQrlinxPosWiFi.Situacao = (int)SituacoesTransacaoQRBeltaro.Pendente;
                    DAO.Salvar(detalhePgtoQrlinxPosWiFi);

                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddQRBeltaroPayment - Adicionando pagamento QRBeltaro");

                    // The PendenciaTEF is created empty and is only attached to the transaction.
                    PendenciaTEF pendenciaTEF = new PendenciaTEF();
                    TransacaoQRBeltaro transacaoPendenteTEF = new TransacaoQRBeltaro();

                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + (string.Format(": SmartPOS/SmartPosPayments/AddQRBeltaroPayment - RelacaoCartoesPOSWiFi: Cartira {0}, Tipo Pagamento: {1}, valor: {2}",
                                                                    detalhePgtoQrlinxPosWiFi.WalletAuth, detalhePgtoQrlinxPosWiFi.FormaPagamento, payment.Value)));

                    transacaoPendenteTEF.CNPJRedeAdquirente = detalhePgtoQrlinxPosWiFi.CodigoEstabelecimento;
                    transacaoPendenteTEF.CodigoAutorizacao = detalhePgtoQrlinxPosWiFi.Auth;
                    transacaoPendenteTEF.IdEndToEnd = detalhePgtoQrlinxPosWiFi.EndToEndId;
                    transacaoPendenteTEF.ComprovanteVia1 = detalhePgtoQrlinxPosWiFi.ComprovanteVenda;
                    transacaoPendenteTEF.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
                    transacaoPendenteTEF.Confirmada = false;
                    transacaoPendenteTEF.DataHora = detalhePgtoQrlinxPosWiFi.DataHora;
                    transacaoPendenteTEF.ExigeConfirmacao = false;
                    transacaoPendenteTEF.NomeInstituicao = detalhePgtoQrlinxPosWiFi.WalletAuth;
                    // The QR payment id also serves as the host NSU, and the sale id as the
                    // control number. A QR payment is always recorded as a single cash-price
                    // installment.
                    transacaoPendenteTEF.NSUHost = detalhePgtoQrlinxPosWiFi.PaymentId;
                    transacaoPendenteTEF.NumeroControle = PDV.VendaAtual.Id;
                    transacaoPendenteTEF.NumeroParcelas = 1;
                    transacaoPendenteTEF.Pendencia = pendenciaTEF;

                    ConjuntoTransacoesQRBeltaro conjuntoTransacoesQRBeltaro = new ConjuntoTransacoesQRBeltaro();
                    conjuntoTransacoesQRBeltaro.Transacoes.Add(transacaoPendenteTEF);

                    conjuntoTransacoesQRBeltaro.DataHoraOperacao = DateTime.Now;
                    conjuntoTransacoesQRBeltaro.IdentificacaoOperacao = PDV.VendaAtual.Id;
                    conjuntoTransacoesQRBeltaro.Venda = PDV.VendaAtual;

                    // Replaces PDV's QR transaction set with a new set holding only this
                    // transaction. If one sale has several QR payments, only the last one remains
                    // there.
                    PDV.ConjuntoTransacoesQRBeltaro = conjuntoTransacoesQRBeltaro;

                    FormaPagamento formaPagamento = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.CartaoCreditoDebito);

                    // This call also saves the QR record with the card and TEF function it
                    // resolves. It returns null when it fails internally. The assignment to
                    // SituacaoPgtoQRBeltaro below then throws, which sends control to the catch that
                    // voids the payment.
                    DetalhePagamentoCartao detalhePagamentoCartao = CarregaDetalhePagamentoCartao(transacaoPendenteTEF, detalhePgtoQrlinxPosWiFi.FormaPagamento, detalhePgtoQrlinxPosWiFi);

                    // Asks the QR service for the payment's current status and stores the status
                    // name on the card detail. Any exception from this lookup, or a null anywhere
                    // in the returned chain, sends control to the catch before the payment is
                    // added to the bill.
                    detalhePagamentoCartao.SituacaoPgtoQRBeltaro = QrBeltaro.ConsultaPagamentoQRBeltaro(detalhePgtoQrlinxPosWiFi.PaymentId).Dados.PaymentStatus.Name;

                    Pagamento.AdicionarPagamento(preConta, formaPagamento, null, payment.Value, null, detalhePagamentoCartao, null, null);

                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddQRBeltaroPayment - Valor: " + detalhePgtoQrlinxPosWiFi.Valor);

                    preConta.ValorTotalLiquido += payment.Value;

                    // Links the QR record to the sale and saves it again. This is the third save
                    // of that record in this method.
                    detalhePgtoQrlinxPosWiFi.Venda = PDV.VendaAtual;
                    DAO.Salvar(detalhePgtoQrlinxPosWiFi);

                    DAO.Salvar(detalhePagamentoCartao);
                }
            }
            catch (Exception e)
            {
                // Rollback path. It reinitialises the QR client and requests the void using the
                // sale's Guid, the payment id, the value, the terminal's time and the terminal
                // number. The result of the void is not checked. If the void itself throws, the
                // exception reaches AddPayment's catch and the bill is not saved.
                QrBeltaro.Inicializar();
                ResultadoMetodo resultado = QrBeltaro.realizarCancelamentoQRBeltaro(PDV.VendaAtual.Guid.ToString(), payment.QrBeltaro.paymentId, payment.Value, payment.QrBeltaro.dateTime, 0, numeroTerminal);

                // Guards the reset for the case where no record was found before the failure.
                if (detalhePgtoQrlinxPosWiFi != null)
                {
                    detalhePgtoQrlinxPosWiFi.Situacao = (int)SituacoesTransacaoQRBeltaro.Aberta;
                    DAO.Salvar(detalhePgtoQrlinxPosWiFi);
                }

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddQRBeltaroPayment - Erro ao salvar pagamento QR Beltaro");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddQRBeltaroPayment - Exception: " + e.Message);

            }
        }

        /// <summary>
        /// Records a sale charged to the customer's account. It builds a Requisicao dated today,
        /// using the last cash register's movement date, the customer looked up by
        /// sale.Customers.Id and the bill's Conveniado. It then adds that Requisicao as a NotaPrazo
        /// Pagamento. A null sale.Customers throws and drops the payment, and an unknown customer
        /// id leaves Cliente null.
        /// </summary>
        public static void AddTermSalePayment(SaleRequest sale, Payments payment, PreConta preConta)
        {
            try
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddTermSalePayment - Adicionando pagamento Venda Prazo");

                Requisicao requisicao = new Requisicao();
                requisicao.EmpresaId = Sistema.Empresa.Id;
                requisicao.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
                requisicao.DataInclusao = DateTime.Today;
                // The cast to short keeps only the low 16 bits of the PDV id.
                requisicao.NumeroPDV = (short)Sistema.PDV.Id;
                requisicao.Valor = payment.Value;
                requisicao.Situacao = SituacoesNotaPrazo.Aberta;
                requisicao.Cliente = Sistema.Sessao.QueryOver<Cliente>().Where(c => c.Id == sale.Customers.Id).Take(1).SingleOrDefault();
                requisicao.Conveniado = preConta.Conveniado;

                // Hyphens and surrounding spaces are removed, so "ABC-1234 " becomes "ABC1234". A
                // blank plate leaves Placa unset.
                if (!Util.IsNullOrTrimEmpty(sale.Customers.Plate))
                    requisicao.Placa = sale.Customers.Plate.Replace("-", "").Trim();

                DetalhePagamentoNotaPrazo detalhePagamentoNotaPrazo = new DetalhePagamentoNotaPrazo();

                FormaPagamento formaPagamento = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.NotaPrazo);

                // This overload takes the sale first and the Requisicao in its own slot. The card
                // detail slots stay null.
                Pagamento.AdicionarPagamento(PDV.VendaAtual, preConta, formaPagamento, null, requisicao.Valor, null, null, requisicao, null);

                preConta.ValorTotalLiquido += payment.Value;

                PDV.VendaAtual.AdquirenteSmartPos = payment.TefModule;

                DAO.Salvar(PDV.VendaAtual);
            }
            catch (Exception e)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddTermSalePayment - Erro ao salvar pagamento Venda Prazo");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddTermSalePayment - Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Records a cash payment. The Pagamento amount is Value plus Troco, but only Value counts
        /// toward the bill's net total. For example, Value 50 and Troco 20 record a Pagamento of 70
        /// and add 50 to the total.
        /// </summary>
        public static void AddCashPayment(Payments payment, PreConta preConta)
        {
            try
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddTermSalePayment/AddCashPayment - Adicionando pagamento em Dinheiro");

                // Zero passes this test, so any non-negative change replaces PDV's change
                // authorisation with a new one holding exactly this amount. With a negative Troco
                // the previous authorisation stays in place, and the amount recorded is below
                // Value.
                if (payment.Troco >= 0)
                {
                    PDV.ControleValoresAutorizadosParaTroco = new ControleValoresAutorizadosParaTroco();
                    PDV.ControleValoresAutorizadosParaTroco.ValorTrocoDinheiroAutorizado = payment.Troco;
                }

                double valor = payment.Value + payment.Troco;

                FormaPagamento formaPagamento = Melnorel.RenlaZa.Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Dinheiro);

                Pagamento.AdicionarPagamento(preConta, formaPagamento, null, valor, null, null, null, null);

                preConta.ValorTotalLiquido += payment.Value;

                PDV.VendaAtual.AdquirenteSmartPos = payment.TefModule;

                DAO.Salvar(PDV.VendaAtual);
            }
            catch (Exception e)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCashPayment - Erro ao salvar pagamento em Dinheiro");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/AddCashPayment - Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the payment's Id as a FormaDePagamentoSmartPOS and maps it to a TEF transaction
        /// type. Credit and debit map to their TEF types, while voucher and any other id give
        /// DESCONHECIDO. The TEF data is never consulted, so a card's debit or credit type depends
        /// only on the payment id the terminal sends.
        /// </summary>
        public static TiposPagamentoTEF CarregaTipoPagamentoTEF(Payments payment)
        {
            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/CarregaTipoPagamentoTEF - Carregando os tipos de pagamento TEF");

            TiposPagamentoTEF tipoPagamentoTEF = TiposPagamentoTEF.Desconhecido;

            try
            {
                switch ((FormaDePagamentoSmartPOS)payment.Id)
                {                    
                    case FormaDePagamentoSmartPOS.Credito:
                        tipoPagamentoTEF = TiposPagamentoTEF.TransacaoCredito;
                        break;
                    case FormaDePagamentoSmartPOS.Debito:
                        tipoPagamentoTEF = TiposPagamentoTEF.TransacaoDebito;
                        break;
                    case FormaDePagamentoSmartPOS.Voucher:
                        tipoPagamentoTEF = TiposPagamentoTEF.Desconhecido;
                        break;
                }
            }
            catch (Exception e)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/CarregaTipoPagamentoTEF - Erro ao carregar tipo de pagamento (débito/crédito/voucher)");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/SmartPosPayments/CarregaTipoPagamentoTEF - Exception: " + e.Message);
            }

            return tipoPagamentoTEF;
        }

        /// <summary>
        /// Builds the card detail for a QR payment. As a side effect, it stores the resolved Cartao
        /// and TEF function on the QR record and saves that record. It logs any exception and
        /// returns null, so callers must treat null as failure.
        /// </summary>
        public static DetalhePagamentoCartao CarregaDetalhePagamentoCartao(TransacaoQRBeltaro transacaoQRBeltaro, string formaPgto, DetalhePgtoQrlinxSmartPos detalhePgtoQrlinxSmartPos)
        {
            try
            {
                DetalhePagamentoCartao pagamentoCartao = new DetalhePagamentoCartao();

                pagamentoCartao.GerenciadorId = (int)GerenciadoresTEF.QRBeltaro;

                pagamentoCartao.AuthorizationCode = transacaoQRBeltaro.PaymentId;
                pagamentoCartao.NomeRede = transacaoQRBeltaro.NomeInstituicao;
                pagamentoCartao.NSUHost = transacaoQRBeltaro.NSUHost;
                pagamentoCartao.NSUSistemaTEF = transacaoQRBeltaro.NSUHost;

                // When the end-to-end id is present, it is stored as CodigoAutorizacao in place of
                // the authorisation code.
                if (!transacaoQRBeltaro.IdEndToEnd.IsNullOrEmpty())
                    pagamentoCartao.CodigoAutorizacao = transacaoQRBeltaro.IdEndToEnd;
                else
                    pagamentoCartao.CodigoAutorizacao = transacaoQRBeltaro.CodigoAutorizacao;

                pagamentoCartao.Comprovante1Via = transacaoQRBeltaro.ComprovanteVia1;
                pagamentoCartao.DataHoraTransacao = transacaoQRBeltaro.DataHora;
                pagamentoCartao.NomeCartao = transacaoQRBeltaro.NomeInstituicao;
                pagamentoCartao.CNPJRedeAdquirente = transacaoQRBeltaro.CNPJRedeAdquirente;
                // This may be null when card identification fails, and that null is copied to the
                // QR record too.
                pagamentoCartao.Cartao = IdentificarCartaoSemSelecao(transacaoQRBeltaro, detalhePgtoQrlinxSmartPos);

                pagamentoCartao.TipoTEFNumerico = 3;
                detalhePgtoQrlinxSmartPos.Cartao = pagamentoCartao.Cartao;

                // Only the exact uppercase strings below set a TEF function. Any other value
                // leaves both fields at their defaults, and the record is still saved.
                switch (formaPgto)
                {
                    case "PIX":
                        pagamentoCartao.FuncaoEspecificaTEFNumerica = (short)FuncoesEspecificasTEF.PAGAMENTO_QRLINX_PIX;
                        detalhePgtoQrlinxSmartPos.FuncaoTefUsadaNumerica = (int)FuncoesEspecificasTEF.PAGAMENTO_QRLINX_PIX;
                        break;
                    case "CREDITO":
                        pagamentoCartao.FuncaoEspecificaTEFNumerica = (short)FuncoesEspecificasTEF.PAGAMENTO_QRLINX_CREDITO;
                        detalhePgtoQrlinxSmartPos.FuncaoTefUsadaNumerica = (int)FuncoesEspecificasTEF.PAGAMENTO_QRLINX_CREDITO;
                        break;
                    case "DEBITO":
                        pagamentoCartao.FuncaoEspecificaTEFNumerica = (short)FuncoesEspecificasTEF.PAGAMENTO_QRLINX_DEBITO;
                        detalhePgtoQrlinxSmartPos.FuncaoTefUsadaNumerica = (int)FuncoesEspecificasTEF.PAGAMENTO_QRLINX_DEBITO;
                        break;
                    case "SALDO":
                        pagamentoCartao.FuncaoEspecificaTEFNumerica = (short)FuncoesEspecificasTEF.PAGAMENTO_QRLINX_SALDO;
                        detalhePgtoQrlinxSmartPos.FuncaoTefUsadaNumerica = (int)FuncoesEspecificasTEF.PAGAMENTO_QRLINX_SALDO;
                        break;
                }
                DAO.Salvar(detalhePgtoQrlinxSmartPos);

                return pagamentoCartao;
            }
            catch (Exception e)
            {
                CacheDados.gravaLogSmartPos("Erro ao preencher detalhe pagamento cartao qrlinx: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Finds the Cartao for a QR transaction without operator selection, by calling
        /// Cartao.IdentificarCartaoUtilizadoQRBeltaro with false. The changed and existing flags that
        /// call reports are discarded. Any exception is logged and null is returned.
        /// </summary>
        private static Cartao IdentificarCartaoSemSelecao(TransacaoQRBeltaro transacaoQRlinx, DetalhePgtoQrlinxSmartPos detalhePgtoQrlinxSmartPos)
        {
            try
            {
                bool Alterado, Existente;

                return Melnorel.RenlaZa.Business.Cartao.IdentificarCartaoUtilizadoQRBeltaro(transacaoQRlinx, false, out Alterado, out Existente);
            }
            catch (Exception e)
            {
                CacheDados.gravaLogSmartPos("Erro ao encontrar cartão qrlinx: " + e.Message);
                return null;
            }
        }
    }
}
