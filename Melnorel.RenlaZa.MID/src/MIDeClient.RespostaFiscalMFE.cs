/*
 * Posts the access key, reduced to its digits, to the integration service and turns each
 * reconciliation entry in the dynamic reply into a RetornoIntegradorFiscal, returning them inside
 * a ResultadoMetodo. A reply without cStat is read as data; one with cStat carries the service's
 * status and reason instead.
 */
using Melnorel.RenlaZa.Data;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.MID
{
    public static partial class MIDeClient
    {
        #region Métodos
        public static ResultadoMetodo ObterRespostaFiscalVendaMFE(string chaveAcessoCFe)
        {
            ResultadoMetodo resultado = new ResultadoMetodo(false);
            IList<RetornoIntegradorFiscal> listaretorno = new List<RetornoIntegradorFiscal>();
            try
            {
                // Separators or letters in the key are dropped before it goes into the query
                // string; no request body is sent.
                var consulta = HttpRequest.Post<dynamic>(urlMIDeClient + $"Integrador/GetRetornoConciliacaoByChaveNota?chaveAcesso={Util.ObterApenasNumeros(chaveAcessoCFe)}", null, TiposLog.MFe);
                // A null cStat means the service returned no error status.
                if (consulta.cStat == null)
                {
                    if (consulta.RetornoIntegradorList != null && consulta.RetornoIntegradorList.Count > 0)
                    {
                        foreach (var item in consulta.RetornoIntegradorList)
                        {
                            listaretorno.Add(new RetornoIntegradorFiscal
                            {
                                IDReferenciaClientMIDe = item.IdReferenciaClient,
                                IDPagamentoSefaz = item.IdPagamento,
                                IDFilaSefaz = item.IdFila,
                                IDRespostaFiscal = item.Retorno

                            });
                        }
                        resultado.Sucesso = true;
                        resultado.Resultado = listaretorno;
                    }
                    else
                    {
                        // An empty or absent list counts as failure, with no message set.
                        resultado.Sucesso = false;
                    }
                }
                else
                {
                    // Sucesso is not set here, so the status code travels in Resultado beside the
                    // reason.
                    resultado.Resultado = consulta.cStat;
                    resultado.Mensagem = consulta.xMotivo;
                }
            }
            catch (Exception ex)
            {
                // The exception is turned into the returned message and logged under the MFe log
                // type.
                resultado.Mensagem = tratarExcecao(ex, TiposLog.MFe);
            }

            return resultado;
        }
        #endregion
    }
}
