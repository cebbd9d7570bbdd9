/*
 * Sends a GET to Integrador/ConsultaIntegrador under urlMIDeClient and turns the dynamic reply
 * into a ResultadoMetodo.
 */
using System;
using Melnorel.RenlaZa.Data;
using static Melnorel.RenlaZa.Util.GenericEnum;

namespace Melnorel.RenlaZa.SAT
{
    internal partial class MIDe : ISAT
    {
        public ResultadoMetodo ConsultarIntegradorFiscal()
        {
            // Starts as failure, so the exception path returns Sucesso false.
            ResultadoMetodo retorno = new ResultadoMetodo(false);
            try
            {
                var status = HttpRequest.Get<dynamic>(this.urlMIDeClient + "Integrador/ConsultaIntegrador", TiposLog.SAT);
                // A reply with no cStat counts as success; otherwise Sucesso stays false and cStat
                // with xMotivo are passed back.
                if (status.cStat == null)
                {
                    retorno.Sucesso = true;
                }
                else
                {
                    retorno.Resultado = status.cStat;
                    retorno.Mensagem = (string)status.xMotivo;
                }
            }
            catch (Exception ex)
            {
                retorno.Mensagem = this.tratarExcecao(ex);
            }
            return retorno;
        }

    }
}
