/*
 * Records a QR-code wallet payment reported by a terminal. CriaPagamentoQRBeltaro delegates to
 * TransacaoQRBeltaro, which first parses the payment's text report into a DetalhePgtoQrlinxSmartPos
 * and saves it. It then builds a receipt from the parsed fields, saves the detail again and copies
 * the receipt onto the SalePayment. Last, it makes sure a TerminalQRBeltaro row exists for the POS
 * id. Each method catches its own exceptions, logs them through CacheDados.gravaLogSmartPos and
 * reports failure as false or null, so callers only ever see a boolean.
 */
using System;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;

namespace Melnorel.RenlaZa.POSWiFi.Business.Services
{
    internal class QRBeltaroService
    {
        /// <summary>
        /// Returns true only when TransacaoQRBeltaro succeeds; any exception that escapes it is logged
        /// here and turned into false.
        /// </summary>
        public static bool CriaPagamentoQRBeltaro(SalePayment salePayment, int numeroTerminal)
        {
            try
            {
                if (TransacaoQRBeltaro(salePayment, numeroTerminal))
                    return true;

                return false;
            }
            catch (Exception x)
            {
                CacheDados.gravaLogSmartPos("Erro ao criar pagamento qrlinx: " + x.Message);
                return false;
            }
        }

        public static bool TransacaoQRBeltaro(SalePayment salePayment, int numeroTerminal)
        {
            try
            {
                CacheDados.gravaLogSmartPos($"{Sistema.VersaoSmartPos}: SmartPOS/SmartPosPayments/AddCardPaymentCielo - Adicionando pagamento QR Beltaro");

                // Parsing also saves the detail row. Null here means the report could not be
                // parsed or saved, and nothing else is done for this payment.
                DetalhePgtoQrlinxSmartPos detalhePgtoQrlinx = CriaDetelhePgtoQrBeltaroSmartPos(salePayment.qrBeltaro.report, salePayment, numeroTerminal);

                if (detalhePgtoQrlinx == null)
                    return false;

                // Receipt building returns null when it throws, so ComprovanteVenda can be null
                // and the flow still continues with it.
                detalhePgtoQrlinx.ComprovanteVenda = GerarComprovanteQRBeltaroPgtoCartao(salePayment.layoutColumns, detalhePgtoQrlinx);

                // Saved a second time so the stored row also holds the receipt text.
                DAO.Salvar(detalhePgtoQrlinx);

                // The customer and store copies receive the same text.
                salePayment.qrBeltaro.customerReceipt = detalhePgtoQrlinx.ComprovanteVenda;
                salePayment.qrBeltaro.storeReceipt = detalhePgtoQrlinx.ComprovanteVenda;

                // This returns false only when the terminal lookup or save threw, and by then the
                // payment detail is already saved.
                if (!CriaTerminalQrBeltaro(detalhePgtoQrlinx, numeroTerminal))
                    return false;

                return true;
            }
            catch (Exception x)
            {
                CacheDados.gravaLogSmartPos("Erro na transação qrlinx: " + x.Message);
                return false;
            }
        }

