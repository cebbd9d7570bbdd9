/*
 * Turns a sale XML into a JSON object, builds a finish-sale request that includes the card payment
 * details, and posts it to the integrator endpoint. The reply becomes a message for the cashier,
 * plus one result entry per card payment reported by the integrator. Failures during the post or
 * reply handling become a message rather than an exception.
 */
using Melnorel.RenlaZa.Data;
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.MID
{
    public static partial class MIDeClient
    {
        public static string EnviarDadosVendaMFECartao(
            int numeroSessao,
            string xmlDadosvenda,
            IList<DetalhePagamentoCartao> pagamentosCartao,
            out IList<RetornoIntegradorFiscal> listaRetornoIntegrador
            )
        {
            string mensagemRetorno = string.Empty;

            // Assigned before the request, so a failed post or an empty reply still leaves the
            // caller an empty list, not null.
            listaRetornoIntegrador = new List<RetornoIntegradorFiscal>();

            // These conversions sit outside the try, so their failures reach the caller instead of
            // becoming a message.
            dynamic oXMLJSONVenda = MIDeClient.xmlVendaSATParaJsonMIDe(xmlDadosvenda);
            dynamic oJsonRequest = MIDeClient.gerarJsonFinalizarVenda(oXMLJSONVenda, pagamentosCartao);

            try
            {
                dynamic oResultMIDe = HttpRequest.Post<object>(urlMIDeClient + "Integrador/FinalizarVenda", oJsonRequest, TiposLog.Venda);

                // A present cStat marks a reply that tratarRespostaSAT interprets, using the
                // Protocolo from the converted sale.
                if (oResultMIDe.cStat != null)
                {
                    mensagemRetorno = tratarRespostaSAT((string)oXMLJSONVenda.Protocolo, oResultMIDe, OperacaoMIDe.EnviarDados, TiposDocumentoFiscal.SAT);

                    if (oResultMIDe.RetornoIntegradorList != null && oResultMIDe.RetornoIntegradorList.Count > 0)
                    {
                        foreach (var RetornoIntegrador in oResultMIDe.RetornoIntegradorList)
                        {
                            listaRetornoIntegrador.Add(new RetornoIntegradorFiscal
                            {
                                IDReferenciaClientMIDe = RetornoIntegrador.IdReferenciaClient,
                                IDPagamentoSefaz = RetornoIntegrador.IdPagamento,
                                IDFilaSefaz = RetornoIntegrador.IdFila,
                                IDRespostaFiscal = RetornoIntegrador.Retorno
                            });
                        }
                    }
                }
                else
                {
                    // Without cStat, the message falls back from xMotivo to the first entry's
                    // Mensagem, then to a generic text.
                    mensagemRetorno = oResultMIDe.xMotivo != null
                        ? oResultMIDe.xMotivo
                        : (oResultMIDe.RetornoIntegradorList != null && oResultMIDe.RetornoIntegradorList.Count > 0
                            ? oResultMIDe.RetornoIntegradorList[0].Mensagem
                            : "Ocorreu um problema na venda.");
                }


            }
            catch (Exception ex)
            {
                mensagemRetorno = tratarExcecao(ex, TiposLog.Venda);
            }

            return mensagemRetorno;
        }
    }
}
