/*
 * Posts the dynamic payment data to the Integrador/IniciarVenda endpoint and wraps the reply in a
 * ResultadoMetodo that reports success only when the first returned item has positive ids.
 */
using Melnorel.RenlaZa.Data;
using System;
using System.Dynamic;

namespace Melnorel.RenlaZa.MID
{
    public static partial class MIDeClient
    {
        /// <summary>
        /// Metodo para efetuar pagamentos da nota fiscal eletronica
        /// </summary>
        public static ResultadoMetodo EnviarPagamento(dynamic dadosPagamento)
        {
            // Starts as a failure, so every path that skips the success branch returns Sucesso
            // false.
            ResultadoMetodo resultado = new ResultadoMetodo(false);
            try
            {
                var retPag = HttpRequest.Post<dynamic>(urlMIDeClient + "Integrador/IniciarVenda", dadosPagamento, TiposLog.MIDe);

                // The checks run in order: Count before indexing, null before reading ids. For
                // example, IdPagamento 0 goes to the else branch.
                if (retPag.RetornoIntegradorList.Count > 0 && retPag.RetornoIntegradorList[0] != null && retPag.RetornoIntegradorList[0].IdReferenciaClient > 0 && retPag.RetornoIntegradorList[0].IdPagamento > 0)
                {
                    dynamic repPag = new ExpandoObject();

                    repPag = retPag.RetornoIntegradorList[0];

                    RetornoIntegradorFiscal retorno = new RetornoIntegradorFiscal();

                    retorno.IDPagamentoSefaz = repPag.IdPagamento;
                    retorno.IDReferenciaClientMIDe = repPag.IdReferenciaClient;

                    // Reads cStat from the top-level reply. Only the exact value MC010 clears
                    // SucessoVFPe.
                    if (retPag.cStat == "MC010")
                        retorno.SucessoVFPe = false;
                    else
                        retorno.SucessoVFPe = true;

                    resultado.Sucesso = true;
                    resultado.Resultado = retorno;
                }
                else
                {
                    // Here Resultado holds the status code instead of a RetornoIntegradorFiscal,
                    // so callers must check Sucesso before casting.
                    resultado.Resultado = retPag.cStat;
                    resultado.Mensagem = retPag.xMotivo;
                }
            }
            catch (Exception ex)
            {
                // Runtime binding errors from missing dynamic members also land here.
                resultado.Mensagem = tratarExcecao(ex, TiposLog.MIDe);
            }

            return resultado;
        }
    }
}