        /// <summary>
        /// Each field goes in its own AppendLine whose text starts with "\n", so entries are
        /// separated by a blank line. The end-to-end id and the CPF lines appear only when those
        /// values are non-empty.
        /// </summary>
        private static string GerarComprovanteQRBeltaroPgtoCartao(int numeroColunas, DetalhePgtoQrlinxSmartPos detalhePgtoQrlinx)
        {
            try
            {

                StringBuilder cupom = new StringBuilder();

                cupom.AppendLine("TRANSACAO APROVADA");
                cupom.AppendLine("\nID da transacao: " + detalhePgtoQrlinx.PaymentId);
                if (!Util.IsNullOrEmpty(detalhePgtoQrlinx.EndToEndId))
                    cupom.AppendLine("\nID end to end: " + detalhePgtoQrlinx.EndToEndId);
                cupom.AppendLine("\nMetodo de pagamento: " + detalhePgtoQrlinx.FormaPagamento);
                cupom.AppendLine("\nForma de pagamento: " + detalhePgtoQrlinx.FormaPagamento);
                cupom.AppendLine("\nAutorizacao: " + detalhePgtoQrlinx.Auth);                
                cupom.AppendLine("\nCodigo terminal: " + detalhePgtoQrlinx.CodigoTerminal);
                cupom.AppendLine("\nCNPJ da Loja: " + detalhePgtoQrlinx.CodigoEstabelecimento);
                if (!Util.IsNullOrEmpty(detalhePgtoQrlinx.Cpf))
                    cupom.AppendLine("\nCPF Pagador: " + detalhePgtoQrlinx.Cpf);
                cupom.AppendLine($"\nData Hora: {detalhePgtoQrlinx.DataHora}");
                cupom.AppendLine("\nModulo: " + detalhePgtoQrlinx.Modalidade);
                // The "F" format gives fixed-point text with the current culture's decimal
                // separator.
                cupom.AppendLine("\nValor: " + detalhePgtoQrlinx.Valor.ToString("F"));
                cupom.AppendLine("---------------------");

                return cupom.ToString();
            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos("Erro ao gerar comprovante qrlinx: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Fills a new detail from the report's key:value pieces, plus the POS id, date and payment
        /// id taken straight from salePayment.qrBeltaro, then saves it and returns it. Any exception
        /// yields null.
        /// </summary>
        private static DetalhePgtoQrlinxSmartPos CriaDetelhePgtoQrBeltaroSmartPos(string report, SalePayment salePayment, int numeroTerminal)
        {
            try
            {
                DetalhePgtoQrlinxSmartPos detelhePgtoQrBeltaro = new DetalhePgtoQrlinxSmartPos();

                detelhePgtoQrBeltaro.PosId = salePayment.qrBeltaro.posId;
                detelhePgtoQrBeltaro.DataHora = salePayment.qrBeltaro.dateTime;
                detelhePgtoQrBeltaro.PaymentId = salePayment.qrBeltaro.paymentId;
                detelhePgtoQrBeltaro.NumeroTerminal = numeroTerminal;
                detelhePgtoQrBeltaro.Situacao = 0;

                // Markers are matched case-insensitively by containment, and the first marker in
                // this array order found inside a piece decides which field that piece fills.
                string[] informacoes = new string[] 
                {
                    "FORMA PAGAMENTO.",
                    "WALLET_AUTH.",
                    "AUT.",
                    "CODIGO TERM.",
                    "CODIGO ESTAB.",
                    "DOC.",
                    "DATA.",
                    "CPF.",
                    "MOD.",
                    "VALOR.",
                    "IDENDTOEND."
                };

                // Doubled separators are collapsed first, so "FORMA PAGAMENTO.:A##VALOR.:12.50"
                // splits into two pieces. Pieces that contain no marker fall to default and are
                // skipped.
                string[] textos = report.Replace("##", "#").Split('#');

                for (int contador = 0; contador < textos.Length; contador++)
                {
                    string texto = textos[contador];
                    string informacao = informacoes.FirstOrDefault(x => texto.ToUpper().Contains(x.ToUpper()));

                    // "DATA." matches but has no case of its own, so it is skipped; DataHora
                    // always comes from qrBeltaro.dateTime.
                    switch (informacao)
                    {
                        case "FORMA PAGAMENTO.":
                            detelhePgtoQrBeltaro.FormaPagamento = ObtemInfo(texto);
                            continue;
                        case "WALLET_AUTH.":
                            detelhePgtoQrBeltaro.WalletAuth = ObtemInfo(texto);
                            continue;
                        case "AUT.":
                            detelhePgtoQrBeltaro.Auth= ObtemInfo(texto);
                            continue;
                        case "CODIGO TERM.":
                            detelhePgtoQrBeltaro.CodigoTerminal = ObtemInfo(texto);
                            continue;
                        case "CODIGO ESTAB.":
                            detelhePgtoQrBeltaro.CodigoEstabelecimento= ObtemInfo(texto);
                            continue;
                        case "DOC.":
                            detelhePgtoQrBeltaro.Doc= ObtemInfo(texto);
                            continue;
                        case "CPF.":
                            detelhePgtoQrBeltaro.Cpf= ObtemInfo(texto);
                            continue;
                        case "MOD.":
                            detelhePgtoQrBeltaro.Modalidade = ObtemInfo(texto);
                            continue;
                        case "VALOR.":
                            // The decimal point is turned into a comma before conversion, so
                            // "12.50" is passed as "12,50".
                            detelhePgtoQrBeltaro.Valor = Util.ToDouble(ObtemInfo(texto).Replace('.', ','));
                            // The value is also copied into the shared static
                            // CacheDadosSmartPos.valor, where other code can read it after this
                            // call.
                            CacheDadosSmartPos.valor = detelhePgtoQrBeltaro.Valor;
                            continue;
                        case "IDENDTOEND.":
                            detelhePgtoQrBeltaro.EndToEndId = ObtemInfo(texto);
                            continue;
                        default:
                            continue;
                    }
                }

                DAO.Salvar(detelhePgtoQrBeltaro);
                return detelhePgtoQrBeltaro;
            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos("Erro ao carregar Report qrlinx: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the text after the single colon in a piece: "VALOR.:12.50" gives "12.50". A
        /// piece with no colon, or with two or more such as "DATA.:10:30", gives an empty string,
        /// and null input also gives an empty string.
        /// </summary>
        private static string ObtemInfo(string texto)
        {
            if (texto == null)
                return string.Empty;

            try
            {
                string[] parametro = texto.Split(':');

                if (parametro.Length == 2)
                    return parametro[1];

                return string.Empty;
            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos("Erro ao obter informações do Report qrlinx: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Looks up a TerminalQRBeltaro by the payment's PosId and creates one only when none exists.
        /// An existing row is left untouched, so its description and terminal number keep their
        /// first values.
        /// </summary>
        private static bool CriaTerminalQrBeltaro(DetalhePgtoQrlinxSmartPos detalhePgtoQrlinx, int numeroTerminal)
        {
            try
            {
                TerminalQRBeltaro terminalQrBeltaro = null;

                terminalQrBeltaro = Sistema.Sessao.QueryOver<TerminalQRBeltaro>().Where(t => t.IdPOS == detalhePgtoQrlinx.PosId).Take(1).SingleOrDefault();

                if (terminalQrBeltaro == null)
                {
                    terminalQrBeltaro = new TerminalQRBeltaro();
                    terminalQrBeltaro.Ativo = true;
                    terminalQrBeltaro.IdPOS = detalhePgtoQrlinx.PosId;
                    terminalQrBeltaro.DescricaoPOS = detalhePgtoQrlinx.CodigoTerminal;
                    // Links the QR terminal to the SmartPOS terminal number passed in by the
                    // caller.
                    terminalQrBeltaro.SmartPosTerminalId = numeroTerminal;
                    DAO.Salvar(terminalQrBeltaro);
                }
                return true;
            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos("Erro ao criar terminal qrlinx: " + ex.Message);
                return false;
            }
        }
    }
}
