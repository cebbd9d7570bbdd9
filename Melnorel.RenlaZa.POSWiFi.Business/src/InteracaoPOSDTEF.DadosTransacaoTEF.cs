/*
 * Turns a dynamic payload from a payment terminal, describing a cancelled sale, into a
 * TransacaoDTEF. Each field is read by name through the dynamic binder and cast to string, with a
 * default when the value is null, and numeric text is converted with Util helpers. The card kind
 * is settled first because the payment type and condition branches depend on it. Host reference,
 * instalment count, amount, and network and brand codes are then normalised, and a null payload
 * yields a blank record.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Dynamic;
using System.Globalization;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public partial class InteracaoPOSDTEF
    {
        /// <summary>
        /// formaPagamentoPOS is consulted only when the terminal's own transaction code is not 1,
        /// 2, 4 or 25.
        /// </summary>
        private TransacaoDTEF obterDadosTransacaoTEF(dynamic dadosTransacaoTEF, int formaPagamentoPOS)
        {
            TransacaoDTEF dados = new TransacaoDTEF();

            if (dadosTransacaoTEF != null)
            {
                dados.BinCartao = (int)Util.ToInt32(Util.SubstringEx((string)dadosTransacaoTEF.numeroCartao, 6));
                dados.CodigoAutorizacao = (string)dadosTransacaoTEF.autorizacaoRede ?? "";

                TipoRegistroTransacaoDTEF tipoRegistro = TipoRegistroTransacaoDTEF.UnidentifiedCard;
                // A missing code becomes an empty string and is trimmed before conversion, so
                // surrounding spaces do not stop a match below.
                Int32 codigoTransacao = Util.ToInt32(((string)dadosTransacaoTEF.codigoTransacao ?? "").Trim());
                if (codigoTransacao == 1)
                {
                    tipoRegistro = TipoRegistroTransacaoDTEF.Credit;
                    dados.FuncaoTEFUsada = FuncoesEspecificasTEF.CC_CanceladaVendaCredito;
                }
                else if (codigoTransacao == 2)
                {
                    tipoRegistro = TipoRegistroTransacaoDTEF.Debit;
                    dados.FuncaoTEFUsada = FuncoesEspecificasTEF.CD_CanceladaVendaDebito;
                }
                else if (codigoTransacao == 4)
                {
                    tipoRegistro = TipoRegistroTransacaoDTEF.Voucher;
                    dados.FuncaoTEFUsada = FuncoesEspecificasTEF.CV_CanceladaVendaVoucher;
                }
                else if (codigoTransacao == 25)
                {
                    tipoRegistro = TipoRegistroTransacaoDTEF.PIX;
                    dados.FuncaoTEFUsada = FuncoesEspecificasTEF.CX_CanceladaPix;
                }
                else
                {
                    // This fallback has no PIX case, so PIX is recognised only from terminal code
                    // 25, and any unlisted value, including 0, is treated as credit.
                    switch (formaPagamentoPOS)
                    {
                        case 1:
                            tipoRegistro = TipoRegistroTransacaoDTEF.Credit;
                            dados.FuncaoTEFUsada = FuncoesEspecificasTEF.CC_CanceladaVendaCredito;
                            break;
                        case 2:
                            tipoRegistro = TipoRegistroTransacaoDTEF.Debit;
                            dados.FuncaoTEFUsada = FuncoesEspecificasTEF.CD_CanceladaVendaDebito;
                            break;
                        case 4:
                            tipoRegistro = TipoRegistroTransacaoDTEF.Voucher;
                            dados.FuncaoTEFUsada = FuncoesEspecificasTEF.CV_CanceladaVendaVoucher;
                            break;
                        default:
                            tipoRegistro = TipoRegistroTransacaoDTEF.Credit;
                            dados.FuncaoTEFUsada = FuncoesEspecificasTEF.CC_CanceladaVendaCredito;
                            break;
                    }
                }

                // A missing financing type counts as "AV". A value no branch matches leaves
                // CondicaoPagamentoTEF at its default.
                String tipoFinanciamento = (string)dadosTransacaoTEF.tipoFinanciamento ?? "AV";

                if (tipoRegistro == TipoRegistroTransacaoDTEF.Credit)
                {
                    dados.TipoPagamentoTEF = TiposPagamentoTEF.AVistaOuPreDatado;
                    if (tipoFinanciamento == "AV")
                        dados.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
                    else if (tipoFinanciamento == "PS")
                        dados.CondicaoPagamentoTEF = CondicoesPagamentoTEF.ParceladoSemJuros;
                    else if (tipoFinanciamento == "PC")
                        dados.CondicaoPagamentoTEF = CondicoesPagamentoTEF.ParceladoComJuros;
                }
                else if (tipoRegistro == TipoRegistroTransacaoDTEF.Debit)
                {
                    // For debit, "PS" and "PC" both map to ParceladoComJuros and "PD" maps to
                    // PreDatado.
                    dados.TipoPagamentoTEF = TiposPagamentoTEF.Debito;
                    if (tipoFinanciamento == "AV")
                        dados.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
                    else if (tipoFinanciamento == "PS" || tipoFinanciamento == "PC")
                        dados.CondicaoPagamentoTEF = CondicoesPagamentoTEF.ParceladoComJuros;
                    else if (tipoFinanciamento == "PD")
                        dados.CondicaoPagamentoTEF = CondicoesPagamentoTEF.PreDatado;
                }
                else
                {
                    // Voucher and PIX get AVista and no payment condition.
                    dados.TipoPagamentoTEF = TiposPagamentoTEF.AVista;
                }

                String data = (string)dadosTransacaoTEF.data ?? "";
                DateTime dataHora;
                // The text must be exactly day, month, four-digit year, hours, minutes and seconds
                // with no separators. The null provider means the current culture. Empty or
                // unparseable text falls back to the local clock.
                if (DateTime.TryParseExact(data, "ddMMyyyyHHmmss", null, DateTimeStyles.None, out dataHora))
                    dados.DataHora = dataHora;
                else
                    dados.DataHora = DateTime.Now;

                dados.NSU_DTEF = (string)dadosTransacaoTEF.nsu ?? "";
                dados.NSUHost = (string)dadosTransacaoTEF.nsuRede ?? "";

                // When the network reference numerically equals the authorisation code, the
                // terminal's NSU replaces it. Both strings are non-null here because of the ?? ""
                // defaults above.
                if (Util.ToInt64(dados.NSUHost.Trim()) == Util.ToInt64(dados.CodigoAutorizacao.Trim()))
                    dados.NSUHost = dados.NSU_DTEF;

                dados.NumeroParcelas = Util.ToInt32((string)dadosTransacaoTEF.numeroParcelas);
                // A missing or zero instalment count becomes one, so the record always has at
                // least one instalment.
                if (dados.NumeroParcelas == 0)
                    dados.NumeroParcelas = 1;

                // The amount arrives in cents. For example, "12345" gives 12345 / 100 = 123.45,
                // rounded to two decimal places.
                dados.Valor = Math.Round((Util.ToDouble((string)dadosTransacaoTEF.valorTransacao) / (double)100), 2);

                string mensagemErro = (string)dadosTransacaoTEF.mensagemErro ?? "";
                string codigoRede = (string)dadosTransacaoTEF.codigoRede ?? "";
                string codigoRedeCorrigido = codigoRede;
                string codigoOperadora = (string)dadosTransacaoTEF.codigoOperadora ?? "";
                string codigoBandeira = (string)dadosTransacaoTEF.codigoBandeira ?? "";
                string codigoBandeiraCorrigido = codigoBandeira;
                // This defaults to "0" so that a missing flag keeps the terminal's own network and
                // brand codes below.
                string codigoTEFTerceiro = (string)dadosTransacaoTEF.codigoTEFTerceiro ?? "0";
                string codigoRedeTerceiro = (string)dadosTransacaoTEF.codigoRedeTerceiro ?? "";
                string codigoBandeiraTerceiro = (string)dadosTransacaoTEF.codigoBandeiraTerceiro ?? "";
                string cnpjAdquirente = (string)dadosTransacaoTEF.CNPJAdquirente ?? "";

                // A flag of 1 takes network and brand from the third-party fields instead of the
                // terminal's own.
                if (Util.ToInt32(codigoTEFTerceiro) == 1)
                {
                    dados.CodigoRede = Util.ToInt32(codigoRedeTerceiro);
                    dados.CodigoBandeira = Util.ToInt32(codigoBandeiraTerceiro);
                }
                else
                {
                    dados.CodigoRede = Util.ToInt32(codigoRedeCorrigido);
                    dados.CodigoBandeira = Util.ToInt32(codigoBandeira);
                }

                dados.CNPJRedeAdquirente = cnpjAdquirente;
                dados.NomeInstituicao = codigoOperadora;

                dados.VencimentoCartao = (string)dadosTransacaoTEF.validadeCartao ?? "";
                dados.NomePortadorCartao = ((string)dadosTransacaoTEF.nomePortadorCartao ?? "").Trim();

                String numeroCartao = (string)dadosTransacaoTEF.numeroCartao ?? "";
                // The substring covers positions 12 to 15. Numbers shorter than 16 characters, or
                // missing ones, leave the field empty.
                dados.UltimosQuatroDigitosCartao = numeroCartao.Length >= 16 ? numeroCartao.Substring(12, 4) : "";

                // This always uses the terminal's own brand code, even when CodigoBandeira came
                // from the third-party field.
                dados.CodigoBandeiraRede = Util.ToInt32(codigoBandeiraCorrigido);

                // Via 1 holds the merchant copy and via 2 the customer copy. Either becomes empty
                // when absent.
                dados.ComprovanteVia1 = (string)dadosTransacaoTEF.comprovanteEstabelecimento ?? "";
                dados.ComprovanteVia2 = (string)dadosTransacaoTEF.comprovanteCliente ?? "";
            }

            // With a null payload, this is a freshly constructed TransacaoDTEF with none of the
            // fields above set.
            return dados;
        }
    }
}
