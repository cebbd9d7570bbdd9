/*
 * Posts a client reference to the integrator's ValidarPagamento endpoint and reads the dynamic
 * reply into a ResultadoMetodo. One status code yields success with only the client reference and
 * SucessoVFPe false. A first entry carrying positive reference and queue ids yields success with
 * the full card and payment data. Anything else leaves Sucesso false with the service's status and
 * reason.
 */
namespace Melnorel.RenlaZa.MID {
    using Data;
    using System;

    public static partial class MIDeClient {
        public static ResultadoMetodo VerificarStatusValidador(int idReferenciaClient) {
            ResultadoMetodo resultado = new ResultadoMetodo(false);
            try {
                var parametros = new { idReferenciaClient = idReferenciaClient };
                dynamic response = HttpRequest.Post<object>(urlMIDeClient + "Integrador/ValidarPagamento", parametros, TiposLog.MIDeClient);
                // The first entry, when there is one, is read before any branch, so both success
                // paths depend on it; an empty or missing list reaches the status and reason branch.
                var retorno = response.RetornoIntegradorList != null && response.RetornoIntegradorList.Count > 0 ? response.RetornoIntegradorList[0] : null;
                RetornoIntegradorFiscal validacaoFiscal = new RetornoIntegradorFiscal();
                if (response.cStat == "MC010") {
                    validacaoFiscal.SucessoVFPe = false;
                    validacaoFiscal.IDReferenciaClientMIDe = retorno.IdReferenciaClient;
                    resultado.Sucesso = true;
                    resultado.Resultado = validacaoFiscal;
                } else if (retorno != null && retorno.IdReferenciaClient > 0 && retorno.IdFila > 0) {
                    validacaoFiscal.SucessoVFPe = true;
                    validacaoFiscal.IDFilaSefaz = retorno.IdFila;
                    validacaoFiscal.IDReferenciaClientMIDe = retorno.IdReferenciaClient;
                    validacaoFiscal.CodigoAutorizacao = retorno.CodigoAutorizacao;
                    validacaoFiscal.BinCartao = retorno.Bin;
                    validacaoFiscal.PortadorCartao = retorno.DonoCartao;
                    validacaoFiscal.DataExpiracaoCartao = retorno.DataExpiracao;
                    validacaoFiscal.InstituicaoFinanceira = retorno.InstituicaoFinanceira;
                    // A missing instalment count defaults to 1, meaning a single payment.
                    validacaoFiscal.Parcelas = retorno.Parcelas != null ? (short)retorno.Parcelas : (short)1;
                    validacaoFiscal.UltimosQuatroDigitosCartao = retorno.UltimosQuatroDigitos;
                    validacaoFiscal.CodigoPagamento = retorno.CodigoPagamento;
                    validacaoFiscal.ValorPagamento = retorno.ValorParametro;
                    validacaoFiscal.TipoBandeira = retorno.Tipo;

                    resultado.Sucesso = true;
                    resultado.Resultado = validacaoFiscal;
                } else {
                    // Here Resultado holds the status code rather than a RetornoIntegradorFiscal,
                    // so callers must check Sucesso before casting it.
                    resultado.Resultado = response.cStat;
                    resultado.Mensagem = response.xMotivo;
                }
            } catch (Exception e) {
                // Sucesso keeps the false set at construction, and the message comes from
                // tratarExcecao.
                resultado.Mensagem = tratarExcecao(e, TiposLog.MIDeClient);
            }
            return resultado;
        }
    }
}
