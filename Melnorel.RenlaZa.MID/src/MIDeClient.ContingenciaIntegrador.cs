/*
 * Builds request payloads and calls a local fiscal middleware over HTTP, keeping shared results in
 * static fields of the class. The card-payment packer sorts each payment into one of three lists
 * and wraps them with the sale data. The taxpayer-ID lookup feeds the contingency query's URL. The
 * contingency query keeps its answer for later calls only when the service replies without an
 * error, so failed attempts are retried on the next call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.MID {
    public static partial class MIDeClient {

        #region [Métodos privados]

        /// <summary>
        /// Each payment lands in exactly one list. An ExpressPay payment with a queue ID above zero
        /// sends only its reference. An ExpressPay payment without one also sends NSU, approval
        /// code, brand and acquirer. Any other TEF type sends full card details keyed by
        /// IDReferenciaClientMIDe rather than the MIDe2 reference.
        /// </summary>
        private static dynamic gerarJsonFinalizarVenda(dynamic jsonDadosVenda, IList<DetalhePagamentoCartao> pagamentosCartao) {
            IList<dynamic> idsFilaSefazExpressPayRelacionados = new List<dynamic>();
            IList<dynamic> idsFilaSefazRenlaZaRelacionados = new List<dynamic>();
            IList<dynamic> pagamentosCartaoEPDV = new List<dynamic>();

            foreach (var pagamento in pagamentosCartao) {
                if (pagamento.TipoTEF == TiposTEF.ExpressPay) {
                    if (Util.ToInt32(pagamento.IDFilaSefazMFE) > 0) {
                        idsFilaSefazExpressPayRelacionados.Add(new {
                            IdReferenciaClient = pagamento.IDReferenciaClientMIDe2
                        });
                    } else {
                        idsFilaSefazRenlaZaRelacionados.Add(new {
                            IdReferenciaClient = pagamento.IDReferenciaClientMIDe2,
                            NSU = pagamento.NSUHost,
                            NumerodeAprovacao = pagamento.CodigoAutorizacao,
                            Bandeira = pagamento.TipoBandeiraMFE,
                            Adquirente = pagamento.NomeRede
                        });
                    }
                } else {
                    pagamentosCartaoEPDV.Add(new {
                        IdReferenciaClient = pagamento.IDReferenciaClientMIDe,
                        CodigoAutorizacao = pagamento.CodigoAutorizacao,
                        Bin = pagamento.BinCartao.ToString(),
                        DonoCartao = pagamento.NomePortadorCartao,
                        DataExpiracao = Util.ObterApenasNumeros(pagamento.ValidadeCartao),
                        InstituicaoFinanceira = !Util.IsNullOrTrimEmpty(pagamento.NomeRede) ? pagamento.NomeRede : pagamento.CNPJRedeAdquirente,
                        Parcelas = pagamento.NumeroParcelas.ToString(),
                        CodigoPagamento = pagamento.NSUHost,
                        ValorPagamento = pagamento.Pagamento.Valor.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                        Tipo = pagamento.TipoBandeiraMFE,
                        UltimosQuatroDigitos = pagamento.UltimosQuatroDigitosCartao.ToString()
                    });
                }
            }

            // Output keys differ from the list variable names; for example, the "digitado" key
            // carries the ExpressPay payments that have no queue ID.
            return new {
                PagamentosPOS = idsFilaSefazExpressPayRelacionados,
                PagamentosTEF = pagamentosCartaoEPDV,
                DadosPagamentoCartaoDigitado = idsFilaSefazRenlaZaRelacionados,
                DadosVenda = jsonDadosVenda
            };
        }

        #endregion

        #region [Métodos públicos]

        /// <summary>
        /// Outside development this always returns the company CNPJ.
        /// </summary>
        public static string ObterCNPJContribuinteParaMIDe(TiposDocumentoFiscal tipoDocumentoFiscal) {
            if (!CacheDados.ModoDesenvolvimento)
                return CacheDados.CNPJEmpresa;
            // The digits-only CNPJ of the first issuer is cached after the first lookup. If no
            // issuer is found, the field's current value is returned and the lookup runs again on
            // the next call.
            if (!Util.IsNullOrTrimEmpty(cnpjContribuinteParaMIDeTeste))
                return cnpjContribuinteParaMIDeTeste;

            IList<EmissorMIDe> emissoresMide = GetEmissores();

            if (emissoresMide != null && !Util.IsNullOrEmpty(emissoresMide)) {
                cnpjContribuinteParaMIDeTeste = Util.ObterApenasNumeros(emissoresMide[0].CNPJ.Trim());
            }

            return cnpjContribuinteParaMIDeTeste;
        }

        public static bool VerificarMIDNFCeEmissaoOnline() {
            return !midCentralContingencia;
        }

        public static bool VerificarUFExigeIdentificacaoConsumidorEmissaoNFCeContingencia() {
            if (jaConsultouParametrosContingencia)
                return ufExigeIdentificacaoConsumidorEmissaoNFCeContingencia;

            // The CNPJ comes from the method above, so in development the query uses the test
            // issuer.
            var url = $"{urlMIDeClient}Mid/ParametrosContingencia?cnpj={ObterCNPJContribuinteParaMIDe(TiposDocumentoFiscal.NFCe)}";

            try {
                dynamic resultado = HttpRequest.Get<dynamic>(url, TiposLog.PdvContingencia);

                // Only a reply without an error sets the flag, so later calls reuse the value
                // without another request.
                if (resultado != null && resultado.erro == null) {
                    ufExigeIdentificacaoConsumidorEmissaoNFCeContingencia = resultado.exigeIndentificacaoDestinatario;
                    jaConsultouParametrosContingencia = true;
                } else {
                    Util.GerarLog(TiposLog.PdvContingencia, "Erro ao consultar parametros de contingencia no MID-e Client: " + (resultado != null ? resultado.erro : "null"));
                }
            } catch (Exception ex) {
                Util.GerarLog(TiposLog.PdvContingencia, "Erro ao consultar parametros de contingencia no MID-e Client: " + Util.GetExceptionDetails(ex) + "\r\n" + ex.StackTrace);
            }

            // After an error or exception this is whatever value the field already held.
            return ufExigeIdentificacaoConsumidorEmissaoNFCeContingencia;
        }

        public static ResultadoMetodo ConsultarIntegradorFiscal() {
            var resultadoMetodo = new ResultadoMetodo(false);

            try {
                var url = $"{urlMIDeClient}Integrador/ConsultaIntegrador";
                dynamic resultado = HttpRequest.Get<dynamic>(url, TiposLog.EstadoServidor);

                // A missing cStat counts as success. Otherwise the status code and reason are
                // passed back, and Sucesso stays as built.
                if (resultado.cStat == null) {
                    resultadoMetodo.Sucesso = true;
                } else {
                    resultadoMetodo.Resultado = resultado.cStat;
                    resultadoMetodo.Mensagem = resultado.xMotivo;
                }
            } catch (Exception ex) {
                // Any exception, including one from reading a member of a null reply, becomes the
                // returned message.
                resultadoMetodo.Mensagem = tratarExcecao(ex, TiposLog.EstadoServidor);
            }

            return resultadoMetodo;
        }

        #endregion
    }
}
