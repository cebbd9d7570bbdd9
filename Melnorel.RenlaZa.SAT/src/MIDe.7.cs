/*
 * Sends a sale paid by card to the integrator and returns the result as a string. The session
 * number and sale XML go through xmlVendaSATParaJsonMIDe, and that result plus the card payments
 * go through gerarJsonFinalizarVenda to build the request body, which is posted to
 * Integrador/FinalizarVenda.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.ClientObject;

namespace Melnorel.RenlaZa.SAT
{
    internal partial class MIDe : ISAT
    {

        #region Cupom VENDA

        /// <summary>
        /// Método Responsável por Enviar a Venda com pagamentos em cartão ao Integrador
        /// </summary>
        public string EnviarDadosVendaMFECartao(int numeroSessao, string xmlDadosvenda, IList<DetalhePagamentoCartao> pagamentosCartao, out IList<RetornoIntegradorFiscal> listaRetornoIntegrador)
        {
            string retorno = String.Empty;
            // Assigned before any other step, so the out list is never null on any return and
            // stays empty when the response has no cStat or the post fails.
            listaRetornoIntegrador = new List<RetornoIntegradorFiscal>();

            // These two calls sit outside the try, so their exceptions reach the caller instead of
            // tratarExcecao.
            var vendaMIDe = xmlVendaSATParaJsonMIDe(numeroSessao, xmlDadosvenda);
            var strResponseMIDe = gerarJsonFinalizarVenda(vendaMIDe, pagamentosCartao);

            try
            {
                var responseHttp = HttpRequest.Post<dynamic>(typeof(HttpRequest), this.urlMIDeClient + @"Integrador/FinalizarVenda", strResponseMIDe, TiposLog.Venda);

                // Only a response with cStat is passed to tratarRespostaSATMIDe and has its
                // per-payment entries copied.
                if (responseHttp.cStat != null)
                {
                    retorno = tratarRespostaSATMIDe(numeroSessao, responseHttp, OperacaoSAT.Venda);
                    if (responseHttp.RetornoIntegradorList != null && responseHttp.RetornoIntegradorList.Count > 0)
                    {
                        foreach (var rint in responseHttp.RetornoIntegradorList)
                        {
                            listaRetornoIntegrador.Add(new RetornoIntegradorFiscal() { IDReferenciaClientMIDe = rint.IdReferenciaClient, IDPagamentoSefaz = rint.IdPagamento, IDFilaSefaz = rint.IdFila, IDRespostaFiscal = rint.Retorno });
                        }
                    }
                }
                else
                {
                    // The message is xMotivo if present, else the first entry's Mensagem, else a
                    // generic sale-problem text.
                    var msgRetorno = (responseHttp.xMotivo != null) ? responseHttp.xMotivo : (responseHttp.RetornoIntegradorList != null && responseHttp.RetornoIntegradorList.Count > 0) ? responseHttp.RetornoIntegradorList[0].Mensagem : "Ocorreu um problema na venda.";
                    retorno = msgRetorno;
                }
            }
            catch (Exception ex)
            {
                retorno = tratarExcecao(ex);
            }
            return retorno;
        }

        #endregion
    }
}
