/*
 * Posts the client reference to the MIDe integrator's Integrador/ValidarPagamento endpoint and
 * maps the dynamic reply onto a ResultadoMetodo. There are three outcomes: status MC010, a first
 * list entry with positive ids whose card data fills a RetornoIntegradorFiscal, or anything else,
 * which returns cStat and xMotivo. Exceptions are caught and turned into the result message, so
 * the method never throws.
 */
using Melnorel.RenlaZa.Data;
using System;
using static Melnorel.RenlaZa.Util;

namespace Melnorel.RenlaZa.SAT
{
    partial class MIDe : ISAT
    {
        public ResultadoMetodo VerificarStatusValidador(int idReferenciaClient)
        {
            // Starts as a failure; only the MC010 branch and the populated-entry branch set
            // Sucesso to true.
            ResultadoMetodo result = new ResultadoMetodo(false);
            try
            {
                var obj = new { idReferenciaEcommerce = idReferenciaClient };

                dynamic retObj = HttpRequest.Post<dynamic>(urlMIDeClient + "Integrador/ValidarPagamento", obj, TiposLog.XML);

                // Indexed only when the list has entries, so an empty RetornoIntegradorList
                // reaches the cStat/xMotivo branch.
                dynamic evfpe = retObj.RetornoIntegradorList.Count > 0 ? retObj.RetornoIntegradorList[0] : null;

                RetornoIntegradorFiscal retIntegrador = new RetornoIntegradorFiscal();

                // MC010 is tested before the list contents, so it wins even when the first entry
                // has valid ids: the call succeeds with SucessoVFPe false.
                if (retObj.cStat == "MC010")
                {
                    retIntegrador.SucessoVFPe = false;
                    retIntegrador.IDReferenciaClientMIDe = evfpe.IdReferenciaClient;
                    result.Sucesso = true;
                    result.Resultado = retIntegrador;
                }
                else if (retObj.RetornoIntegradorList.Count > 0
                    && retObj.RetornoIntegradorList[0] != null
                    && retObj.RetornoIntegradorList[0].IdReferenciaClient > 0
                    && retObj.RetornoIntegradorList[0].IdFila > 0)
                {
                    // Reached only when the first entry has IdReferenciaClient and IdFila both
                    // above zero.
                    retIntegrador.SucessoVFPe = true;
                    retIntegrador.IDFilaSefaz = evfpe.IdFila;
                    retIntegrador.IDReferenciaClientMIDe = evfpe.IdReferenciaClient;
                    retIntegrador.CodigoAutorizacao = evfpe.CodigoAutorizacao;
                    retIntegrador.BinCartao = evfpe.Bin;
                    retIntegrador.PortadorCartao = evfpe.DonoCartao;
                    retIntegrador.DataExpiracaoCartao = evfpe.DataExpiracao;
                    retIntegrador.InstituicaoFinanceira = evfpe.InstituicaoFinanceira;
                    // A missing installment count becomes 1, so null gives 1 and 3 stays 3.
                    retIntegrador.Parcelas = (short)(evfpe.Parcelas != null ? evfpe.Parcelas : 1);
                    retIntegrador.UltimosQuatroDigitosCartao = evfpe.UltimosQuatroDigitos;
                    retIntegrador.CodigoPagamento = evfpe.CodigoPagamento;
                    retIntegrador.ValorPagamento = evfpe.ValorParametro;
                    retIntegrador.TipoBandeira = evfpe.Tipo;

                    result.Sucesso = true;
                    result.Resultado = retIntegrador;
                }
                else
                {
                    // Here Resultado holds the status code, not a RetornoIntegradorFiscal, so
                    // callers must check Sucesso before casting.
                    result.Resultado = retObj.cStat;
                    result.Mensagem = retObj.xMotivo;
                }
            }
            catch (Exception ex)
            {
                // Sucesso stays false and Resultado keeps its constructed value.
                result.Mensagem = tratarExcecao(ex);
            }

            return result;
        }
    }
}
