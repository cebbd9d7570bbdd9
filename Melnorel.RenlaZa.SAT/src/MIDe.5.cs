/*
 * Sends a payment to the MIDe client's Integrador/IniciarVenda endpoint and turns the reply into a
 * ResultadoMetodo. Only the first entry of RetornoIntegradorList is read. Success needs positive
 * payment and client reference IDs, and then returns a RetornoIntegradorFiscal; otherwise the
 * reply's cStat and xMotivo are returned.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.ItensPagamento;
using Melnorel.RenlaZa.Data.ModelDadosSat;
using System;
using System.Dynamic;

namespace Melnorel.RenlaZa.SAT
{
    partial class MIDe : ISAT
    {
        public ResultadoMetodo EnviarPagamento(dynamic dadosPagamento)
        {
            ResultadoMetodo resultado = new ResultadoMetodo(false);

            try
            {
                dynamic resultadoIntegrador = HttpRequest.Post<dynamic>($"{urlMIDeClient}Integrador/IniciarVenda", dadosPagamento, TiposLog.Comercial);

                // Count is checked before indexing [0]. An entry with a zero or negative ID also
                // takes the failure path, and a reply with no list throws into the catch block.
                if (resultadoIntegrador.RetornoIntegradorList.Count > 0 && resultadoIntegrador.RetornoIntegradorList[0] != null
                    && resultadoIntegrador.RetornoIntegradorList[0].IdReferenciaClient > 0
                    && resultadoIntegrador.RetornoIntegradorList[0].IdPagamento > 0)
                {
                    dynamic pague = new ExpandoObject();
                    pague = resultadoIntegrador.RetornoIntegradorList[0];

                    RetornoIntegradorFiscal retorno = new RetornoIntegradorFiscal();
                    retorno.IDPagamentoSefaz = pague.IdPagamento;
                    retorno.IDReferenciaClientMIDe = pague.IdReferenciaClient;

                    // Only the exact status "MC010" clears SucessoVFPe, and even then Sucesso is
                    // still set true below.
                    if (resultadoIntegrador.cStat == "MC010")
                    {
                        retorno.SucessoVFPe = false;
                    }
                    else
                    {
                        retorno.SucessoVFPe = true;
                    }

                    resultado.Sucesso = true;
                    resultado.Resultado = retorno;
                    return resultado;
                }
                else
                {
                    // Sucesso stays as the constructor left it.
                    resultado.Resultado = resultadoIntegrador.cStat;
                    resultado.Mensagem = resultadoIntegrador.xMotivo;
                    return resultado;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed request, is reduced to a message from
                // tratarExcecao.
                resultado.Mensagem = tratarExcecao(ex);
            }

            return resultado;
        }
    }
}
