/*
 * Turns a terminal's stored sales into printable fiscal receipts, and also lists, cancels and
 * closes those sales. Printing starts at SolicitaReciboFiscal, which loads the sale and flags
 * credit-type payments. It then reads the fiscal XML through ObterTextoCupomFiscal and builds the
 * receipts in MontarCuponsFiscaisDanfePeloXml, where the app version picks between flat text and
 * command lists; PreencheImpressao then adds cancelled QR payments. CancelaVenda checks the user
 * and calls CancelarVenda, which undoes the fiscal document, the payments and the fuelling holds.
 * FinalizarOperacao turns an open pre-conta into a sale and rolls back on failure. Width, credit
 * flag and SAT layout are instance state read by later steps, while the static VendaAtual is
 * shared by every caller.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;
using Melnorel.RenlaZa.SAT;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion.Lambda;
using NHibernate.SqlCommand;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using static Melnorel.RenlaZa.POSWiFi.Business.SmartPOS.CupomFiscalResponse;
using Melnorel.RenlaZa.POSWiFi.Business.Services;
using NHibernate.Criterion;
using System.Data;
using RegexOptions = System.Text.RegularExpressions.RegexOptions;
using Iesi.Collections.Generic;
using Venda = Melnorel.RenlaZa.Data.Venda;
using Pagamento = Melnorel.RenlaZa.Data.Pagamento;
using PreConta = Melnorel.RenlaZa.Data.PreConta;
using Usuario = Melnorel.RenlaZa.Data.Usuario;
using NFCe = Melnorel.RenlaZa.Data.NFCe;
using Produto = Melnorel.RenlaZa.Data.Produto;
using Payments = Melnorel.RenlaZa.POSWiFi.Business.SmartPOS.Payments;
using Receipts = Melnorel.RenlaZa.POSWiFi.Business.SmartPOS.CupomFiscalResponse.Receipts;
using Commands = Melnorel.RenlaZa.POSWiFi.Business.SmartPOS.CupomFiscalResponse.Commands;
using FormaPagamento = Melnorel.RenlaZa.Data.FormaPagamento;
using CondicaoPagamento = Melnorel.RenlaZa.Data.CondicaoPagamento;
using DocumentoFiscal = Melnorel.RenlaZa.Business.DocumentoFiscal;
using PDV = Melnorel.RenlaZa.Business.PDV;
using Cheque = Melnorel.RenlaZa.Data.Cheque;
using Requisicao = Melnorel.RenlaZa.Data.Requisicao;
using CartaFrete = Melnorel.RenlaZa.Data.CartaFrete;
using Cartao = Melnorel.RenlaZa.Data.Cartao;
using FichaPreConta = Melnorel.RenlaZa.Data.FichaPreConta;
using Funcionario = Melnorel.RenlaZa.Data.Funcionario;
using EnvioEmail = Melnorel.RenlaZa.Business.EnvioEmail;

namespace Melnorel.RenlaZa.POSWiFi.Business.Services
{
    /// <summary>
    /// Instance properties carry the print settings from one step of a receipt request to the next,
    /// so the order in which the instance methods are called matters. The static members
    /// (VendaAtual, CancelarVenda, RealizarPagamento, CriaAbastecimentoAutomacao,
    /// VerificaTurnoAberto) work without an instance and share state across all callers.
    /// </summary>
    public class VendaService
    {
        /// <summary>
        /// Receipt width in characters. SolicitaReciboFiscal sets it and turns 0 into 38.
        /// GerarTextoExtratoCFeSAT asks the printer only while it is still 0. The SAT builders and
        /// all command-based builders read this value rather than a width argument, so it must be
        /// set before any of them run.
        /// </summary>
        private int _layoutColumns
        {
            get;
            set;
        }

        /// <summary>
        /// Becomes true when ContemPagamentoAPrazo matches a payment of the sale.
        /// MontarCuponsFiscaisDanfePeloXml then adds the extra term-payment output: text in
        /// invoiceReceipt for flat layouts, or a second receipt for command layouts. Nothing in
        /// this class sets it back to false.
        /// </summary>
        private bool NotaPrazo
        {
            get;
            set;
        }

        /// <summary>
        /// Static, so every instance and the static RealizarPagamento see the same sale.
        /// RealizarPagamento reads Iniciada from it and adds payments to it. It is a different
        /// object from PDV.VendaAtual, which FinalizarOperacao rebuilds for each closing.
        /// </summary>
        public static Venda VendaAtual
        {
            get;
            set;
        }

        /// <summary>
        /// SAT extract layout. GerarTextoExtratoCFeSAT stores the chosen model here, and
        /// SolicitaReciboFiscal forces MFe for credit-type sales. gerarCorpoExtratoCFeVenda prints
        /// the item list, subtotal adjustments and payment lines only when this is MFe.
        /// </summary>
        private ModelosImpressaoExtratoCFeSAT ModeloImpressaoExtratoCFeSATSelecionado
        {
            get;
            set;
        }

        /// <summary>
        /// Builds the receipt response for one sale. On failure it returns null and sets
        /// mensagemErro: 'Venda não finalizada.' when the sale is not found, or the print error
        /// when no XML text could be used. The credit check must come before TratarImpressao,
        /// because it sets NotaPrazo and the global DANFE model that the receipt builders read.
        /// </summary>
        public CupomFiscalResponse SolicitaReciboFiscal(string codigoVenda, int layoutColumns, int numeroTerminal, out string mensagemErro)
        {
            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/SolicitaReciboFiscal - Iniciando método SolicitaReciboFiscal");
            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/SolicitaReciboFiscal - Código da venda {codigoVenda}");

            mensagemErro = "";

            // Only zero falls back to 38 columns. Any other value, including a negative one, is
            // kept as the width for every builder that follows.
            _layoutColumns = layoutColumns == 0 ? 38 : layoutColumns;

            Venda venda = new Venda();
            // A 36-character code, the length of a hyphenated GUID string, is looked up as the
            // SmartPOS sale id; anything else goes to the numeric lookup. For example, '1523' goes
            // to ObterVendaPorId, while a full GUID goes to ObterVendaPorVendaSmartPosId.
            if(codigoVenda.Length == 36)
            {
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/SolicitaReciboFiscal - Recuperando venda pelo GUID: {codigoVenda}");
                venda = VendaSmartPos.ObterVendaPorVendaSmartPosId(codigoVenda, true, true);
            }
            else
            {
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/SolicitaReciboFiscal - Recuperando venda pelo ID: {codigoVenda}");
                venda = VendaSmartPos.ObterVendaPorId(codigoVenda, true);
            }

            CupomFiscalResponse cupomFiscalResponse = null;

            if (venda != null)
            {
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}" + string.Format(": SmartPOS/VendaService/SolicitaReciboFiscal - Venda ID {0} recuperada", venda.Id));
                // Any payment matched by ContemPagamentoAPrazo forces both the DANFE and the SAT
                // layouts to MFe. The item list then prints next to the extra term-payment
                // receipt.
                if (ContemPagamentoAPrazo(venda.Pagamentos.ToList()))
                {
                    NotaPrazo = true;
                    // This is a static setting on the NFCe business class, not on this instance,
                    // so it stays MFe for later prints in the same process as well.
                    Melnorel.RenlaZa.Business.NFCe.ModeloImpressaoDanfeSelecionado = ModelosImpressaoDanfeNFCe.ModeloMFe;
                    ModeloImpressaoExtratoCFeSATSelecionado = ModelosImpressaoExtratoCFeSAT.MFe;
                }

                // TratarImpressao leaves the response null when ObterTextoCupomFiscal found no
                // usable XML text for the document type.
                TratarImpressao(venda, out cupomFiscalResponse);
                
                if(cupomFiscalResponse == null)
                {
                    mensagemErro = "Erro na Impressão do cupom.";
                }
            }
            else
            {
                mensagemErro = "Venda não finalizada.";
            }

            // The cancelled QR payments are only added to a real response, because
            // PreencheImpressao looks them up by the response's saleId.
            if (cupomFiscalResponse != null)
                cupomFiscalResponse = PreencheImpressao(cupomFiscalResponse);

            return cupomFiscalResponse;
        }

        /// <summary>
        /// Appends a receipt for the sale's QR payments that are in state 2, the value
        /// CancelarVenda writes when it cancels one. All such payments go into a single addText
        /// command under a single receipt. That list replaces whatever receipt list the response
        /// already held. With no cancelled payment the response comes back unchanged.
        /// </summary>
        private CupomFiscalResponse PreencheImpressao(CupomFiscalResponse resultadoCupom)
        {
            List<Receipts> receipts = new List<Receipts>();
            List<Commands> commands = new List<Commands>();
            List<string> linhaComprovante = new List<string>();

            // Loads every QR payment detail tied to the response's saleId, so
            // MontarCuponsFiscaisDanfePeloXml must already have set that id.
            List<DetalhePgtoQrlinxSmartPos> listaDetalhesPagamentos = ((IQueryOver<DetalhePgtoQrlinxSmartPos, DetalhePgtoQrlinxSmartPos>)Sistema.Sessao.QueryOver<DetalhePgtoQrlinxSmartPos>().Where(p => p.Venda.Id == resultadoCupom.saleId)).List().ToList();
            // Stays true until a cancelled detail has added its lines; it then decides below
            // whether a receipt is built at all.
            bool linhasNaoAdicionada = true;
            foreach (var detalhePagamento in listaDetalhesPagamentos)
            {
                // The printed lines repeat the ComprovanteCancelamento text that CancelarVenda
                // stores. Each block ends with a dashed line so that several cancellations read as
                // separate blocks.
                if(detalhePagamento.Situacao == 2) //Verifica se é cancelamento
                {
                    linhasNaoAdicionada = false;
                    linhaComprovante.Add("CANCELAMENTO QR BELTARO");
                    linhaComprovante.Add($"Comprovante de cancelamento: {resultadoCupom.saleId}");
                    linhaComprovante.Add($"ID transacao: " + detalhePagamento.PaymentId);
                    linhaComprovante.Add($"Metodo de pagamento: " + detalhePagamento.FormaPagamento);
                    linhaComprovante.Add($"Codigo do terminal: " + detalhePagamento.CodigoTerminal);
                    linhaComprovante.Add($"CNPJ da loja: " + detalhePagamento.CodigoEstabelecimento);
                    linhaComprovante.Add($"Data e hora: {detalhePagamento.DataHora}");
                    linhaComprovante.Add($"Modulo: " + detalhePagamento.Modalidade);
                    // 'F' uses the culture's default decimal count and separator, for example 12.5
                    // gives '12.50' or '12,50' depending on the machine culture.
                    linhaComprovante.Add($"Valor: " + detalhePagamento.Valor.ToString("F"));
                    linhaComprovante.Add("Esta transacao foi desfeita e sera");
                    linhaComprovante.Add("estornada em ate 48h");
                    linhaComprovante.Add("---------------------");
                }
            }

            if (!linhasNaoAdicionada)
            {
                commands.Add(new Commands()
                {
                    command = "addText",
                    value = linhaComprovante
                });

                receipts.Add(new Receipts()
                {
                    name = $"Venda cencalada id: {resultadoCupom.saleId}",
                    commands = commands
                });
                
                linhaComprovante = null;
                commands = null;
                
                // This assignment drops any receipts that MontarCuponsFiscaisDanfePeloXml put in
                // the list. A new-model sale with a cancelled QR payment therefore returns only
                // the cancellation receipt.
                resultadoCupom.receipt = receipts;
            }

            return resultadoCupom;
        }

        /// <summary>
        /// True when any one of the three PDV checks matches the payment list. The result decides
        /// whether the term-payment layouts and NotaPrazo are switched on.
        /// </summary>
        private bool ContemPagamentoAPrazo(List<Pagamento> pagamentos)
        {
            return ((PDV.ContemPagamentoNotaPrazo(pagamentos) || PDV.ContemPagamentoCartaFrete(pagamentos))
                || PDV.ContemPagamentoCrediario(pagamentos));
        }

        /// <summary>
        /// There is no condition here: every text field of the response has its accents stripped
        /// through Util.RemoverAcentos.
        /// </summary>
        private string removerAcentosSeNecessario(string texto)
        {
            return Util.RemoverAcentos(texto);
        }

        /// <summary>
        /// Same lookup rule as SolicitaReciboFiscal, except that the GUID path passes false as its
        /// last argument. FinalizarOperacao uses it to find a sale already created for the
        /// request's Uid before closing a new one.
        /// </summary>
        private Venda GetVenda(string codigoVenda)
        {
            Venda venda;
            if(codigoVenda.Length == 36)
            {
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/GetVenda - Procurando venda pelo GUID: {codigoVenda}");
                venda = VendaSmartPos.ObterVendaPorVendaSmartPosId(codigoVenda, true, false);
            }
            else
            {
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/GetVenda - Procurando venda pelo ID: {codigoVenda}");
                venda = VendaSmartPos.ObterVendaPorId(codigoVenda, true);
            }
            return venda;
        }

        public CupomFiscalResponse MontarCuponsFiscaisDanfePeloXml(Venda venda, string xml, int numeroColunasImpressao, FormatacoesTextoImpressao formatacaoComprimida)
        {
            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/MontarCuponsFiscaisDanfePeloXml - Iniciando montagem do cupom");

            string qrCode = string.Empty;
            string taxReceiptContingency = string.Empty;
            string barcode = string.Empty;
            var request = new CupomFiscalResponse();
            string notaPrazoPagamento = string.Empty;

            var vsNormalizada = Sistema.VersaoSmart.Replace("APK-Version:", string.Empty).Trim();
            if (Util.IsNullOrEmpty(vsNormalizada))
                vsNormalizada = "1.0.41.0";
            var versaoSmart = new Version(vsNormalizada);

            // Cut-off version: anything equal to or below it still receives flat-text receipts.
            var versaoModeloAntigo = new Version("1.0.40.0");

            StringBuilder extrato = new StringBuilder();
            if (venda.NomeTipoDocumentoFiscal == "NFC-e") //Danfe NFCe
            {
                // Flat-text path. The header and the body are joined in extrato. The header also
                // returns the contingency block through taxReceiptContingency, and the body
                // returns the QR code text.
                if(versaoSmart <= versaoModeloAntigo)
                {
                    Util.GerarLog(TiposLog.SmartPOS, $"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/MontarCuponsFiscaisDanfePeloXml - Cupom NFCe modelo antigo");
                    Util.GerarLog(TiposLog.SmartPOS, $"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/MontarCuponsFiscaisDanfePeloXml - Gerando cabeçalho danfe NFCe");
                    extrato.Append(ComprovanteSmartPos.gerarCabecalhoDanfeNFCe(venda, xml, numeroColunasImpressao, formatacaoComprimida, out taxReceiptContingency));
                    Util.GerarLog(TiposLog.SmartPOS, $"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/MontarCuponsFiscaisDanfePeloXml - Gerando corpo danfe NFCe");
                    extrato.Append(ComprovanteSmartPos.gerarCorpoDanfeNFCeVenda(venda, xml, numeroColunasImpressao, formatacaoComprimida, out qrCode));
                    if (NotaPrazo)
                    {
                        Util.GerarLog(TiposLog.SmartPOS, $"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/MontarCuponsFiscaisDanfePeloXml - Montando cupom Nota Prazo NFCe");
                        // The text-only term receipt is kept here and sent later as
                        // invoiceReceipt.
                        notaPrazoPagamento = ComprovanteSmartPos.DefinirTextoComplementarCupomNFCe(venda, _layoutColumns, xml);
                    }
                }
                else
                {
                    Util.GerarLog(TiposLog.SmartPOS, $"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/MontarCuponsFiscaisDanfePeloXml - Cupom NFCe modelo novo");

                    // Command-based path: each receipt is a named list of printer commands built
                    // from the XML at the _layoutColumns width.
                    var receipt = new List<CupomFiscalResponse.Receipts>();

                    receipt.Add(new CupomFiscalResponse.Receipts()
                    {
                        name = "Impressão cupom venda NFCe",
                        commands = ComprovanteSmartPosModeloNovo.gerarExtratoNFCeVendaModeloNovo(venda, xml, _layoutColumns)
                    });

                    if (NotaPrazo)
                    {
                        // Kept empty because the term receipt travels as a second receipt entry
                        // rather than as invoiceReceipt text.
                        notaPrazoPagamento = "";
                        receipt.Add(new CupomFiscalResponse.Receipts()
                        {
                            name = "Impressão comprovante Venda Prazo",
                            commands = ComprovanteSmartPosModeloNovo.gerarExtratoNotaPrazoNFCeNFeVendaModeloNovo(venda, xml, _layoutColumns),
                            message = "Imprimindo comprovante Venda Prazo!"
                        });
                    }
                    request.receipt = receipt;
                }
            }
            else if (venda.NomeTipoDocumentoFiscal == "NF-e")
            {
                // NF-e has no version switch: the simplified DANFE and the optional term receipt
                // are always command lists.
                Util.GerarLog(TiposLog.SmartPOS, $"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/MontarCuponsFiscaisDanfePeloXml - Montando Danfe NFe");
                var receipt = new List<CupomFiscalResponse.Receipts>();

                receipt.Add(new CupomFiscalResponse.Receipts()
                {
                    name = "DANFE Simplificada",
                    commands = ComprovanteSmartPosModeloNovo.gerarExtratoNFeVenda(venda, xml, _layoutColumns)
                });

                if (NotaPrazo)
                {
                    notaPrazoPagamento = "";
                    receipt.Add(new CupomFiscalResponse.Receipts()
                    {
                        name = "Impressão comprovante Venda Prazo SAT",
                        commands = ComprovanteSmartPosModeloNovo.gerarExtratoNotaPrazoNFCeNFeVendaModeloNovo(venda, xml, _layoutColumns),
                        message = "Imprimindo comprovante Venda Prazo!"
                    });
                }
                request.receipt = receipt;
            }
            else //Cupom Fiscal SAT
            {
                // The flat SAT path always asks for the MFe model, whatever
                // ModeloImpressaoExtratoCFeSATSelecionado holds, and it also returns the barcode
                // text.
                if(versaoSmart <= versaoModeloAntigo)
                {
                    Util.GerarLog(TiposLog.SmartPOS, $"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/MontarCuponsFiscaisDanfePeloXml - Montando cupom SAT modelo antigo.");

                    extrato.Append(gerarTextoExtratoCFeSAT(venda, xml, ModelosImpressaoExtratoCFeSAT.MFe,
                        _layoutColumns, out qrCode, out barcode));

                    if (NotaPrazo)
                    {
                        Util.GerarLog(TiposLog.SmartPOS, $"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/MontarCuponsFiscaisDanfePeloXml - Montando cupom Nota Prazo SAT");
                        notaPrazoPagamento = ComprovanteSmartPos.DefinirTextoComplementarCupomSAT(venda, _layoutColumns, xml);
                    }
                }
                else
                {
                    Util.GerarLog(TiposLog.SmartPOS, $"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/MontarCuponsFiscaisDanfePeloXml - Montando cupom SAT modelo novo.");

                    var receipt = new List<CupomFiscalResponse.Receipts>();
                    receipt.Add(new CupomFiscalResponse.Receipts()
                    {
                        name = "Impressão cupom venda SAT",
                        commands = ComprovanteSmartPosModeloNovo.gerarExtratoCFeVendaModeloNovo(venda, xml, _layoutColumns)
                    });

                    if (NotaPrazo)
                    {
                        notaPrazoPagamento = "";
                        receipt.Add(new CupomFiscalResponse.Receipts()
                        {
                            name = "Impressão comprovante Venda Prazo SAT",
                            commands = ComprovanteSmartPosModeloNovo.gerarExtratoNotaPrazoCFeVendaModeloNovo(venda, xml, _layoutColumns),
                            message = "Imprimindo comprovante Venda Prazo!"
                        });
                    }

                    request.receipt = receipt;
                    // The receipt list is written to the log as JSON, so the exact commands sent
                    // to the app can be checked.
                    Util.GerarLog(TiposLog.SmartPOS, Util.ToJson(request.receipt));
                }
            }

            // These fields are set on every path. On the command paths extrato is empty, so
            // taxReceipt becomes an empty string.
            request.saleId = venda.Id;
            // '@@tipo_via@@' is the marker the NFC-e body writes; it is turned into a centred 'Via
            // consumidor' line before the accents are removed.
            request.taxReceipt = removerAcentosSeNecessario(extrato.ToString().Replace("@@tipo_via@@", Util.CentralizarTexto("Via consumidor", _layoutColumns)));
            request.qrCode = qrCode;
            request.taxReceiptContingency = removerAcentosSeNecessario(taxReceiptContingency);
            request.invoiceReceiptCopies = 1;
            request.invoiceReceipt = removerAcentosSeNecessario(notaPrazoPagamento);
            request.barcode = barcode;
            // TEF receipts stored on the sale are passed through unchanged.
            request.customTefReceipts = venda.CustomTefReceipts;

            return request;
        }

        /// <summary>
        /// Thin wrapper that returns the result of ObterTextoCupomFiscal through an out parameter;
        /// that result is null when no XML text was found.
        /// </summary>
        public void TratarImpressao(Venda venda, out CupomFiscalResponse resultadoCupom)
        {
            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/TratarImpressao - Tratando impressão do cupom");
            resultadoCupom = ObterTextoCupomFiscal(venda);
        }

        /// <summary>
        /// Reads the document XML by fiscal type. If the text is not blank, it builds the receipt
        /// at the stored width with compressed formatting. NFC-e and the default branch, which also
        /// covers NF-e, read the stored XML in the same way. CF-e reads the backup file found on
        /// disk.
        /// </summary>
        private CupomFiscalResponse ObterTextoCupomFiscal(Venda venda)
        {
            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/ObterTextoCupomFiscal - Obtendo texto do cupom");
            string arquivoXMLDocumentoFiscal = string.Empty;
            switch (venda.NomeTipoDocumentoFiscal)
            {
                case "NFC-e":
                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/ObterTextoCupomFiscal - Obtendo texto NFCe");
                    arquivoXMLDocumentoFiscal = DocumentoFiscal.ObterArquivoXmlDocumentoFiscal(venda);
                    break;
                case "CF-e":
                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/ObterTextoCupomFiscal - Obtendo texto Sat");
                    // The call first writes the file path into the out argument. The assignment
                    // then overwrites the same variable with the returned text, so the path is
                    // discarded and the returned text is what is used.
                    arquivoXMLDocumentoFiscal = GerarTextoExtratoCFeSAT(venda, ModelosImpressaoExtratoCFeSAT.MFe, out arquivoXMLDocumentoFiscal);
                    break;
                default:
                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/ObterTextoCupomFiscal - Obtendo texto NFe");
                    arquivoXMLDocumentoFiscal = DocumentoFiscal.ObterArquivoXmlDocumentoFiscal(venda);
                    break;
            }

            CupomFiscalResponse strDocFiscal = null;
            // Blank or whitespace-only text gives a null response, which SolicitaReciboFiscal
            // reports as a print error.
            if (!Util.IsNullOrTrimEmpty(arquivoXMLDocumentoFiscal))
                strDocFiscal = MontarCuponsFiscaisDanfePeloXml(venda, arquivoXMLDocumentoFiscal, _layoutColumns, FormatacoesTextoImpressao.Comprimido);

            return strDocFiscal;
        }

        /// <summary>
        /// Renders the NFC-e header: CNPJ, company name, address, the fixed DANFE title and, for
        /// non-normal issue, a contingency status block. That block is also returned on its own
        /// through taxReceiptContingency, so the caller can print it separately.
        /// </summary>
        private string gerarCabecalhoDanfeNFCe(Venda venda, string xmlNFCe, int numeroColunasImpressao, FormatacoesTextoImpressao formatacaoComprimida, out string taxReceiptContingency)
        {
            StringBuilder extrato = new StringBuilder();
            StringBuilder endereco = new StringBuilder();
            var dadosLinha1 = new StringBuilder();
            XDocument docXml = new XDocument();

            try
            {
                docXml = XDocument.Parse(xmlNFCe);
                // Namespaces are removed so that plain names such as 'ide' and 'emit' match in
                // Descendants and Element.
                Util.RemoverTodosNamespaceXml(docXml);
            }
            catch (Exception exp)
            {
                CacheDados.gravaLogSmartPos(exp.Message);
            }

            // First() requires both an ide and an emit element and throws
            // InvalidOperationException when either is missing.
            var ide = docXml.Descendants("ide").First();
            var emit = docXml.Descendants("emit").First();
            var textoComprimido = new string(' ', numeroColunasImpressao);
            var separadorTracos = new string('-', numeroColunasImpressao);
            IList<string> linhas = new List<string>();

            // linha 1
            endereco.Append(emit.Element("enderEmit").Element("xLgr").Value.Trim()).Append(", ");
            // Street number and complement are optional and are skipped when absent or empty.
            // Without them the address reads like 'Rua A, Centro, Cidade, ' followed by the
            // formatted CEP.
            if (emit.Element("enderEmit").Element("nro") != null && !emit.Element("enderEmit").Element("nro").Value.IsNullOrEmpty())
                endereco.Append(emit.Element("enderEmit").Element("nro").Value.Trim()).Append(", ");

            if (emit.Element("enderEmit").Element("xCpl") != null && !emit.Element("enderEmit").Element("xCpl").Value.IsNullOrEmpty())
                endereco.Append(emit.Element("enderEmit").Element("xCpl").Value.Trim()).Append(", ");

            endereco.Append(emit.Element("enderEmit").Element("xBairro").Value.Trim()).Append(", ");
            endereco.Append(emit.Element("enderEmit").Element("xMun").Value.Trim()).Append(", ");
            endereco.Append(Util.FormatarCEP(emit.Element("enderEmit").Element("CEP").Value.Trim()));

            // linha 2
            dadosLinha1.Append("CNPJ " + Util.FormatarCNPJ((emit.Element("CNPJ").Value.Trim()))).Append(" ");

            // The text is split on newlines so that each part is centred on its own row; here it
            // holds only the CNPJ row.
            foreach (string str in dadosLinha1.ToString().Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
            {
                extrato.AppendLine(Util.CentralizarTexto(str, numeroColunasImpressao));
            }

            // linha 4
            linhas = Util.DividirTextoEmLinhas(emit.Element("xNome").Value.Trim(), numeroColunasImpressao);
            // Long company names are wrapped to the width first, and each row is then centred.
            foreach (string str in linhas)
                extrato.AppendLine(Util.CentralizarTexto(str, numeroColunasImpressao));

            // linha 5
            linhas = Util.DividirTextoEmLinhas(endereco.ToString(), numeroColunasImpressao);
            foreach (string str in linhas)
                extrato.AppendLine(Util.CentralizarTexto(str, numeroColunasImpressao));

            // linha 6
            extrato.AppendLine(separadorTracos);

            extrato.AppendLine(Util.CentralizarTexto("Documento Auxiliar da", numeroColunasImpressao));
            extrato.AppendLine(Util.CentralizarTexto("Nota Fiscal de Consumidor Eletrônica", numeroColunasImpressao));
            extrato.AppendLine(separadorTracos);

            // linhas em contingência
            StringBuilder auxTaxReceiptContingency = new StringBuilder();
            taxReceiptContingency = string.Empty;
            // Any tpEmis other than 1 writes the contingency lines both into the header and into
            // the separate contingency text.
            if (Util.ToInt32(ide.Element("tpEmis").Value) != 1) // diferente de normal
            {
                auxTaxReceiptContingency.AppendLine(separadorTracos);
                auxTaxReceiptContingency.AppendLine(Util.CentralizarTexto("EMITIDA EM CONTINGÊNCIA", numeroColunasImpressao));
                extrato.AppendLine(Util.CentralizarTexto("EMITIDA EM CONTINGÊNCIA", numeroColunasImpressao));

                // The authorised or pending line comes from the stored document's status, not from
                // the XML. A null venda always prints 'Pendente de autorização'.
                if (venda != null && (venda.DocumentoFiscal as NFCe).SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.Autorizada)
                {
                    auxTaxReceiptContingency.AppendLine(Util.CentralizarTexto("Autorizada", numeroColunasImpressao));
                    extrato.AppendLine(Util.CentralizarTexto("Autorizada", numeroColunasImpressao));
                }
                else
                {
                    auxTaxReceiptContingency.AppendLine(Util.CentralizarTexto("Pendente de autorização", numeroColunasImpressao));
                    extrato.AppendLine(Util.CentralizarTexto("Pendente de autorização", numeroColunasImpressao));
                }

                auxTaxReceiptContingency.AppendLine(separadorTracos);
                taxReceiptContingency = auxTaxReceiptContingency.ToString();

                extrato.AppendLine(separadorTracos);
            }

            return extrato.ToString();
        }

        /// <summary>
        /// Renders the NFC-e body from the XML: item lines (MFe model only), totals, payments and
        /// change, query URL, access key, consumer, number, series and date. It then adds the via
        /// marker, authorisation protocol, tax messages, contingency and homologation warnings, and
        /// free text. The QR code text is returned separately through strQrCode.
        /// </summary>
        private string gerarCorpoDanfeNFCeVenda(Venda venda, string xmlNFCe, int numeroColunasImpressao, FormatacoesTextoImpressao formatacaoComprimida, out string strQrCode)
        {
            StringBuilder extrato = new StringBuilder();
            var textoComprimido = new string(' ', numeroColunasImpressao);
            var separadorTracos = new string('-', numeroColunasImpressao);
            // The XML uses '.' for decimals, so a fixed separator is used for parsing: '5.899'
            // reads as 5.899 even on a comma-decimal culture.
            var formatacaoDecimal = new NumberFormatInfo();
            formatacaoDecimal.NumberDecimalSeparator = ".";

            double vlrTotal = 0;

            var docXml = XDocument.Parse(xmlNFCe);
            Util.RemoverTodosNamespaceXml(docXml);
            var ide = docXml.Descendants("ide").First();
            // The item detail only prints in the MFe model; other models go straight to the
            // totals.
            if (Melnorel.RenlaZa.Business.NFCe.ModeloImpressaoDanfeSelecionado == ModelosImpressaoDanfeNFCe.ModeloMFe)
            {
                extrato.AppendLine(Util.JustificarTexto(numeroColunasImpressao, "#", "COD", "DESC", "QTD", "UN", "VL UNIT", "VL TOTAL"));
                //busco os itens do xml
                extrato.AppendLine(separadorTracos);
                foreach (var det in docXml.Descendants("det"))
                {
                    var prod = det.Element("prod");
                    var imposto = det.Element("imposto");
                    // The item type is derived from the product code and decides the number
                    // formats used below.
                    var tipo = PDV.ObterTipoItemVenda(prod.Element("cProd").Value.Trim());
                    string cod;
                    // The EAN is used only when it contains at least one digit; a blank value or
                    // one without digits falls back to the internal product code cProd.
                    if (prod.Element("cEAN") != null && !Util.IsNullOrTrimEmpty(Util.ObterApenasNumeros(prod.Element("cEAN").Value)))
                        cod = prod.Element("cEAN").Value.Trim();
                    else
                        cod = prod.Element("cProd").Value.Trim();

                    string quantidade;
                    string valorUnitario;
                    // Fuel items round the quantity to three decimals and the unit price to three,
                    // then format the price with the profile's digit count. With profile 3,
                    // '5.8990' gives 5.899 and then '5.899'; with profile 2 the same value prints
                    // as '5.90'.
                    if (tipo == TipoItemVenda.Combustivel)
                    {
                        quantidade = Math.Round(Convert.ToDouble(prod.Element("qCom").Value.Trim(), formatacaoDecimal), 3).ToString("0.000");                        
                        string quantidadeColunasPreco = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.QuantidadeDigitosQuantidadeCombustivel).ToString();
                        valorUnitario = Math.Round(Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), formatacaoDecimal), 3).ToString("N" + quantidadeColunasPreco);
                    }
                    else
                    {
                        // Other items print the absolute quantity in default format, so '-2'
                        // prints as '2', and the unit price rounded to two decimals, for example
                        // '4.999' prints as '5.00'.
                        quantidade = Math.Abs(Convert.ToDouble(prod.Element("qCom").Value.Trim(), formatacaoDecimal)).ToString();
                        valorUnitario = Math.Round(Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), formatacaoDecimal), 2).ToString("0.00");
                    }

                    int numeroItemDocumentoFiscal = Convert.ToInt32(det.Attribute("nItem").Value.Trim());

                    // Items tied to a nozzle get 'B' plus the two-digit nozzle id in front of the
                    // description, for example nozzle 3 gives 'B03-GASOLINA'. The sale item is
                    // matched by its item number in the fiscal document.
                    string descricao = prod.Element("xProd").Value.Trim();
                    if (venda != null)
                    {
                        ItemVenda itemVenda = venda.Itens.FirstOrDefault(i => i.NumeroItemDocumentoFiscal == numeroItemDocumentoFiscal);
                        if (itemVenda != null && itemVenda.Bico != null && itemVenda.Bico.Id > 0)
                            descricao = "B" + itemVenda.Bico.Id.ToString("00") + "-" + descricao;
                    }

                    // Item text is the three-digit item number, code, description, quantity, unit,
                    // 'X' and unit price, for example '001 123 ARROZ 2 UN X 5.00 '.
                    StringBuilder linha1 = new StringBuilder();
                    linha1.Append(string.Format("{0:000}", numeroItemDocumentoFiscal)).Append(" ");
                    linha1.Append(cod).Append(" ");
                    linha1.Append(descricao).Append(" ");
                    linha1.Append(quantidade).Append(" ");
                    linha1.Append(prod.Element("uCom").Value.Trim()).Append(" ");
                    linha1.Append("X ");
                    linha1.Append(valorUnitario).Append(" ");

                    var valorLiquido = Convert.ToDouble(prod.Element("vProd").Value.Trim(), formatacaoDecimal);
                    var valTotItem = valorLiquido.ToString("0.00");

                    // The item total sits at the right edge, so the text may use the width minus
                    // the total's length minus one space. For example, 38 columns and a total of
                    // '12.50' leave 32 columns. A longer text is wrapped at 32, and only its last
                    // row is justified with the total.
                    if (linha1.Length > numeroColunasImpressao - valTotItem.Length - 1)
                    {
                        IList<string> linhasItem = Util.DividirTextoEmLinhas(linha1.ToString(), numeroColunasImpressao - valTotItem.Length - 1);
                        int i = 1;
                        foreach (var linhaItem in linhasItem)
                        {
                            if (i == linhasItem.Count)
                                extrato.AppendLine(Util.JustificarTexto(numeroColunasImpressao, linhaItem, valTotItem));
                            else
                                extrato.AppendLine(linhaItem);

                            i++;
                        }
                    }
                    else
                    {
                        extrato.AppendLine(Util.JustificarTexto(numeroColunasImpressao, linha1.ToString(), valTotItem));
                    }

                    var valFinalItem = valorLiquido;
                    // A per-item discount (vDesc) and extra charge (vOutro) each print as a signed
                    // line, followed by the net value. For example, vProd 10.00 with vDesc 1.50
                    // prints '-1.50' and then 'Valor líquido 8.50'.
                    if (prod.Element("vDesc") != null || prod.Element("vOutro") != null)
                    {
                        if (prod.Element("vDesc") != null)
                        {
                            double desconto = Convert.ToDouble(prod.Element("vDesc").Value.Trim(), formatacaoDecimal);
                            valFinalItem = Math.Round(valFinalItem - desconto, 2);
                            extrato.AppendLine(Util.JustificarTexto(numeroColunasImpressao, "Desconto", string.Format("{0:-0.00}", desconto)));
                        }
                        if (prod.Element("vOutro") != null)
                        {
                            double acrescimo = Convert.ToDouble(prod.Element("vOutro").Value.Trim(), formatacaoDecimal);
                            valFinalItem = Math.Round(valFinalItem + acrescimo, 2);
                            extrato.AppendLine(Util.JustificarTexto(numeroColunasImpressao, "Acréscimo", string.Format("{0:+0.00}", acrescimo)));
                        }

                        extrato.AppendLine(Util.JustificarTexto(numeroColunasImpressao, "Valor líquido", string.Format("{0:0.00}", valFinalItem)));
                    }

                    // The running total is rounded to cents after each item.
                    vlrTotal = Math.Round(vlrTotal + valFinalItem, 2);
                }
                extrato.AppendLine(separadorTracos);
            }
            // ICMSTot must exist. The item count printed is the number of det elements in the
            // document.
            var total = docXml.Descendants("ICMSTot").First();
            var qtdTotal = docXml.Descendants("det").Count();

            extrato.AppendLine(Util.JustificarTexto(numeroColunasImpressao, "Qtde. total de itens", qtdTotal.ToString()));

            // When the total group has a discount or extra-charge element, the gross vProd prints
            // first, and then each adjustment prints only if it is above zero.
            if (total.Element("vDesc") != null || total.Element("vOutro") != null)
            {
                extrato.AppendLine(Util.JustificarTexto(numeroColunasImpressao, "Valor total R$", string.Format("{0:0.00}", Convert.ToDouble(total.Element("vProd").Value, formatacaoDecimal))));
                if (Util.ToDouble(total.Element("vDesc").Value) > 0)
                    extrato.AppendLine(Util.JustificarTexto(numeroColunasImpressao, "Desconto R$", string.Format("{0:-0.00}", Convert.ToDouble(total.Element("vDesc").Value.Trim(), formatacaoDecimal))));
                if (Util.ToDouble(total.Element("vOutro").Value) > 0)
                    extrato.AppendLine(Util.JustificarTexto(numeroColunasImpressao, "Acréscimo R$", string.Format("{0:+0.00}", Convert.ToDouble(total.Element("vOutro").Value.Trim(), formatacaoDecimal))));
            }

            extrato.AppendLine(Util.JustificarTexto(numeroColunasImpressao, "Valor a Pagar R$", string.Format("{0:0.00}", Convert.ToDouble(total.Element("vNF").Value.Trim(), formatacaoDecimal))));
            extrato.AppendLine(Util.JustificarTexto(numeroColunasImpressao, "FORMA DE PAGAMENTO", "VALOR PAGO R$"));
            // Payments are read from detPag elements when any exist, otherwise directly from pag
            // elements. Change (vTroco) is printed only in the detPag branch.
            if (docXml.Descendants("detPag").IsNullOrEmpty())
            {
                foreach (var pag in docXml.Descendants("pag"))
                {
                    extrato.AppendLine(Util.JustificarTexto(numeroColunasImpressao, Fiscal.ObterDescricaoFormaPagamento(TiposDocumentoFiscal.NFCe, pag.Element("tPag").Value.Trim()), string.Format("{0:0.00}", Convert.ToDouble(pag.Element("vPag").Value.Trim(), formatacaoDecimal))));
                }
            }
            else
            {
                foreach (var pag in docXml.Descendants("detPag"))
                {
                    extrato.AppendLine(Util.JustificarTexto(numeroColunasImpressao, Fiscal.ObterDescricaoFormaPagamento(TiposDocumentoFiscal.NFCe, pag.Element("tPag").Value.Trim()), string.Format("{0:0.00}", Convert.ToDouble(pag.Element("vPag").Value.Trim(), formatacaoDecimal))));
                }

                if (!docXml.Descendants("vTroco").IsNullOrEmpty())
                    extrato.AppendLine(Util.JustificarTexto(numeroColunasImpressao, "Troco R$", string.Format("{0:0.00}", Convert.ToDouble(docXml.Descendants("vTroco").First().Value.Trim(), formatacaoDecimal))));
            }

            // Literal CDATA markers are removed from the QR text, leaving only the bare content
            // that is returned through strQrCode.
            var strCodigoQrCode = docXml.Descendants("qrCode").First().Value;
            strCodigoQrCode = strCodigoQrCode.Replace("<![CDATA[", "");
            strCodigoQrCode = strCodigoQrCode.Replace("]]>", "");

            //******************************
            //* rodapé básico            *//*
            //******************************/
            extrato.AppendLine(separadorTracos);
            extrato.AppendLine(Util.CentralizarTexto("Consulte pela Chave de Acesso em", numeroColunasImpressao));

            string urlConsulta = string.Empty;

            // First() requires a urlChave element. A blank URL skips the wrapped URL rows but
            // still keeps the heading line above.
            urlConsulta = docXml.Descendants("urlChave").First().Value;


            if (!Util.IsNullOrTrimEmpty(urlConsulta))
            {
                IList<string> linhas = Util.DividirTextoEmLinhas(urlConsulta, numeroColunasImpressao);
                foreach (var linha in linhas)
                {
                    extrato.AppendLine(Util.CentralizarTexto(linha, numeroColunasImpressao));
                }
            }


            // The access key is the infNFe Id without 'NFe', split into groups of four joined by
            // one space. For example, '12345678' becomes '1234 5678 ', and the trailing space is
            // then cut. Characters after the last full group of four are not appended.
            string chaveAcesso = docXml.Descendants("infNFe").First().Attribute("Id").Value.Trim().Replace("NFe", "");
            string chaveAcessoFormatada = "";
            string grupoChaveAcesso = "";

            foreach (char c in chaveAcesso.ToCharArray())
            {
                grupoChaveAcesso += c;
                if (grupoChaveAcesso.Length == 4)
                {
                    chaveAcessoFormatada = chaveAcessoFormatada + grupoChaveAcesso + new string(' ', 1);
                    grupoChaveAcesso = "";
                }
            }
            chaveAcessoFormatada = chaveAcessoFormatada.Substring(0, chaveAcessoFormatada.Length - 1);

            if (!Util.IsNullOrTrimEmpty(chaveAcessoFormatada))
            {
                IList<string> linhas = Util.DividirTextoEmLinhas(chaveAcessoFormatada, numeroColunasImpressao);
                foreach (var linha in linhas)
                {
                    extrato.AppendLine(Util.CentralizarTexto(linha, numeroColunasImpressao));
                }
            }

            string consumidorIdentificado = "";
            XElement elCliente;
            // The consumer line prefers CNPJ over CPF. With neither, or with no dest element, it
            // reads 'CONSUMIDOR NÃO IDENTIFICADO'.
            if (docXml.Descendants("dest").FirstOrDefault() != null)
            {
                elCliente = docXml.Descendants("dest").First();
                if (elCliente.Element("CNPJ") != null)
                    consumidorIdentificado = "- CNPJ " + Util.FormatarCNPJ(elCliente.Element("CNPJ").Value.Trim());
                else if (elCliente.Element("CPF") != null)
                    consumidorIdentificado = "- CPF " + Util.FormatarCPF(elCliente.Element("CPF").Value.Trim());
            }

            if (Util.IsNullOrTrimEmpty(consumidorIdentificado))
                consumidorIdentificado = "NÃO IDENTIFICADO";

            extrato.AppendLine(Util.CentralizarTexto("CONSUMIDOR " + consumidorIdentificado, numeroColunasImpressao));
            var dadosLinha2 = new StringBuilder();
            // Above 42 columns, number, series and date share one centred row; otherwise the date
            // gets a row of its own. The number is padded to nine digits and the series to three,
            // so nNF '123' and serie '1' give 'NFC-e nº 000000123 Série 001'.
            if (numeroColunasImpressao > 42)
            {
                dadosLinha2.Append("NFC-e nº " + ide.Element("nNF").Value.PadLeft(9, '0')).Append(" ");
                dadosLinha2.Append("Série " + ide.Element("serie").Value.PadLeft(3, '0')).Append(" ");
                dadosLinha2.Append(DateTime.Parse(ide.Element("dhEmi").Value).ToString("dd/MM/yyyy HH:mm:ss"));

                extrato.AppendLine(Util.CentralizarTexto(dadosLinha2.ToString(), numeroColunasImpressao));
            }
            else
            {
                dadosLinha2.Append("NFC-e nº " + ide.Element("nNF").Value.PadLeft(9, '0')).Append(" ");
                dadosLinha2.AppendLine("Série " + ide.Element("serie").Value.PadLeft(3, '0'));

                extrato.AppendLine(Util.CentralizarTexto(dadosLinha2.ToString(), numeroColunasImpressao));
                extrato.AppendLine(Util.CentralizarTexto(DateTime.Parse(ide.Element("dhEmi").Value).ToString("dd/MM/yyyy HH:mm:ss"), numeroColunasImpressao));
            }
            // MontarCuponsFiscaisDanfePeloXml later replaces this marker with the centred via
            // label.
            extrato.AppendLine("@@tipo_via@@");

            var protNFe = docXml.Descendants("infProt").FirstOrDefault();
            // The protocol number and authorisation date print only when infProt has a non-blank
            // nProt.
            if (protNFe != null && protNFe.Element("nProt") != null && !Util.IsNullOrTrimEmpty(protNFe.Element("nProt").Value))
            {
                extrato.AppendLine(Util.CentralizarTexto(string.Format("Protocolo de autorização: {0}", protNFe.Element("nProt").Value), numeroColunasImpressao));
                extrato.AppendLine(Util.CentralizarTexto(string.Format("Data de autorização: {0}", DateTime.Parse(protNFe.Element("dhRecbto").Value).ToString("dd/MM/yyyy HH:mm:ss")), numeroColunasImpressao));
            }

            if (protNFe != null && protNFe.Element("cMsg") != null && protNFe.Element("xMsg") != null)
            {
                string cMsg = protNFe.Element("cMsg").Value;
                string xMsg = protNFe.Element("xMsg").Value;
                // Only when cMsg is 200 and the registered UF is MS: the xMsg text is split on '|'
                // and each part is centred on its own row.
                if (Util.ToInt16(cMsg) == 200 && Sistema.ObterUFRegistro().ToUpper().Equals("MS"))
                {
                    string[] quebraVirgula = xMsg.Split('|');

                    foreach (String mensagemProtocolo in quebraVirgula)
                    {
                        extrato.AppendLine(Util.CentralizarTexto(mensagemProtocolo, numeroColunasImpressao));
                    }
                }
            }

            // Descendants returns an empty sequence rather than null, so this block is always
            // entered, and First() then needs an infAdic element.
            if (docXml.Descendants("infAdic") != null)
            {
                XElement elemInfAdicFisco = docXml.Descendants("infAdic").First().Element("infAdFisco");

                if (elemInfAdicFisco != null)
                {
                    // infAdFisco uses '::' to separate its blocks; each block is wrapped to the
                    // width and left-justified.
                    string[] infAdic = elemInfAdicFisco.Value.Split(new string[] { "::" }, StringSplitOptions.None);

                    foreach (string inf in infAdic)
                    {
                        IList<string> linhas = Util.DividirTextoEmLinhas(inf, numeroColunasImpressao);
                        foreach (var linha in linhas)
                        {
                            extrato.AppendLine(Util.JustificarTexto(numeroColunasImpressao, linha));
                        }
                    }
                }
            }

            // The same contingency status as in the header is repeated near the footer, again
            // based on the stored document's authorisation state.
            if (Util.ToInt32(ide.Element("tpEmis").Value) != 1) // diferente de normal
            {
                extrato.AppendLine(Util.CentralizarTexto("EMITIDA EM CONTINGÊNCIA", numeroColunasImpressao));
                if (venda != null && (venda.DocumentoFiscal as NFCe).SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.Autorizada)
                    extrato.AppendLine(Util.CentralizarTexto("Autorizada", numeroColunasImpressao));
                else
                    extrato.AppendLine(Util.CentralizarTexto("Pendente de autorização", numeroColunasImpressao));
            }

            // A tpAmb value of 2 adds the homologation warning, wrapped to the width.
            if (Util.ToInt32(ide.Element("tpAmb").Value) == 2)
            {
                IList<string> linhas = Util.DividirTextoEmLinhas("EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO - SEM VALOR FISCAL", numeroColunasImpressao);
                foreach (var linha in linhas)
                {
                    extrato.AppendLine(Util.CentralizarTexto(linha, numeroColunasImpressao));
                }
            }
            strQrCode = strCodigoQrCode;

            if (docXml.Descendants("infAdic") != null)
            {
                // Each wrapped row of infCpl is split on '::', and the parts are passed to
                // JustificarTexto as separate columns of one row.
                XElement elemInfAdic = docXml.Descendants("infAdic").First().Element("infCpl");

                if (elemInfAdic != null)
                {
                    IList<string> linhas = Util.DividirTextoEmLinhas(elemInfAdic.Value, numeroColunasImpressao);
                    foreach (var linha in linhas)
                    {
                        string[] infAdic = linha.Split(new string[] { "::" }, StringSplitOptions.None);

                        extrato.AppendLine(Util.JustificarTexto(numeroColunasImpressao, infAdic));

                    }
                }
            }

            return extrato.ToString();
        }

        /// <summary>
        /// Returns an empty string for the Nenhum model. Otherwise it delegates to
        /// ComprovanteSmartPos at the instance width, which also fills the QR code and access key
        /// outputs.
        /// </summary>
        private string gerarTextoExtratoCFeSAT(Venda venda, string arquivoCFeSAT,
            ModelosImpressaoExtratoCFeSAT modeloExtrato, int numeroColunasExtrato,
            out string strQrCode, out string strChaveAcesso)
        {
            strQrCode = string.Empty;
            strChaveAcesso = string.Empty;

            if (modeloExtrato == ModelosImpressaoExtratoCFeSAT.Nenhum)
                return string.Empty;

            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/gerarTextoExtratoCFeSAT - Gerando extrato SAT");
            string retornoMetodo = ComprovanteSmartPos.gerarExtratoCFeVenda(venda, arquivoCFeSAT, _layoutColumns, out strQrCode, out strChaveAcesso);
            
            return retornoMetodo;
        }

        /// <summary>
        /// Obtém o conteúdo do arquivo XML do CF-e-SAT da venda.
        /// </summary>
        /// <param name="venda">Venda que detém o documento fiscal CF-e-SAT, para procurar pelo arquivo de backup correspondente.</param>
        /// <param name="modelo">Modelo do extrato.</param>
        /// <param name="caminhoArquivoXMLDocumentoFiscal">Caminho do arquivo XML do CF-e-SAT de origem, quando encontrado.</param>
        /// <returns>Conteúdo do arquivo XML ou a mensagem de erro.</returns>
        public string GerarTextoExtratoCFeSAT(Venda venda, ModelosImpressaoExtratoCFeSAT? modelo, out string caminhoArquivoXMLDocumentoFiscal)
        {
            var resultado = encontrarArquivoXMLVenda(venda, out caminhoArquivoXMLDocumentoFiscal);

            if (!resultado.Sucesso)
                return (string)resultado.Resultado;

            // When the caller gives no model, ComunicacaoSAT picks one. If that also gives none,
            // the method returns the Resultado of a failed result built with no message.
            if (!modelo.HasValue)
            {
                modelo = ComunicacaoSAT.SelecionarModeloImpressaoExtrato(venda, true);

                if (!modelo.HasValue)
                    return (string)new ResultadoMetodo(false, (string)null).Resultado;
            }

            // Stored for gerarCorpoExtratoCFeVenda, which shows the item, subtotal and payment
            // sections only for MFe.
            ModeloImpressaoExtratoCFeSATSelecionado = modelo.Value;

            // The printer width is read only while no width has been set, so a value set earlier
            // by SolicitaReciboFiscal takes priority.
            if (_layoutColumns == 0)
                _layoutColumns = ComunicacaoImpressoraNaoFiscal.ObterNumeroColunasImpressao();

            return resultado.Resultado as string;
        }

        /// <summary>
        /// Looks in each backup directory for 'AD' plus the key digits plus '.xml', under the day
        /// folder of the document's closing time, and stops at the first file that exists. The file
        /// is accepted only if its signAC matches the equipment's linking code (not checked in
        /// development mode), its Id minus the first three characters equals the key, and its
        /// assinaturaQRCODE matches the stored value. If no file exists, the 'not found' result is
        /// kept.
        /// </summary>
        private static ResultadoMetodo encontrarArquivoXMLVenda(Venda venda, out string caminhoArquivoEncontrado)
        {
            caminhoArquivoEncontrado = null;
            ResultadoMetodo resultadoMetodo = new ResultadoMetodo(false, "Arquivo XML do CF-e-SAT não encontrado.");

            if (venda.TipoDocumentoFiscal != TiposDocumentoFiscal.CFeSAT)
                return new ResultadoMetodo(false, "Documento fiscal da venda não é um CF-e-SAT.");

            var caminhos = DocumentoFiscal.ObterDiretoriosParaBackup(TiposDocumentoFiscal.CFeSAT);
            var caminhoDiretorioAnoMesDia = Util.ObterCaminhoDiretorioAnoMesDia(venda.DocumentoFiscal.DataHoraCPUEncerramento);
            var caminhoConsultaXmlCfeSat = string.Empty;
            var arquivoXml = string.Empty;
            // Only the digits of the stored key are kept, so a key stored with spaces or other
            // separators still matches the file name.
            var chaveAcessoVenda = Util.ObterApenasNumeros((venda.DocumentoFiscal as CFeSAT).ChaveAcessoVenda);

            bool profile = true;
            foreach (var caminho in caminhos)
            {
                // Reset for each directory; any check that fails turns it false, and the file is
                // then rejected as a whole.
                profile = true;
                caminhoConsultaXmlCfeSat = caminho + @"\" + caminhoDiretorioAnoMesDia + @"\AD" +chaveAcessoVenda+ ".xml";

                if(File.Exists(caminhoConsultaXmlCfeSat))
                {
                    arquivoXml = File.ReadAllText(caminhoConsultaXmlCfeSat);
                    XDocument docRetorno = XDocument.Parse(arquivoXml);

                    // Element() expects CFe as the root element with infCFe directly beneath it.
                    var infCFeRetorno = docRetorno.Element("CFe").Element("infCFe");

                    if (!Sistema.ModoDesenvolvimento && ComunicacaoSAT.DadosEquipamentoSAT.CodigoVinculacaoACSAT != infCFeRetorno.Element("ide").Element("signAC").Value)
                    {
                        profile = false;
                        Util.GerarLog(TiposLog.SAT, "Reimpressão - Problemas com o arquivo XML do CF-e-SAT: Assinatura AC não confere.");
                    }

                    if (chaveAcessoVenda != infCFeRetorno.Attribute("Id").Value.Substring(3))
                    {
                        profile = false;
                        Util.GerarLog(TiposLog.SAT, "Reimpressão - Problemas com o arquivo XML do CF-e-SAT: Chave de acesso não confere.");
                    }

                    if ((venda.DocumentoFiscal as CFeSAT).AssinaturaQRCodeVenda != infCFeRetorno.Element("ide").Element("assinaturaQRCODE").Value)
                    {
                        profile = false;
                        Util.GerarLog(TiposLog.SAT, "Reimpressão - Problemas com o arquivo XML do CF-e-SAT: Assinatura QRCODE não confere.");
                    }

                    if (profile)
                    {
                        resultadoMetodo = new ResultadoMetodo(true, null, arquivoXml);
                        caminhoArquivoEncontrado = caminhoConsultaXmlCfeSat;
                    }
                    else
                    {
                        resultadoMetodo = new ResultadoMetodo(false, "Problemas com o arquivo XML do CF-e-SAT.");
                    }
                    // The loop stops at the first existing file whether or not it passed the
                    // checks; later directories are not searched.
                    break;
                }
            }

            return resultadoMetodo;
        }

        /// <summary>
        /// SAT header: the trade name if present, the company name, the address, then the CNPJ, IE
        /// and IM rows, and finally a dashed line. All rows use the instance width.
        /// </summary>
        private string gerarCabecalhoExtratoCFe(string xmlCFeSAT)
        { 
            StringBuilder extrato = new StringBuilder();
            StringBuilder endereco = new StringBuilder();
            var dadosLinha1 = new StringBuilder();
            XDocument docXml = XDocument.Parse(xmlCFeSAT);
            var emit = docXml.Descendants("emit").First();
            var separadorTracos = new string(' ', _layoutColumns);
            IList<string> linhas = new List<string>();

            // linha 1
            endereco.Append(emit.Element("enderEmit").Element("xLgr").Value.Trim()).Append(", ");
            if (emit.Element("enderEmit").Element("nro") != null && !emit.Element("enderEmit").Element("nro").Value.IsNullOrEmpty())
                endereco.Append(emit.Element("enderEmit").Element("nro").Value.Trim()).Append(", ");

            if (emit.Element("enderEmit").Element("xCpl") != null && !emit.Element("enderEmit").Element("xCpl").Value.IsNullOrEmpty())
                endereco.Append(emit.Element("enderEmit").Element("xCpl").Value.Trim()).Append(", ");

            endereco.Append(emit.Element("enderEmit").Element("xBairro").Value.Trim()).Append(", ");
            endereco.Append(emit.Element("enderEmit").Element("xMun").Value.Trim()).Append(", ");
            endereco.Append(Util.FormatarCEP(emit.Element("enderEmit").Element("CEP").Value.Trim()));

            // linha 2
            dadosLinha1.Append("CNPJ " + Util.FormatarCNPJ(emit.Element("CNPJ").Value.Trim())).Append(" ");
            dadosLinha1.Append("IE " + emit.Element("IE").Value.Trim()).Append(" ");
            // IM is added only when present. If it would push the row past the width, a newline is
            // inserted first so that the split below centres it on a row of its own. For example,
            // with 38 columns, a 30-character CNPJ/IE text plus 'IM 123456789' (12 characters)
            // gives 42, which is over 38, so IM moves to a new row.
            if (emit.Element("IM") != null && !emit.Element("IM").Value.Trim().IsNullOrEmpty())
            {
                string im = "IM " + emit.Element("IM").Value.Trim();
                if (dadosLinha1.Length + im.Length > _layoutColumns)
                    dadosLinha1.AppendLine();

                dadosLinha1.Append(im);
            }

            // linha 3
            if (emit.Element("xFant") != null)
            {
                linhas = Util.DividirTextoEmLinhas(emit.Element("xFant").Value.Trim(), _layoutColumns);
                foreach (string str in linhas)
                    extrato.AppendLine(Util.CentralizarTexto(str, _layoutColumns));
            }

            // linha 4
            linhas = Util.DividirTextoEmLinhas(emit.Element("xNome").Value.Trim(), _layoutColumns);
            foreach (string str in linhas)
                extrato.AppendLine(Util.CentralizarTexto(str, _layoutColumns));

            // linha 5
            linhas = Util.DividirTextoEmLinhas(endereco.ToString(), _layoutColumns);
            foreach (string str in linhas)
                extrato.AppendLine(Util.CentralizarTexto(str, _layoutColumns));

            // linha 6
            foreach (string str in dadosLinha1.ToString().Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
            {
                extrato.AppendLine(Util.CentralizarTexto(str, _layoutColumns));
            }

            // linha 7 - tracejada
            extrato.AppendLine(new string('-', _layoutColumns));

            return extrato.ToString();
        }

        /// <summary>
        /// Renders the SAT body: title with the extract number, test banner in development mode,
        /// and consumer document. In the MFe model it adds the item list with tax values, the
        /// subtotal adjustments and the payments. The total, tax-authority notes and contributor
        /// notes always print.
        /// </summary>
        private string gerarCorpoExtratoCFeVenda(Venda venda, string xmlCFeSAT)
        {
            StringBuilder extrato = new StringBuilder();
            var textoComprimido = new string(' ', _layoutColumns);
            var separadorTracos = new string('-', _layoutColumns);
            var formatacaoDecimal = new NumberFormatInfo();
            formatacaoDecimal.NumberDecimalSeparator = ".";

            double vlrTotal = 0;

            var docXml = XDocument.Parse(xmlCFeSAT);
            var ide = docXml.Descendants("ide").First();

            string numCFe = ide.Element("nCFe").Value.Trim();
            if (Sistema.ModoDesenvolvimento)
                numCFe = "000000"; //Completar com zeros, pois no SAT testes o número vem 999999

            //******************************
            //* cabeçalho básico           *//*
            //******************************/
            extrato.AppendLine(Util.CentralizarTexto("Extrato " + numCFe, _layoutColumns));
            extrato.AppendLine(Util.CentralizarTexto("CUPOM FISCAL ELETRÔNICO - SAT", _layoutColumns));

            // SAT em modo desenvolvimento, indicar no extrato.
            if (Sistema.ModoDesenvolvimento)
                gerarIndicacaoSATModoTeste(extrato);

            // linha 7 - tracejada
            extrato.AppendLine(separadorTracos);

            // dest must exist. CNPJ is preferred over CPF, and when neither is present the text
            // 'Não informado' is printed.
            XElement elCliente = docXml.Descendants("dest").First();
            var cnpjCpfConsumidor = "";
            if (elCliente.Element("CNPJ") != null)
                cnpjCpfConsumidor = Util.FormatarCNPJ(elCliente.Element("CNPJ").Value.Trim());
            else if (elCliente.Element("CPF") != null)
                cnpjCpfConsumidor = Util.FormatarCPF(elCliente.Element("CPF").Value.Trim());

            if (Util.IsNullOrTrimEmpty(cnpjCpfConsumidor))
                cnpjCpfConsumidor = "Não informado";

            extrato.AppendLine(Util.JustificarTexto(_layoutColumns, "CPF/CNPJ do Consumidor: " + cnpjCpfConsumidor));
            
            if (ModeloImpressaoExtratoCFeSATSelecionado == ModelosImpressaoExtratoCFeSAT.MFe)
            {
                extrato.AppendLine(separadorTracos);

                // The header labels are joined with '|', wrapped to the width, and each row is
                // centred.
                var header = new StringBuilder();

                header.Append("#").Append("|");
                header.Append("COD").Append("|");
                header.Append("DESC").Append("|");
                header.Append("QT").Append("|");
                header.Append("UN").Append("|");
                header.Append("VL UN R$").Append("|");
                header.Append("(VL TR R$)*").Append("|");
                header.AppendLine("VL IT R$");

                var linhasHeader = Util.DividirTextoEmLinhas(header.ToString(), _layoutColumns);
                foreach (var linhaHeader in linhasHeader)
                {
                    extrato.AppendLine(Util.CentralizarTexto(linhaHeader, _layoutColumns));
                }

                extrato.AppendLine(separadorTracos);
                foreach (var det in docXml.Descendants("det"))
                {
                    var prod = det.Element("prod");
                    var imposto = det.Element("imposto");
                    var tipo = PDV.ObterTipoItemVenda(prod.Element("cProd").Value.Trim());

                    string cod;
                    // Unlike the NFC-e body, cEAN is used whenever the element exists, even if it
                    // is empty.
                    if (prod.Element("cEAN") != null)
                        cod = prod.Element("cEAN").Value.Trim();
                    else
                        cod = prod.Element("cProd").Value.Trim();

                    string quantidade;
                    string valorUnitario;
                    if (tipo == TipoItemVenda.Combustivel)
                    {
                        quantidade = Math.Round(Convert.ToDouble(prod.Element("qCom").Value.Trim(), formatacaoDecimal), 3).ToString("0.000");
                        string quantidadeColunasPreco = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.QuantidadeDigitosQuantidadeCombustivel).ToString();
                        valorUnitario = Math.Round(Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), formatacaoDecimal), 3).ToString("N" + quantidadeColunasPreco);
                    }
                    else
                    {
                        // The format string is copied from the XML text with every digit turned
                        // into '0'. For example, '4.990' becomes '0.000', so 4.99 prints as
                        // '4.990' and keeps the XML's number of decimals. The current culture's
                        // decimal separator is used for output.
                        string formatString = Regex.Replace(prod.Element("vUnCom").Value.Trim(), "[0-9]", "0");
                        quantidade = Math.Abs(Convert.ToDouble(prod.Element("qCom").Value.Trim(), formatacaoDecimal)).ToString();
                        valorUnitario = Convert.ToDouble(prod.Element("vUnCom").Value.Trim(), formatacaoDecimal).ToString(formatString);
                    }


                    int numeroItemDocumentoFiscal = Convert.ToInt32(det.Attribute("nItem").Value.Trim());

                    string descricao = prod.Element("xProd").Value.Trim();
                    if (venda != null)
                    {
                        ItemVenda itemVenda = venda.Itens.FirstOrDefault(i => i.NumeroItemDocumentoFiscal == numeroItemDocumentoFiscal);
                        if (itemVenda != null && itemVenda.Bico != null && itemVenda.Bico.Id > 0)
                            descricao = "B" + itemVenda.Bico.Id.ToString("00") + "-" + descricao;
                    }

                    StringBuilder linha1 = new StringBuilder();
                    linha1.Append(string.Format("{0:000}", numeroItemDocumentoFiscal)).Append(" ");
                    linha1.Append(cod).Append(" ");
                    linha1.Append(descricao).Append(" ");
                    linha1.Append(quantidade).Append(" ");
                    linha1.Append(prod.Element("uCom").Value.Trim()).Append(" ");
                    linha1.Append("X ");
                    linha1.Append(valorUnitario).Append(" ");
                    // When present, vItem12741 rounded to cents is printed in parentheses. It
                    // fills the '(VL TR R$)*' header column and is explained by the asterisk note
                    // in the footer.
                    if (imposto.Element("vItem12741") != null)
                        linha1.Append("(" + Math.Round(Convert.ToDouble(imposto.Element("vItem12741").Value.Trim(), formatacaoDecimal), 2).ToString("0.00") + ")").Append(" ");

                    var valorLiquido = Convert.ToDouble(prod.Element("vProd").Value.Trim(), formatacaoDecimal);

                    var valTotItem = valorLiquido.ToString("0.00");

                    if (linha1.Length > _layoutColumns - valTotItem.Length - 1)
                    {
                        IList<string> linhasItem = Util.DividirTextoEmLinhas(linha1.ToString(), _layoutColumns - valTotItem.Length - 1);
                        int i = 1;
                        foreach (var linhaItem in linhasItem)
                        {
                            if (i == linhasItem.Count)
                                extrato.AppendLine(Util.JustificarTexto(_layoutColumns, linhaItem, valTotItem));
                            else
                                extrato.AppendLine(linhaItem);

                            i++;
                        }
                    }
                    else
                    {
                        extrato.AppendLine(Util.JustificarTexto(_layoutColumns, linha1.ToString(), valTotItem));
                    }

                    var valFinalItem = valorLiquido;
                    if (prod.Element("vDesc") != null || prod.Element("vOutro") != null)
                    {
                        if (prod.Element("vDesc") != null)
                        {
                            double desconto = Convert.ToDouble(prod.Element("vDesc").Value.Trim(), formatacaoDecimal);
                            valFinalItem = Math.Round(valFinalItem - desconto, 2);
                            extrato.AppendLine(Util.JustificarTexto(_layoutColumns, "Desconto", string.Format("{0:-0.00}", desconto)));
                        }
                        if (prod.Element("vOutro") != null)
                        {
                            double acrescimo = Convert.ToDouble(prod.Element("vOutro").Value.Trim(), formatacaoDecimal);
                            valFinalItem = Math.Round(valFinalItem + acrescimo, 2);
                            extrato.AppendLine(Util.JustificarTexto(_layoutColumns, "Acréscimo", string.Format("{0:+0.00}", acrescimo)));
                        }

                        extrato.AppendLine(Util.JustificarTexto(_layoutColumns, "Valor líquido", string.Format("{0:0.00}", valFinalItem)));
                    }

                    vlrTotal = Math.Round(vlrTotal + valFinalItem, 2);

                    // The ISSQN deduction and base lines print only when the ISSQN group's
                    // vDeducISSQN is above zero.
                    if (imposto.Element("ISSQN") != null)
                    {
                        if (Convert.ToDouble(imposto.Element("ISSQN").Element("vDeducISSQN").Value.Trim(), formatacaoDecimal) > 0)
                        {
                            extrato.AppendLine(Util.JustificarTexto(_layoutColumns, "Dedução para ISSQN", string.Format("{0:0.00}", Convert.ToDouble(imposto.Element("vDeducISSQN").Value.Trim(), formatacaoDecimal))));
                            extrato.AppendLine(Util.JustificarTexto(_layoutColumns, "Base de cálculo ISSQN", string.Format("{0:0.00}", Convert.ToDouble(imposto.Element("ISSQN").Element("vBC").Value.Trim(), formatacaoDecimal))));
                        }
                    }
                }
            }

            // total must exist; vCFe is the final amount printed.
            var total = docXml.Descendants("total").First();

            if (ModeloImpressaoExtratoCFeSATSelecionado == ModelosImpressaoExtratoCFeSAT.MFe)
            {
                // With a DescAcrEntr group, the computed item subtotal prints first, followed by
                // either the subtotal discount or, only when there is none, the subtotal extra
                // charge; the two never both print.
                if (total.Element("DescAcrEntr") != null)
                {
                    extrato.AppendLine(Util.JustificarTexto(_layoutColumns, "Subtotal", string.Format("{0:0.00}", vlrTotal)));
                    if (total.Element("DescAcrEntr").Element("vDescSubtot") != null)
                        extrato.AppendLine(Util.JustificarTexto(_layoutColumns, "Descontos", string.Format("{0:-0.00}", Convert.ToDouble(total.Element("DescAcrEntr").Element("vDescSubtot").Value.Trim(), formatacaoDecimal))));
                    else if (total.Element("DescAcrEntr").Element("vAcresSubtot") != null)
                        extrato.AppendLine(Util.JustificarTexto(_layoutColumns, "Acréscimos", string.Format("{0:+0.00}", Convert.ToDouble(total.Element("DescAcrEntr").Element("vAcresSubtot").Value.Trim(), formatacaoDecimal))));
                }
            }

            extrato.AppendLine(Util.JustificarTexto(_layoutColumns, "TOTAL R$", string.Format("{0:0.00}", Convert.ToDouble(total.Element("vCFe").Value.Trim(), formatacaoDecimal))));

            if (ModeloImpressaoExtratoCFeSATSelecionado == ModelosImpressaoExtratoCFeSAT.MFe)
            {
                // In the MFe model, each MP prints a description looked up from cMP and its vMP
                // amount. pgto and its vTroco element must both exist.
                var pgto = docXml.Descendants("pgto").First();

                foreach (var mp in pgto.Elements("MP"))
                {
                    extrato.AppendLine(Util.JustificarTexto(_layoutColumns, Fiscal.ObterDescricaoFormaPagamento(TiposDocumentoFiscal.CFeSAT, mp.Element("cMP").Value.Trim()), string.Format("{0:0.00}", Convert.ToDouble(mp.Element("vMP").Value.Trim(), formatacaoDecimal))));
                }

                extrato.AppendLine(Util.JustificarTexto(_layoutColumns, "Troco R$", string.Format("{0:0.00}", Convert.ToDouble(pgto.Element("vTroco").Value.Trim(), formatacaoDecimal))));
            }

            // Every obsFisco element needs an xTexto child. Its text is wrapped to the width and
            // left-justified.
            var obsFiscos = docXml.Descendants("obsFisco");
            if (obsFiscos != null && obsFiscos.Any())
            {
                foreach (var obsFisco in obsFiscos)
                {
                    IList<string> obsLinhas = Util.DividirTextoEmLinhas(obsFisco.Element("xTexto").Value.Trim(), _layoutColumns);
                    foreach (var linha in obsLinhas)
                    {
                        extrato.AppendLine(Util.JustificarTexto(_layoutColumns, linha));
                    }
                }
            }

            //******************************
            //* rodapé básico            *//*
            //******************************/
            extrato.AppendLine(separadorTracos);
            extrato.AppendLine(Util.JustificarTexto(_layoutColumns, "OBSERVAÇÕES DO CONTRIBUINTE"));

            // Only the first infCpl is used. Each wrapped row is split on '::' into columns, as in
            // the NFC-e body.
            var infCpls = docXml.Descendants("infCpl").FirstOrDefault();

            if (infCpls != null)
            {
                IList<string> linhas = Util.DividirTextoEmLinhas(infCpls.Value, _layoutColumns);
                foreach (var linha in linhas)
                {
                    string[] infCpl = linha.Split(new string[] { "::" }, StringSplitOptions.None);

                    extrato.AppendLine(Util.JustificarTexto(_layoutColumns, infCpl));

                }
            }

            extrato.AppendLine(separadorTracos);
            return extrato.ToString();
        }

        /// <summary>
        /// Renders the SAT footer: the cancellation title if needed, the SAT serial, the issue time
        /// and the grouped access key. For sales it also adds the QR app text and the tax footnote.
        /// The bare key and the QR text are returned separately, each wrapped and centred.
        /// </summary>
        private string gerarRodapeExtratoCFe(string xmlCFeSAT, bool cancelamento, out string strQrCode, out string strChaveAcesso)
        {
            StringBuilder extrato = new StringBuilder();
            var separadorTracos = new string(' ', _layoutColumns);

            XDocument docXml = XDocument.Parse(xmlCFeSAT);
            var ide = docXml.Descendants("ide").First();
            var dest = docXml.Descendants("dest").First();
            // dEmi and hEmi are joined and parsed as yyyyMMddHHmmss, so they must hold exactly
            // eight and six digits; the output reads dd/MM/yyyy - HH:mm:ss.
            var hheef = DateTime.ParseExact(ide.Element("dEmi").Value.Trim() + ide.Element("hEmi").Value.Trim(), "yyyyMMddHHmmss", null);

            // Cancellation documents have CFeCanc as their root and sales have CFe; the key is
            // read from that root's infCFe Id.
            string infCFe = cancelamento ? "CFeCanc" : "CFe";

            //******************************
            //* rodapé básico            *//*
            //******************************/
            string chaveAcesso = docXml.Element(infCFe).Element("infCFe").Attribute("Id").Value.Trim().Replace("CFe", "");
            string chaveAcessoFormatada = "";
            string grupoChaveAcesso = "";
            // Groups of four are joined by two spaces, and the final two-space tail is cut, so
            // '12345678' becomes '1234  5678'.
            foreach (char c in chaveAcesso.ToCharArray())
            {
                grupoChaveAcesso += c;
                if (grupoChaveAcesso.Length == 4)
                {
                    chaveAcessoFormatada = chaveAcessoFormatada + grupoChaveAcesso + new string(' ', 2);
                    grupoChaveAcesso = "";
                }
            }
            chaveAcessoFormatada = chaveAcessoFormatada.Substring(0, chaveAcessoFormatada.Length - 2);

            string strCodigoQrCode = ComunicacaoSAT.ObterQRCodeCFeSAT(xmlCFeSAT);

            if (cancelamento)
            {
                extrato.AppendLine(Util.JustificarTexto(_layoutColumns, "DADOS DO CUPOM FISCAL ELETRÔNICO DE CANCELAMENTO"));
            }

            extrato.AppendLine(Util.CentralizarTexto("SAT No. " + ide.Element("nserieSAT").Value.Trim(), _layoutColumns));
            extrato.AppendLine(Util.CentralizarTexto(hheef.ToString("dd/MM/yyyy - HH:mm:ss"), _layoutColumns));
            IList<string> linhasChave = Util.DividirTextoEmLinhas(chaveAcessoFormatada, _layoutColumns);
            foreach (var linha in linhasChave)
            {
                extrato.AppendLine(Util.CentralizarTexto(linha, _layoutColumns));
            }

            StringBuilder auxstrChaveAcesso = new StringBuilder();
            IList<string> linhasChaveAcesso = Util.DividirTextoEmLinhas(chaveAcesso, _layoutColumns);
            foreach (var linha in linhasChaveAcesso)
            {
                auxstrChaveAcesso.AppendLine(Util.CentralizarTexto(linha, _layoutColumns));
            }

            strChaveAcesso = auxstrChaveAcesso.ToString();

            StringBuilder auxStrQrCode = new StringBuilder();
            IList<string> linhasQrCode = Util.DividirTextoEmLinhas(strCodigoQrCode, _layoutColumns);

            foreach (var linha in linhasQrCode)
            {
                auxStrQrCode.AppendLine(Util.CentralizarTexto(linha, _layoutColumns));
            }

            strQrCode = auxStrQrCode.ToString();

            // Only sales get the QR app text and the footnote that explains the asterisk column;
            // cancellations print neither.
            if (!cancelamento)
            {
                List<string> linhasAplicativoQRCode = Melnorel.RenlaZa.Business.ComunicacaoSAT.ObterTextoAplicativoQrCode(_layoutColumns);
                if (!linhasAplicativoQRCode.IsNullOrEmpty())
                {
                    foreach (string linha in linhasAplicativoQRCode)
                    {
                        extrato.AppendLine(Util.CentralizarTexto(linha, _layoutColumns));
                    }
                }

                extrato.Append(Util.JustificarTexto(_layoutColumns, "*Valor aproximado dos tributos do item"));
            }

            return extrato.ToString();
        }

        /// <summary>
        /// In development mode the test banner and a full row of '&gt;' mark the extract as a test
        /// print.
        /// </summary>
        private void gerarIndicacaoSATModoTeste(StringBuilder extrato)
        {
            extrato.AppendLine(Util.CentralizarTexto("=  T E S T E  =", _layoutColumns));
            extrato.AppendLine(new string('>', _layoutColumns));
        }

        /// <summary>
        /// Maps every sale of the terminal to the app's list format: items with line totals, card
        /// payments with their NSU, joined product and payment names, document number, date,
        /// discount, total and a cancelled flag.
        /// </summary>
        public List<VendaSmartPosResponse> ObterVendas(int numeroTerminal)
        {
            IList<Venda> vendas = VendaSmartPos.ObterTodasVendas(numeroTerminal, true);
            List<VendaSmartPosResponse> lstVendas = new List<VendaSmartPosResponse>();
            foreach(Venda venda in vendas)
            {
                StringBuilder productNames = new StringBuilder();

                VendaSmartPosResponse vendaSmartPosResponse = new VendaSmartPosResponse();
                List<ItensVenda> listaItensVenda = new List<ItensVenda>();
                vendaSmartPosResponse.items = listaItensVenda;

                // count is increased before the check, so every item except the last gets ', '
                // after it. Items A, B and C become 'A, B, C'.
                int count = 0;
                foreach (var item in venda.Itens)
                {
                    count++;
                    if (count < venda.Itens.Count)
                        productNames.Append(item.DescricaoItem + ", ");
                    else
                        productNames.Append(item.DescricaoItem);

                    // The line total is quantity times unit price, before any item discount.
                    vendaSmartPosResponse.items.Add(new ItensVenda()
                    {
                        id = item.Id,
                        name = item.DescricaoItem,
                        type = item.TipoEntidade.ToString(),
                        quantity = item.Quantidade,
                        unitPrice = item.PrecoUnitario,
                        total = item.Quantidade * item.PrecoUnitario,
                        unit = item.SiglaUnidadeMedida,
                        fuelPumpId = item.Bico?.Id.ToString()
                    });
                }

                // Payments start count at 1 and increase it after the check, which gives the same
                // joining result as the item loop.
                count = 1;
                StringBuilder paymentNames = new StringBuilder();
                List<Pagamentos> listaPagamentos = new List<Pagamentos>();
                vendaSmartPosResponse.payments = listaPagamentos;

                foreach (var pagamento in venda.Pagamentos)
                {
                    if (count < venda.Pagamentos.Count)
                        paymentNames.Append(pagamento.FormaPagamento.Descricao + ", ");
                    else
                        paymentNames.Append(pagamento.FormaPagamento.Descricao);
                    count++;

                    // Only payment forms 2, 3 and 6 produce TEF entries, carrying the value, TEF
                    // NSU and transaction time; these need DetalhePgtoCartao to be set.
                    if (pagamento.FormaPagamento.Id == 2 || pagamento.FormaPagamento.Id == 3 || pagamento.FormaPagamento.Id == 6)
                    {
                        vendaSmartPosResponse.payments.Add(new Pagamentos()
                        {
                            tef = new Tef()
                            {
                                value = pagamento.Valor,
                                nsuNumber = pagamento.DetalhePgtoCartao.NSUSistemaTEF,
                                dateTime = pagamento.DetalhePgtoCartao.DataHoraTransacao.ToString("yyyy-MM-dd HH:mm:ss")
                            }
                        });
                    }
                }

                SaleRequest input = new SaleRequest();

                vendaSmartPosResponse.id = venda.Id;
                vendaSmartPosResponse.document = venda.DocumentoFiscal.NumeroIdentificacaoDocumento.ToString();
                vendaSmartPosResponse.datetime = venda.DataHoraInicioOperacaoCPU.ToString("yyyy-MM-dd HH:mm:ss");
                vendaSmartPosResponse.discount = venda.ValorDescontoSubtotal;
                vendaSmartPosResponse.total = venda.ValorTotalLiquido;
                vendaSmartPosResponse.productNames = productNames.ToString();
                vendaSmartPosResponse.paymentNames = paymentNames.ToString();
                vendaSmartPosResponse.paymentName = paymentNames.ToString();
                // Sales in the Resolvida state are also reported to the app as cancelled.
                vendaSmartPosResponse.canceled = venda.Situacao == SituacoesVenda.Cancelada || venda.Situacao == SituacoesVenda.Resolvida;

                lstVendas.Add(vendaSmartPosResponse);
            }

            return lstVendas;
        }

        /// <summary>
        /// Equal stock and quantity passes: stock 2 with quantity 2 gives true, while stock 1.5
        /// with quantity 2 gives false.
        /// </summary>
        public bool ValidarEstoqueProduto(ItemVendaRequest itemVenda)
        {
            double estoqueAtual = Melnorel.RenlaZa.Business.Produto.ConsultarEstoqueAtual(itemVenda.productId, false);

            return estoqueAtual >= itemVenda.quantity;
        }

        /// <summary>
        /// Loads the sale by numeric id only; there is no GUID lookup here. It checks the
        /// credentials and the role, reloads version and checkout state, then calls the static
        /// CancelarVenda with pending TEF cancellation and fuelling release switched on. A failed
        /// check returns null with mensagemErro set. A missing sale returns null and leaves
        /// mensagemErro empty.
        /// </summary>
        public VendaCanceladaResponse CancelaVenda(string saleId, CancelRequest cancelRequest, int numeroTerminal, string serial, out string mensagemErro)
        {
            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Carregando a venda de ID: {saleId}");
            var venda = VendaSmartPos.ObterVendaPorId(saleId, true);

            mensagemErro = string.Empty;
            if (venda != null)
            {
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Venda carregada.");
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Validando o usuário.");

                // Together with the result, the two out flags choose the message: not found, wrong
                // password, or, when both are false, a missing role permission.
                bool usuarioSenhaValido = this.ValidaUsuarioCancelamento(cancelRequest, serial, out var usuarioNaoEncontrado, out var senhaUsuarioInvalida);

                if (!usuarioSenhaValido)
                {
                    if (usuarioNaoEncontrado)
                    {
                        CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Usuário não encontrado.");
                        mensagemErro = "Usuário não encontrado";
                        return null;
                    }
                    else if (senhaUsuarioInvalida)
                    {
                        CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Senha inválida.");
                        mensagemErro = "Senha inválida";
                        return null;
                    }
                    else
                    {
                        CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Usuário sem permissão para realizar cancelamento.");
                        mensagemErro = "Usuário sem permissão para realizar cancelamento";
                        return null;
                    }
                }
                else
                {
                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Usuário válido.");
                    // Version and checkout state are refreshed immediately before cancelling, so
                    // the business calls inside CancelarVenda run on current settings.
                    Sistema.CarregarNumeroVersaoSistema();
                    CacheDados.VersaoSistema = Sistema.Versao;
                    CheckoutService.Inicializar();
                    // IdVendaSmart links the sale to its pre-conta, which CancelarVenda uses to
                    // find the fuellings to release.
                    string vendaSmartPosId = venda.IdVendaSmart;
                    return VendaService.CancelarVenda(venda, false, true, vendaSmartPosId, numeroTerminal, true, out mensagemErro);
                }
            }
            else
            {
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Não foi possível carregar a venda de ID: {saleId}");
                return null;
            }
        }

        /// <summary>
        /// Valid credentials are enough unless the ValidarLiberacaoComApkAutomacao profile is 's'.
        /// In that case the user's role must also pass ValidarPermissaoPapel with machine parameter
        /// 124 for this serial, or with 'S' when the serial is not registered. Every role decision
        /// is logged with the user's role and login.
        /// </summary>
        private bool ValidaUsuarioCancelamento(CancelRequest cancelRequest, string serial, out bool usuarioNaoEncontrado, out bool senhaUsuarioInvalida)
        {
            senhaUsuarioInvalida = false;
            usuarioNaoEncontrado = false;
            bool b = false;

            Usuario usuario = Melnorel.RenlaZa.Business.Usuario.ValidarUsuarioSenha(cancelRequest.Username, cancelRequest.Password, Sistema.Sessao, out senhaUsuarioInvalida);

            if (usuario != null)
            {
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValidarLiberacaoComApkAutomacao) == "s")
                {
                    string log = null;
                    string valorParam = "S";
                    MaquinaSmartPOS maquinaSmart = ((IQueryOver<MaquinaSmartPOS, MaquinaSmartPOS>)Sistema.Sessao.QueryOver<MaquinaSmartPOS>().Where(m => m.NumeroSerie == serial)).Take(1).SingleOrDefault();
                    if (maquinaSmart == null)
                        CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/ValidaUsuarioCancelamento - Máquina Smart POS com serial {serial} não encontrada no cadastro de máquinas");
                    else
                        valorParam = maquinaSmart.LerParametro(124);
                    
                    if (Melnorel.RenlaZa.Business.Usuario.ValidarPermissaoPapel(usuario, valorParam))
                    {
                        log = string.Format("Autorizado cancelamento da venda através da senha do {0} no SmartPOS. Usuário: {1}", usuario.PapelUsuario, usuario.Login);
                        b = true;
                    }
                    else
                    {
                        log = string.Format("Cancelamento da venda não foi autorizado através da senha do {0} no SmartPOS. Usuário: {1}", usuario.PapelUsuario, usuario.Login);
                        b = false;
                    }
                    Util.GerarLog(TiposLog.SmartPOS, log);
                }
                else
                    b = true;
            }
            else
            {
                // When no user is returned, a wrong password leaves usuarioNaoEncontrado false;
                // any other failure counts as a user that was not found.
                usuarioNaoEncontrado = !senhaUsuarioInvalida;
                b = false;
            }
            return b;
        }

        /// <summary>
        /// Cancels a sale end to end. A concluded NFC-e or SAT document is cancelled at the fiscal
        /// side first, and any fiscal failure returns null before local data changes. The sale is
        /// then cancelled locally and its payments are echoed for the app or cancelled through QR.
        /// Finally the pre-conta fuellings are released when asked. Returns the response, or null
        /// on failure.
        /// </summary>
        public static VendaCanceladaResponse CancelarVenda(Venda vendaACancelar, bool imprimirComprovantesCancelamentoPgtosTEF, bool cancelarPendenciasTEF, string codigoVendaSmart, int numeroTerminal, bool liberaAbastecimento, out string mensagemErro)
        {
            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Iniciando o cancelamento da Venda.");
            bool sucesso = true;
            bool outraMensagem = false;
            RetornoSAT retornoSAT = null;

            mensagemErro = string.Empty;

            // Fiscal cancellation only applies to concluded NFC-e or SAT sales. Other document
            // types or states go straight to the local cancellation.
            if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
            {
                if (vendaACancelar.Situacao == SituacoesVenda.Concretizada)
                {
                    if (!Sistema.NFCeAtiva)
                    {
                        CacheDados.gravaLogSmartPos($"ATENÇÃO! Não foi possível cancelar a venda, pois a integração com o sistema de NFC-e não foi inicializada corretamente."); ;
                        return null;
                    }
                    else
                    {
                        string vendaANumero = null;
                        sucesso = Melnorel.RenlaZa.Business.NFCe.CancelarNFCe(vendaACancelar, false, out outraMensagem, out vendaANumero);
                    }

                    if (!sucesso)
                    {
                        CacheDados.gravaLogSmartPos($"ATENÇÃO! Não foi possível cancelar a venda NFCe.");
                        return null;
                    }
                }
            }
            else if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT)
            {
                if (vendaACancelar.Situacao == SituacoesVenda.Concretizada)
                {
                    // SAT cancels through the CancelarUltimaVenda operation, with the sale passed
                    // as its only argument.
                    retornoSAT = ComunicacaoSAT.RealizarOperacaoSAT(OperacaoSAT.CancelarUltimaVenda, new object[] { vendaACancelar });

                    sucesso = retornoSAT.SucessoOperacao;
                    if (!sucesso)
                    {
                        CacheDados.gravaLogSmartPos($"ATENÇÃO! Não foi possível cancelar a venda SAT.");
                        return null;
                    }
                }
            }

            // The local cancellation runs first, followed by
            // PreConta.LiberarReservasIndevidasParaPreContas, before the response is built.
            Melnorel.RenlaZa.Business.FinalizarOperacao.CancelarSmartPos(vendaACancelar, false, cancelarPendenciasTEF, liberaAbastecimento);
            Melnorel.RenlaZa.Business.PreConta.LiberarReservasIndevidasParaPreContas();

            // state is read after the local cancellation, so the response shows the sale's new
            // status.
            VendaCanceladaResponse vendaCancelada = new VendaCanceladaResponse()
            {
                saleId = vendaACancelar.Id.ToString(),
                payments = new List<PagamentosVendaCancelada>(),
                state = vendaACancelar.Situacao.ToString()
            };

            if (vendaACancelar.Pagamentos != null)
            {
                foreach (Pagamento pgto in vendaACancelar.Pagamentos)
                {
                    // Payment form 1 adds a cash entry, dated with the sale's ECF start time.
                    if (pgto.FormaPagamento.Id == 1)
                    {
                        CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Iniciando o cancelamento do pagamento em Dinheiro.");
                        vendaCancelada.payments.Add(new PagamentosVendaCancelada()
                        {
                            dinheiro = new DinheiroVendaCancelada()
                            {
                                id = pgto.Venda.Id,
                                value = pgto.Valor,
                                dateTime = pgto.Venda.DataHoraInicioOperacaoECF.ToString("yyyy-MM-dd HH:mm:ss")
                            }
                        });
                    }

                    if (pgto.FormaPagamento.Id == 2 || pgto.FormaPagamento.Id == 3 || pgto.FormaPagamento.Id == 6)
                    {
                        // Card payments whose detail has GerenciadorId 19 take the QR path. Their
                        // NSUHost is the PaymentId used to find the stored QR detail.
                        if (pgto.DetalhePgtoCartao != null && pgto.DetalhePgtoCartao.GerenciadorId == 19)
                        {
                            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Iniciando o cancelamento do pagamento QR Beltaro.");
                            Double valor = pgto.Valor;
                            var paymentId = pgto.DetalhePgtoCartao.NSUHost;

                            DetalhePgtoQrlinxSmartPos detalhePgtoQrlinxSmartPos = ((IQueryOver<DetalhePgtoQrlinxSmartPos, DetalhePgtoQrlinxSmartPos>)Sistema.Sessao.QueryOver<DetalhePgtoQrlinxSmartPos>().Where(p => p.PaymentId == paymentId)).Take(1).SingleOrDefault();
                            if (detalhePgtoQrlinxSmartPos != null)
                            {
                                // The cancellation text and state 2 are saved before the remote
                                // cancellation, so PreencheImpressao can print them even if that
                                // call fails; its result is not checked. QR payments add no entry
                                // to the response.
                                detalhePgtoQrlinxSmartPos.ComprovanteCancelamento = "CANCELAMENTO QR BELTARO\n" +
                                                                                    $"Comprovante de cancelamento: {vendaACancelar.Id}\n"+
                                                                                    "ID transacao: " + detalhePgtoQrlinxSmartPos.PaymentId + "\n"+
                                                                                    "Metodo de pagamento: " + detalhePgtoQrlinxSmartPos.FormaPagamento + "\n"+
                                                                                    "Codigo do terminal: " + detalhePgtoQrlinxSmartPos.CodigoTerminal + "\n"+
                                                                                    "CNPJ da loja: " + detalhePgtoQrlinxSmartPos.CodigoEstabelecimento + "\n"+
                                                                                    $"Data e hora: {detalhePgtoQrlinxSmartPos.DataHora}\n"+
                                                                                    "Modulo: " + detalhePgtoQrlinxSmartPos.Modalidade + "\n"+
                                                                                    "Valor: " + detalhePgtoQrlinxSmartPos.Valor.ToString("F") + "\n"+
                                                                                    "Esta transacao foi desfeita e sera estornada em ate 48h";
                                detalhePgtoQrlinxSmartPos.Situacao = 2; //Cancelado
                                DAO.Salvar(detalhePgtoQrlinxSmartPos);
                                
                                QrBeltaro.Inicializar();
                                ResultadoMetodo resultadoItem = QrBeltaro.realizarCancelamentoQRBeltaro(vendaACancelar.Guid.ToString(), paymentId, valor, vendaACancelar.DataHoraInicioOperacaoCPU, vendaACancelar.Id, numeroTerminal);
                            }
                        }
                        else
                        {
                            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Iniciando o cancelamento do pagamento em Cartão");
                            // Other card payments are echoed back for the app to reverse, each
                            // with the fields its SmartPOS type needs. An unknown type only logs
                            // and adds nothing.
                            switch (Sistema.TipoSmartPos)
                            {
                                case "GETNET":
                                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Cancelando pagamento GETNET.");
                                    vendaCancelada.payments.Add(new PagamentosVendaCancelada()
                                    {
                                        tef = new TefVendaCancelada()
                                        {
                                            value = pgto.Valor,
                                            nsuNumber = pgto.DetalhePgtoCartao.NSUSistemaTEF,
                                            dateTime = pgto.DetalhePgtoCartao.DataHoraTransacao.ToString("yyyy-MM-dd HH:mm:ss")
                                        }
                                    });
                                    break;
                                case "CIELO":
                                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Cancelando pagamento CIELO.");
                                    vendaCancelada.payments.Add(new PagamentosVendaCancelada()
                                    {
                                        tef = new TefVendaCancelada()
                                        {
                                            value = pgto.Valor,
                                            nsuNumber = pgto.DetalhePgtoCartao.NSUSistemaTEF,
                                            dateTime = pgto.DetalhePgtoCartao.DataHoraTransacao.ToString("yyyy-MM-dd HH:mm:ss"),
                                            authorizationCode = pgto.DetalhePgtoCartao.AuthorizationCode,
                                            transactionId = pgto.DetalhePgtoCartao.TransactionId
                                        }
                                    });
                                    break;
                                case "STONE":
                                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Cancelando pagamento STONE.");
                                    vendaCancelada.payments.Add(new PagamentosVendaCancelada()
                                    {
                                        tef = new TefVendaCancelada()
                                        {
                                            value = pgto.Valor,
                                            dateTime = pgto.DetalhePgtoCartao.DataHoraTransacao.ToString("yyyy-MM-dd HH:mm:ss"),
                                            nsuNumber = pgto.DetalhePgtoCartao.NSUSistemaTEF,
                                            transactionId = pgto.DetalhePgtoCartao.TransactionId
                                        }
                                    });
                                    break;
                                case "REDE":
                                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Cancelando pagamento REDE.");
                                    vendaCancelada.payments.Add(new PagamentosVendaCancelada()
                                    {
                                        tef = new TefVendaCancelada()
                                        {
                                            value = pgto.Valor,
                                            dateTime = pgto.DetalhePgtoCartao.DataHoraTransacao.ToString("yyyy-MM-dd HH:mm:ss"),
                                            nsuNumber = pgto.DetalhePgtoCartao.NSUSistemaTEF,
                                            authorizationCode = pgto.DetalhePgtoCartao.AuthorizationCode,
                                            transactionId = pgto.DetalhePgtoCartao.TransactionId
                                        }
                                    });
                                    break;
                                case "GETNETNATIVA":
                                    Util.GerarLog(TiposLog.SmartPOS, $"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Cancelando pagamento GETNET NATIVA.");
                                    vendaCancelada.payments.Add(new PagamentosVendaCancelada()
                                    {
                                        tef = new TefVendaCancelada()
                                        {
                                            value = pgto.Valor,
                                            dateTime = pgto.DetalhePgtoCartao.DataHoraTransacao.ToString("yyyy-MM-dd HH:mm:ss"),
                                            nsuNumber = pgto.DetalhePgtoCartao.NSUSistemaTEF,
                                            authorizationCode = pgto.DetalhePgtoCartao.AuthorizationCode,
                                            transactionId = pgto.DetalhePgtoCartao.TransactionId
                                        }
                                    });
                                    break;
                                case "PAGSEGURO":
                                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Cancelando pagamento PAGSEGURO.");
                                    vendaCancelada.payments.Add(new PagamentosVendaCancelada()
                                    {
                                        tef = new TefVendaCancelada()
                                        {
                                            value = pgto.Valor,
                                            dateTime = pgto.DetalhePgtoCartao.DataHoraTransacao.ToString("yyyy-MM-dd HH:mm:ss"),
                                            nsuNumber = pgto.DetalhePgtoCartao.NSUSistemaTEF,
                                            transactionId = pgto.DetalhePgtoCartao.TransactionId,
                                            transactionAcquirerCode = pgto.DetalhePgtoCartao.CodigoAdquirenteTransacao
                                        }
                                    });
                                    break;
                                default:
                                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Modelo de SmartPOS não definido para cancelameto da venda em cartão.");
                                    break;
                            }
                            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Pagamentos em cartão cancelados.");
                        }
                    }
                }
            }

            try
            {
                // vendaCancelada is never null at this point, so liberaAbastecimento alone
                // decides. The pre-conta is found by its IdVendaSmart.
                if (vendaCancelada != null && liberaAbastecimento)
                {
                    var abastecimentoService = new AbastecimentoService();

                    var preConta = ((IQueryOver<PreConta, PreConta>)Sistema.Sessao.QueryOver<PreConta>().Where(i => i.IdVendaSmart == codigoVendaSmart)).Take(1).SingleOrDefault();

                    if (preConta != null)
                        abastecimentoService.LiberarTodosAbastecimentosPreConta(numeroTerminal, preConta);
                }
            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Erro ao liberar os abastecimentos pendentes ao cancelar a venda.");
                CacheDados.gravaLogSmartPos($"Exception: {ex.Message}");

                // A failure here returns null even though the fiscal and local cancellation above
                // have already run.
                return null;
            }

            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService - Venda cancelada com sucesso.");
            return vendaCancelada;
        }


        /// <summary>
        /// Adds a payment to the static VendaAtual. Amounts above 999999.99 are refused. An
        /// integrated-system payment builds its card detail from the system code and NSU, and
        /// returns false when none is built. A card payment builds a TEF_SEM_INTEGRACAO detail,
        /// asking the fiscal integrator first when it is active. Returns true without adding
        /// anything when VendaAtual is not Iniciada.
        /// </summary>
        public static bool RealizarPagamento(FormaPagamento formaPgto, CondicaoPagamento condicaoPgto, PagamentoEfetuadoSistemaIntegrado pgtoSistemaIntegrado, Double valorPgto, bool verificarPermissaoPagamento, GerenciadorTEF gerenciadorTEFPreSelecionado)
        {
            DetalhePagamentoCartao detalhePgtoCartao = null;
            List<Cheque> cheques = null;
            Requisicao requisicao = null;
            List<CartaFrete> cartoesFrete = null;

            if (valorPgto > 999999.99)
                return false;
            else
            {
                if (pgtoSistemaIntegrado != null)
                {
                    detalhePgtoCartao = Melnorel.RenlaZa.Business.Pagamento.CriarDetalhePgtoCartaoReferenteSistemaIntegrado(pgtoSistemaIntegrado.CodigoSistemaIntegrado, pgtoSistemaIntegrado.NSU);
                    if (detalhePgtoCartao == null)
                        return false;
                }
                else
                {
                    if (formaPgto.Classe == ClassesFormaPagamento.CLASSE_CARTAO)
                    {
                        Cartao cartaoReconhecido = null;
                        string codigoAutorizacao = null;
                        string nsuHost = null;
                        Int16 numeroParcelas = 1;

                        detalhePgtoCartao = new DetalhePagamentoCartao();

                        if (Sistema.IntegradorFiscalAtivo)
                        {
                            // Passed by ref: the integrator may return a different amount, and
                            // that amount is the one stored with the payment.
                            var mfeResult = ComunicacaoIntegradorFiscal.EnviarPagamentoMFE(VendaAtual, ref valorPgto, formaPgto.Classe);

                            if (!mfeResult.Sucesso)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mfeResult.Mensagem);
                                return false;
                            }

                            detalhePgtoCartao = mfeResult.Resultado as DetalhePagamentoCartao;
                            numeroParcelas = detalhePgtoCartao.NumeroParcelas;
                        }

                        if (!Sistema.InformarValoresConsolidadosPagamentosPOS)
                        {
                            if (cartaoReconhecido == null)
                                return false;
                        }

                        detalhePgtoCartao.Cartao = cartaoReconhecido;
                        detalhePgtoCartao.TipoTEF = TiposTEF.TEF_SEM_INTEGRACAO;
                        detalhePgtoCartao.NumeroParcelas = numeroParcelas;
                        detalhePgtoCartao.CartaoDefinitivoIdentificado = true;

                        // The authorisation code and host NSU are filled only when the detail does
                        // not already have them.
                        if (detalhePgtoCartao.CodigoAutorizacao.IsNullOrTrimEmpty() && !codigoAutorizacao.IsNullOrTrimEmpty())
                            detalhePgtoCartao.CodigoAutorizacao = codigoAutorizacao;
                        if (detalhePgtoCartao.NSUHost.IsNullOrTrimEmpty() && !nsuHost.IsNullOrTrimEmpty())
                            detalhePgtoCartao.NSUHost = nsuHost;
                    }
                }

                if (VendaAtual.Iniciada)
                    Melnorel.RenlaZa.Business.Pagamento.AdicionarPagamento(VendaAtual, formaPgto, condicaoPgto, valorPgto, cheques, detalhePgtoCartao, requisicao, cartoesFrete);

                return true;
            }
        }

        // destacamos que esse método básico foi restruturado em três métodos, no sistema desktop
        // para melhor visualização e organização no código, mas todo o processamento 
        // foi mantido apenas neste. As outras versões devem ser refatoradas também.
        public bool FinalizarOperacao(SaleRequest sale, int numeroTerminal, out string mensagemErroVenda)
        {
            mensagemErroVenda = "";
            PreConta preConta;

            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/FinalizarOperacao - Verificando se a venda já foi realizada.");
            // A retry with the same Uid finds the sale already created and returns true, so the
            // same request does not close a sale twice.
            Venda venda = GetVenda(sale.Uid.ToString());

            if (venda != null)
            {
                //Precisamos verificar se é SAT mesmo estando com o SAT ativo, pois existe a possibilidade do sistema estar configurado com SAT ativo e o terminal está usando a cupom fiscal convencional
                if (Sistema.SATAtivo && AdministradorTarefas.VerificaVendaJaRealizada(venda))
                {
                    return true;
                }
                else
                {
                    if (venda.Situacao == SituacoesVenda.Concretizada)
                    {
                        CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}" + string.Format(": SmartPOS/VendaService/FinalizarOperacao - Venda já realizada: ID {0}", venda.Id));
                        return true;
                    }
                }
            }

            // Without a linked cash register the sale cannot be closed, and the error message goes
            // back to the app.
            if (Sistema.UltimoCaixa == null)
            {
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/FinalizarOperacao - Não há caixa vinculado");
                mensagemErroVenda = "Não há caixa vinculado";
                return false;
            }
            // ResponsavelAtual is used below as the default salesman, so the checkout is reloaded
            // when it is missing.
            if (Sistema.UltimoCaixa.ResponsavelAtual == null)
                //Re iniciamos a Sistema para atualizar a referencia do Caixa;
                CheckoutService.Inicializar();

            preConta = null;

            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/FinalizarOperacao - Finalizando a venda.");
            FichaPreConta ficha = null;
            try
            {
                mensagemErroVenda = "";
                string mensagemErroBaixa = "";

                //Recupera a preconta de acordo ao valor de sale
                RecuperaPreConta(sale, numeroTerminal, out preConta);

                int idFuncionario = 0;
                // The salesman comes from the request when its id is positive, otherwise from the
                // register's current responsible person.
                if (sale.SalesmanId > 0)
                {
                    idFuncionario = sale.SalesmanId;
                }
                else
                {
                    idFuncionario = Sistema.UltimoCaixa.ResponsavelAtual.Id;
                }

                try
                {
                    // Items without an attendant get the responsible employee, and all of them are
                    // saved in one transaction. Errors here, including a null preConta, are only
                    // logged, and closing goes on.
                    if (VerificaSessaoSmartPos())
                    {
                        preConta.FuncionarioResponsavel = ((IQueryOver<Funcionario, Funcionario>)Sistema.Sessao.QueryOver<Funcionario>().Where(f => f.Id == idFuncionario)).Take(1).SingleOrDefault();
                        if (preConta.FuncionarioResponsavel != null)
                        {
                            List<ComandoBD> Comandos = new List<ComandoBD>();
                            foreach (ItemPreConta item in preConta.Itens)
                            {
                                if (item.Atendente == null)
                                {
                                    item.Atendente = preConta.FuncionarioResponsavel;
                                    Comandos.Add(new ComandoBD(item, TipoComandoBD.Atualizacao));
                                }
                            }
                            DAO.ExecutarComandosTransacionados(Comandos);
                        }
                    }
                }
                catch (Exception ex)
                {
                    CacheDados.gravaLogSmartPos($"Erro ao tentar recuperar funcionário pelo id {idFuncionario}");
                    CacheDados.gravaLogSmartPos($"Exception: {ex.Message}");
                }

                //Caso o SAT esteja desligado precisamos verificar qual o tipo de doc fiscal está sendo usado sendo NFCe ou CFe, pois poderá dá erro na integração com a impressora.
                CheckoutService.VerificaTipoDocFiscal(sale);

                // Counts the pre-conta items in the Concretizado state, despite the variable's
                // name, and requires that count to equal the request's item count.
                int quantidadeItensCanceladosPreConta = preConta.Itens.Where(x => x.Situacao.Equals(SituacoesItemVenda.Concretizado)).ToList().Count();

                int quantidadeItensSale = sale.Items.Count;

                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}" + string.Format(": SmartPOS/VendaService/FinalizarOperacao - Quantidade de itens válidos. Pré-conta: {0} | Sale: {1}", quantidadeItensCanceladosPreConta, quantidadeItensSale));
                if (!quantidadeItensCanceladosPreConta.Equals(quantidadeItensSale))
                {
                    // The message is rewritten for every payment, so the last payment decides
                    // whether it asks for a TEF reversal.
                    foreach (Payments pgto in sale.Payments)
                    {
                        if (pgto.Tefs != null)
                        {
                            mensagemErroVenda = "A quantidade de itens da Pré-Conta diverge da venda.\r\n\r\nPor gentileza, realize o estorno do pagamento, cancele a operação e tente novamente!";
                            CacheDados.gravaLogSmartPos(mensagemErroVenda);
                        }
                        else
                        {
                            mensagemErroVenda = "A quantidade de itens da Pré-Conta diverge da venda.\r\n\r\nPor gentileza cancele a operação e tente novamente!";
                            CacheDados.gravaLogSmartPos(mensagemErroVenda);
                        }
                    }
                    return false;
                }


                //Cria a ficha da preconta
                ficha = PreContaService.CriarFichaPreConta(sale, preConta, out mensagemErroBaixa);

                //Atualiza o VendaAtual
                PDV.VendaAtual = new Venda();
                // PDV.VendaAtual is replaced by a new sale filled from the request and the
                // pre-conta; the following steps and the rollback both act on this object.
                PreContaService.PreencherVendaAtual(sale, PDV.VendaAtual, preConta);

                List<Pagamento> listaPagamentos = ((IQueryOver<Pagamento, Pagamento>)Sistema.Sessao.QueryOver<Pagamento>().Where(p => p.PreConta.Id == preConta.Id)).List().ToList();

                // Payments are created only when the pre-conta has none yet, so a retried request
                // does not add them twice.
                if(listaPagamentos != null && listaPagamentos.Count == 0)
                {
                    SmartPosPayments.AddPayment(sale, preConta, numeroTerminal);
                }
                else
                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/FinalizarOperacao - Os pagamentos já foram criados.");

                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/FinalizarOperacao - Criando a venda Atual.");

                // Pending fuellings are linked to the new sale first. Then automation records are
                // created and tied to pre-conta items; UpdateAbasAutomacaoItemPreConta looks up
                // the records that CriaAbastecimentoAutomacao writes, so the order matters.
                PreContaService.AtualizaAbastecimentoPendente(preConta, PDV.VendaAtual);

                CriaAbastecimentoAutomacao(sale);

                UpdateAbasAutomacaoItemPreConta(sale);

                if (Sistema.NFCeAtiva)
                    Melnorel.RenlaZa.Business.NFCe.ObterSerieNFCeParaTerminalAtual();


                // Processing the ficha is what concludes VendaAtual. cancelarPreConta tells the
                // rollback below whether the pre-conta's payments must be detached.
                PreContaService.tratarBaixaFichaPreConta(ficha.Id.ToString(), true, out mensagemErroVenda, out bool cancelarPreConta);

                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/FinalizarOperacao - Fichas baixadas.");

                // Rollback when the sale did not reach Concretizada.
                if (PDV.VendaAtual.Situacao != SituacoesVenda.Concretizada)
                {
                    #region TRATAMENTO EXCLUSIVO SMARTPOS

                    // cancelar transações QRLINX na venda atual.
                    if (CacheDadosSmartPos.isPagandoQrlinx)
                    {
                        // With a QR payment in progress, every QR detail of the new sale is
                        // cancelled remotely with sale id 0; the results are not checked.
                        IList<DetalhePgtoQrlinxSmartPos> pagtosQrlinxSmartPos = ((IQueryOver<DetalhePgtoQrlinxSmartPos, DetalhePgtoQrlinxSmartPos>)Sistema.Sessao.QueryOver<DetalhePgtoQrlinxSmartPos>().Where(d => d.Venda == PDV.VendaAtual)).List();

                        if (pagtosQrlinxSmartPos != null)
                        {
                            QrBeltaro.Inicializar();
                            foreach (DetalhePgtoQrlinxSmartPos pagtoQrlinx in pagtosQrlinxSmartPos)
                            {
                                ResultadoMetodo resultadoItem = QrBeltaro.realizarCancelamentoQRBeltaro(PDV.VendaAtual.Guid.ToString(), pagtoQrlinx.PaymentId, pagtoQrlinx.Valor, pagtoQrlinx.DataHora, 0, numeroTerminal);
                            }
                        }
                    }

                    #endregion

                    List<ComandoBD> Comandos = new List<ComandoBD>();

                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/FinalizarOperacao - Erro ao finalizar a venda");
                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/FinalizarOperacao - Erro: " + mensagemErroVenda);

                    // Full undo only for NFC-e, or for SAT when the SAT status check does not
                    // confirm the sale. It releases fuellings, clears IdVendaSmart so that
                    // GetVenda does not treat a retry as done, and cancels the sale without
                    // releasing fuellings again. It then optionally detaches payments and reopens
                    // the ficha, with all pre-conta changes in one transaction.
                    if (Sistema.NFCeAtiva || (Sistema.SATAtivo && !AdministradorTarefas.isRetornoSituacaoVendaSATValido(PDV.VendaAtual)))
                    {
                        LiberaAbastecimentoAutomacao(sale);
                        LimpaCodigoVendaSmartDaVenda(PDV.VendaAtual);
                        CancelarVenda(PDV.VendaAtual, false, true, sale.Uid.ToString(), numeroTerminal, false, out mensagemErroBaixa);

                        if (cancelarPreConta)
                        {
                            foreach (Pagamento pgto in preConta.Pagamentos)
                            {
                                // Form 5 payments also lose their DetalhePgtoNotaPrazo and its
                                // Requisicao before the form is cleared; every payment is detached
                                // from the pre-conta.
                                if (pgto.FormaPagamento.Id == 5) //Se for uma nota prazo..
                                {
                                    pgto.DetalhePgtoNotaPrazo.Requisicao = null;
                                    pgto.DetalhePgtoNotaPrazo = null;
                                    pgto.FormaPagamento = null;
                                }
                                else
                                    pgto.FormaPagamento = null;

                                pgto.PreConta = null;
                                Comandos.Add(new ComandoBD(pgto, TipoComandoBD.Atualizacao));
                            }

                            preConta.Pagamentos = null;
                            Comandos.Add(new ComandoBD(preConta, TipoComandoBD.Atualizacao));
                        }

                        ficha.SituacaoNumerica = (Int16)SituacoesFichaPreConta.Aberta;
                        Comandos.Add(new ComandoBD(ficha, TipoComandoBD.Atualizacao));

                        if (Comandos.Count > 0)
                            Melnorel.RenlaZa.Business.DAO.ExecutarComandosTransacionados(Comandos);
                    }

                    // With SAT active, the sale is passed once more to
                    // AdministradorTarefas.VerificaVendaJaRealizada before false is returned.
                    if (Sistema.SATAtivo)
                        AdministradorTarefas.VerificaVendaJaRealizada(PDV.VendaAtual);

                    return false;
                }

                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/FinalizarOperacao - Venda finalizada.");

                // The receipt e-mail is sent only when the SmartPosEnviarEmailAposFecharVenda
                // profile is 's'.
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SmartPosEnviarEmailAposFecharVenda) == "s")
                    EnvioEmailSmartPOS(sale);

                return true;
            }
            catch (Exception ex)
            {
                // Any exception releases the automation fuellings and reopens the ficha if one was
                // created. The pre-conta payments and PDV.VendaAtual are left as they were.
                List<ComandoBD> Comandos = new List<ComandoBD>();

                LiberaAbastecimentoAutomacao(sale);

                if (ficha != null)
                {
                    ficha.SituacaoNumerica = (Int16)SituacoesFichaPreConta.Aberta;
                    Comandos.Add(new ComandoBD(ficha, TipoComandoBD.Atualizacao));
                    Melnorel.RenlaZa.Business.DAO.ExecutarComandosTransacionados(Comandos);
                }

                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/FinalizarOperacao - Erro ao finalizar venda");
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/FinalizarOperacao - Exception: {ex.Message}");
                mensagemErroVenda = "Erro ao finalizar venda.";
                return false;
            }
        }

        /// <summary>
        /// Sends the sale receipt by e-mail only for a request with a customer id above zero and an
        /// e-mail setup configured for SmartPOS. The sale is reloaded by its Uid. Errors are logged
        /// and never reach the caller.
        /// </summary>
        private void EnvioEmailSmartPOS(SaleRequest sale)
        {
            try
            {
                if(sale.Customers != null && sale.Customers.Id > 0 && EnvioEmail.VerificaConfigEmailSmartPos())
                {
                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/EnvioEmailSmartPOS - Enviando e-mail");
                    Venda vendaSelecionada = DAO.RecuperarVendaPeloIdVendaSmart<Venda>(Sistema.Sessao, sale.Uid.ToString());
                    
                    Sistema.EnvioEmailConfiguradoSmartPos();

                    Melnorel.RenlaZa.Business.Venda.EnviarEmailComprovanteVenda(vendaSelecionada, null, false, true);

                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/EnvioEmailSmartPOS - E-mail enviado");
                }

            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/EnvioEmailSmartPOS - Erro ao enviar e-mail");
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/EnvioEmailSmartPOS - Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Finds the pre-conta from the request's first item only. A fuelling id picks the newest
        /// non-cancelled pre-conta item for that fuelling. A product picks the terminal's newest
        /// open pre-conta and, within it, the item by nozzle or by product. The pre-conta is then
        /// reloaded, stamped with the Uid, customer data and terminal, and saved. Errors are
        /// logged, and preConta may come back null.
        /// </summary>
        private void RecuperaPreConta(SaleRequest sale, int numeroTerminal, out PreConta preConta)
        {
            preConta = null;

            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/RecuperaPreConta - Recupera preConta.");

            try
            {
                ItemPreConta itemPreConta = null;
                foreach (var item in sale.Items)
                {
                    //Deve vir o id do abastecimentoPendente
                    if (item.FuellingId > 0)
                    {
                        // Newest first by id and ignoring cancelled items, so the latest link to
                        // the fuelling is the one taken.
                        itemPreConta = ((IQueryOver<ItemPreConta, ItemPreConta>)Sistema.Sessao.QueryOver<ItemPreConta>().OrderBy(x => x.Id).Desc.Where(i => i.AbastecimentoPendente.Id == item.FuellingId && i.SituacaoNumerica != (int)SituacoesItemVenda.Cancelado)).Take(1).SingleOrDefault();
                    }
                    //Em caso de produtos existem varios itens no sale.
                    else if (item.FuellingId == 0 && item.ProductId > 0)
                    {
                        //Carrega a última Preconta aberta no terminal.
                        preConta = ((IQueryOver<PreConta, PreConta>)Sistema.Sessao.QueryOver<PreConta>().OrderBy(x => x.Id).Desc.Where(pc => pc.SituacaoNumerica == (int)SituacoesVenda.Iniciada && pc.IdSmartPos == numeroTerminal)).Take(1).SingleOrDefault();
                        // With no open pre-conta on this terminal preConta is null, this line
                        // throws, and the catch below leaves preConta null.
                        int idPreConta = preConta.Id;

                        //Pesquisa o itemPreConta pelo bico se exisitir, pois deverá abater a quantidade do produto
                        if (item.FuelPumpId > 0)
                        {
                            itemPreConta = ((IQueryOver<ItemPreConta, ItemPreConta>)Sistema.Sessao.QueryOver<ItemPreConta>().Where(i => i.Bico.Id == item.FuelPumpId && i.SituacaoNumerica != (int)SituacoesItemVenda.Cancelado && i.PreConta.Id == idPreConta)).Take(1).SingleOrDefault();
                        }
                        else
                        {
                            itemPreConta = ((IQueryOver<ItemPreConta, ItemPreConta>)Sistema.Sessao.QueryOver<ItemPreConta>().Where(i => i.Produto.Id == item.ProductId && i.SituacaoNumerica != (int)SituacoesItemVenda.Cancelado && i.PreConta.Id == idPreConta)).Take(1).SingleOrDefault();
                        }
                    }

                    if (itemPreConta != null)
                    {
                        // The left joins bring the items and payments along in the same query that
                        // loads the pre-conta by id.
                        ICriteria critPreConta = Sistema.Sessao.CreateCriteria<PreConta>()
                                                .CreateAlias("Itens", "Itens", JoinType.LeftOuterJoin)
                                                .CreateAlias("Pagamentos", "Pagamentos", JoinType.LeftOuterJoin);

                        critPreConta.Add(Restrictions.Eq("Id", itemPreConta.PreConta.Id));
                        CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/RecuperaPreConta - Resultado Criteria: " + critPreConta);

                        preConta = critPreConta.UniqueResult<PreConta>();

                        CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/RecuperaPreConta - Carrega a preConta id: " + preConta.Id);
                        preConta.IdVendaSmart = sale.Uid.ToString();

                        if (sale.Customers.Id > 0)
                        {
                            // The customer is looked up by CPF/CNPJ when the request has a
                            // customer id; plate, mileage and driver are copied only when given.
                            preConta.Cliente = Melnorel.RenlaZa.Business.Cliente.RecuperarPorCPF_CNPJ(sale.Customers.Cpf);

                            //pega os campos extras do SmartPOS
                            if (sale.Customers.Plate != null)
                                preConta.PlacaVeiculo = sale.Customers.Plate;
                            if(sale.Customers.Mileage > 0)
                                preConta.Kilometragem = sale.Customers.Mileage;
                            // The driver name is cut to at most 20 characters.
                            if (sale.Customers.Driver != null)
                                preConta.Motorista = Util.SubstringEx(sale.Customers.Driver, 20);
                        }

                        // An empty ordered set lets the payment code that follows add entries
                        // without checking for null.
                        if (preConta.Pagamentos == null)
                        {
                            preConta.Pagamentos = new OrderedSet<Pagamento>();
                        }
                        preConta.IdSmartPos = numeroTerminal;
                        Melnorel.RenlaZa.Business.DAO.Salvar(preConta);
                        Melnorel.RenlaZa.Business.DAO.Salvar(itemPreConta);
                    }
                    // This break ends the loop after the first item, so later items never affect
                    // which pre-conta is chosen.
                    break;
                }
            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/RecuperaPreConta - Erro ao recuperar preConta.");
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/RecuperaPreConta - Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears IdVendaSmart and saves it in a transaction, so GetVenda with the request Uid no
        /// longer finds this sale and a retry can create a new one.
        /// </summary>
        public void LimpaCodigoVendaSmartDaVenda(Venda venda)
        {
            venda.IdVendaSmart = null;

            var Comandos = new List<ComandoBD>();

            Comandos.Add(new ComandoBD(venda, TipoComandoBD.Atualizacao));

            Melnorel.RenlaZa.Business.DAO.ExecutarComandosTransacionados(Comandos);
        }

        /// <summary>
        /// ValorTotal is price times quantity, for example 5.00 × 2 = 10.00. ValorDescontoAcrescimo
        /// is acrescimo minus desconto, for example 0 − 1.50 = −1.50. The pre-conta total grows by
        /// the gross 10.00, and count becomes the item number. Only the new item is inserted; the
        /// pre-conta's changed total stays on the object. Errors return null with a message.
        /// </summary>
        public ItemPreConta InserirProdutoNaPreConta(SaleRequest sale, PreConta preConta, Produto produto, double precoItem, double quantidade, int numeroTerminal, int numeroItem, double desconto, double acrescimo, int count, out string mensagemErro)
        {
            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PreContaService/InserirProdutoNaPreConta - Criando item da preConta");
            mensagemErro = "";

            try
            {
                var Comandos = new List<ComandoBD>();

                ItemPreConta itemPreConta = new ItemPreConta();
                itemPreConta.Situacao = SituacoesItemVenda.Concretizado;
                itemPreConta.IntegradorPreConta = IntegradoresPreConta.PORT8_Client;
                itemPreConta.NumeroItem = (Int16)count;
                itemPreConta.Situacao = SituacoesItemVenda.Concretizado;
                itemPreConta.PrecoUnitario = precoItem;
                itemPreConta.Quantidade = quantidade;
                itemPreConta.NumeroTerminal = (Int16)numeroTerminal;
                itemPreConta.ValorTotal = precoItem * quantidade;
                itemPreConta.ValorDescontoAcrescimo = acrescimo - desconto;
                preConta.ValorTotalLiquido += itemPreConta.ValorTotal;
                itemPreConta.PreConta = preConta;

                itemPreConta.Situacao = SituacoesItemVenda.Concretizado;

                itemPreConta.Produto = produto;
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PreContaService/InserirProdutoNaPreConta - Produto da preConta Criado ID: " + itemPreConta.Produto.Id);

                Comandos.Add(new ComandoBD(itemPreConta, TipoComandoBD.Inclusao));

                Melnorel.RenlaZa.Business.DAO.ExecutarComandosTransacionados(Comandos);

                return itemPreConta;
            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PreContaService/InserirProdutoNaPreConta - Erro ao criar produto da PreConta");
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/PreContaService/InserirProdutoNaPreConta - Exception : {ex.Message}");
                mensagemErro = "Erro ao criar item da Pre Conta";
                return null;
            }
        }

        /// <summary>
        /// Creates an automation fuelling record for each fuelling item of the request from its
        /// pending fuelling, and links the two. Everything is saved in one transaction and only
        /// when every id was found.
        /// </summary>
        public static void CriaAbastecimentoAutomacao(SaleRequest sale)
        {
            List<Items> itensSaleWithFuellingId = sale.Items.Where(x => x.FuellingId > 0).ToList();
            if (itensSaleWithFuellingId != null && itensSaleWithFuellingId.Count > 0)
            {
                var listaComandos = new List<ComandoBD>();

                int[] ids = itensSaleWithFuellingId.Select(x => x.FuellingId).ToArray();
                if (ids != null && ids.Length > 0)
                {
                    IList<AbastecimentoPendente> abastecimentosPendentes = ((IQueryOver<AbastecimentoPendente, AbastecimentoPendente>)Melnorel.RenlaZa.Business.Sistema.Sessao.QueryOver<AbastecimentoPendente>().WhereRestrictionOn(x => x.Id).IsIn(ids)).List();

                    // All or nothing: records are created only if every requested fuelling id was
                    // found. Two items with the same id give two ids but one row, so the counts
                    // differ and nothing is created.
                    if (abastecimentosPendentes != null && abastecimentosPendentes.Count > 0 && abastecimentosPendentes.Count.Equals(itensSaleWithFuellingId.Count))
                    {
                        foreach (Items item in itensSaleWithFuellingId)
                        {
                            AbastecimentoPendente aba = abastecimentosPendentes.Where(x => x.Id == item.FuellingId).SingleOrDefault();

                            // Fuellings that already have an automation record are skipped, so a
                            // retried request does not create them twice.
                            if (aba != null && aba.AbastecimentoAutomacao == null)
                            {
                                AbastecimentoAutomacao baba = new AbastecimentoAutomacao();
                                baba.DataHora = aba.DataHora;
                                baba.DataHoraAutomacao = aba.DataHoraAutomacao;
                                baba.EncerranteFinal = aba.EncerranteFinal;
                                baba.Quantidade = aba.Quantidade;
                                baba.PrecoUnitario = aba.PrecoUnitario;
                                baba.ValorTotal = aba.ValorTotal;
                                baba.IdAbastecimentoPendente = aba.Id;

                                baba.Combustivel = aba.Combustivel;
                                baba.Bico = aba.Bico;
                                baba.Funcionario = aba.Funcionario;
                                baba.EncerranteInicial = aba.EncerranteInicial;
                                baba.Situacao = SituacoesAbastecimentoAutomacao.Pendente;

                                baba.NumeroCartaoClienteConveniado = aba.NumeroCartaoClienteConveniado;
                                baba.NumeroCartaoAtendente = aba.NumeroCartaoAtendente;
                                baba.NumeroCartaoDescontoAcrescimo = aba.NumeroCartaoDescontoAcrescimo;
                                baba.PercentualDescontoAcrescimo = aba.PercentualDescontoAcrescimo;
                                baba.IdAbastecimentoNaAutomacao = aba.IdAbastecimentoNaAutomacao;
                                baba.ValorDescontoAcrescimo = aba.ValorDescontoAcrescimo;
                                if (aba.ClienteConveniado != null)
                                    baba.ClienteConveniadoId = aba.ClienteConveniado.Id;

                                baba.CodigoSistemaPagamentoIntegrado = aba.CodigoSistemaPagamentoIntegrado;
                                baba.NSUTransacaoSistemaIntegrado = aba.NSUTransacaoSistemaIntegrado;
                                baba.CPF_CNPJ_ClienteTransacaoSistemaIntegrado = aba.CPF_CNPJ_ClienteTransacaoSistemaIntegrado;
                                baba.Finalidade = aba.Finalidade;
                                baba.Produto = aba.Produto;
                                baba.NumeroCartaoClientePAA = aba.NumeroCartaoClientePAA;
                                aba.AbastecimentoAutomacao = baba;

                                // Each record and its pending fuelling are queued together and
                                // saved in the same transaction further down.
                                listaComandos.Add(new ComandoBD()
                                {
                                    Objeto = baba,
                                    TipoComando = TipoComandoBD.InclusaoOuAtualizacao
                                });

                                listaComandos.Add(new ComandoBD()
                                {
                                    Objeto = aba,
                                    TipoComando = TipoComandoBD.Atualizacao
                                });
                            }
                        }
                    }
                    else
                    {
                        CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/FinalizarOperacao/CriaAbastecimentoAutomacao - Pesquisa no banco de dados não retornou abastecimentos pendentes para criar os abastecimentos automação");
                    }
                }
                else
                {
                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/FinalizarOperacao/CriaAbastecimentoAutomacao - Não possui os ids dos abastecimentos pendentes para prosseguir na criação dos abastecimentos automação");
                }

                if (listaComandos.Count > 0)
                {
                    Melnorel.RenlaZa.Business.DAO.ExecutarComandosTransacionados(listaComandos);
                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/FinalizarOperacao/CriaAbastecimentoAutomacao - Abastecimentos da automação criados");
                }
            }
            else
            {
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/FinalizarOperacao/CriaAbastecimentoAutomacao - Não existe 'itens sale' para criar o(s) abastecimento(s) da automação");
            }
        }

        /// <summary>
        /// Releases the request's fuellings so another sale can take them.
        /// </summary>
        public void LiberaAbastecimentoAutomacao(SaleRequest sale)
        {
            foreach(Items item in sale.Items)
            {
                if(item.FuellingId > 0)
                {
                    // Each fuelling item's automation record is set to Integrada and saved on its
                    // own, outside a transaction. Items without a record are skipped.
                    AbastecimentoAutomacao abastecimento = ((IQueryOver<AbastecimentoAutomacao, AbastecimentoAutomacao>)Sistema.Sessao.QueryOver<AbastecimentoAutomacao>().Where(i => i.IdAbastecimentoPendente == item.FuellingId)).Take(1).SingleOrDefault();
                    if(abastecimento != null)
                    {
                        //Liberando o abastecimento para ser vinculado em outra venda.
                        abastecimento.Situacao = SituacoesAbastecimentoAutomacao.Integrada;
                        DAO.Salvar(abastecimento);
                    }
                }
            }
        }

        /// <summary>
        /// Links each fuelling item's pre-conta item to its automation record and saves all links
        /// in one transaction.
        /// </summary>
        public void UpdateAbasAutomacaoItemPreConta(SaleRequest sale)
        {
            var listaComandos = new List<ComandoBD>();

            List<Items> itensSaleWithFuellingId = sale.Items.Where(x => x.FuellingId > 0).ToList();
            if (itensSaleWithFuellingId != null && itensSaleWithFuellingId.Count > 0)
            {
                int[] ids = itensSaleWithFuellingId.Select(x => x.FuellingId).ToArray();
                if (ids != null && ids.Length > 0)
                {
                    // Loads the non-cancelled pre-conta items whose pending fuelling id is among
                    // the collected ids, and the automation records whose IdAbastecimentoPendente
                    // is among them.
                    IList<ItemPreConta> itensPreConta = ((IQueryOver<ItemPreConta, ItemPreConta>)((IQueryOver<ItemPreConta, ItemPreConta>)Sistema.Sessao.QueryOver<ItemPreConta>().Where(i => i.SituacaoNumerica != (int)SituacoesItemVenda.Cancelado)).WhereRestrictionOn(i => i.AbastecimentoPendente.Id).IsIn(ids)).List();
                    IList<AbastecimentoAutomacao> abastecimentosAutomacao = ((IQueryOver<AbastecimentoAutomacao, AbastecimentoAutomacao>)Sistema.Sessao.QueryOver<AbastecimentoAutomacao>().WhereRestrictionOn(x => x.IdAbastecimentoPendente).IsIn(ids)).List();

                    foreach (Items item in itensSaleWithFuellingId)
                    {
                        ItemPreConta ip = null;
                        if (itensPreConta != null)
                            ip = itensPreConta.Where(x => x.AbastecimentoPendente.Id == item.FuellingId).SingleOrDefault();

                        // An item is linked only when the number of automation records found
                        // equals the number of fuelling items; otherwise each item is logged and
                        // left unchanged. SingleOrDefault throws if two items match the same
                        // fuelling.
                        if (ip != null && abastecimentosAutomacao != null && abastecimentosAutomacao.Count.Equals(itensSaleWithFuellingId.Count))
                        {
                            ip.AbastecimentoAutomacao = abastecimentosAutomacao.Where(x => x.IdAbastecimentoPendente == item.FuellingId).SingleOrDefault();
                            listaComandos.Add(new ComandoBD(ip, TipoComandoBD.Atualizacao));
                        }
                        else
                            CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/FinalizarOperacao/UpdateAbasAutomacaoItemPreConta - Não foi possível atualizar o(s) item(ns) da pre conta com abastecimento(s) da automação. AbastecimentoAutomacao: {abastecimentosAutomacao}");
                    }
                }
                else
                {
                    CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/VendaService/FinalizarOperacao/UpdateAbasAutomacaoItemPreConta - Não foi possível recuperar os ids dos abastecimentos para atualizar os itens da pre conta");
                }
            }

            if (listaComandos.Count > 0)
                Melnorel.RenlaZa.Business.DAO.ExecutarComandosTransacionados(listaComandos);
        }

        /// <summary>
        /// Net adjustment: a positive result is an extra charge and a negative one a discount, for
        /// example desconto 2 and acrescimo 0.5 give −1.5.
        /// </summary>
        private double RecalculaPrecoEspecial(double desconto, double acrescimo)
        {
            return acrescimo - desconto;
        }

        /// <summary>
        /// Passes the check straight to Sistema.VerificaTurnoAberto, which fills the message for
        /// the caller.
        /// </summary>
        public static bool VerificaTurnoAberto(int numeroPdv, out string mensagem)
        {
            return Sistema.VerificaTurnoAberto(numeroPdv, out mensagem);
        }

        /// <summary>
        /// Returns true at once when a session exists. Otherwise it configures one from the
        /// ConexaoBancoCFWin settings and reports whether that worked. Exceptions are logged and
        /// give false.
        /// </summary>
        public bool VerificaSessaoSmartPos()
        {
            try
            {
                //Verifica se a sessão está ainda válida, 
                //caso contrário cria a sessão consultando as configurações para acesso ao banco de dados.
                if (Sistema.Sessao != null)
                {
                    return true;
                }

                Melnorel.RenlaZa.Business.Sistema.ConfigurarSessao(Operacao.ConexaoBancoCFWin);

                if (Sistema.Sessao != null)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos($" Não foi possível verificar a sessão do banco de dados.");
                CacheDados.gravaLogSmartPos($" Exceptio: {ex.Message}");
                return false;
            }
        }
    }

}
