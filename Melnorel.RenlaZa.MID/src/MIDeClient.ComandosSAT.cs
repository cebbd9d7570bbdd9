/*
 * Sends fiscal-device operations to the local middleware over HTTP and turns every outcome into a
 * string. Each method builds or fetches the middleware's answer and hands it to tratarRespostaSAT
 * with an operation code and the MFe document type. Exceptions raised inside each try become text
 * through tratarExcecao with the SAT log type. The partial class shares urlMIDeClient as the base
 * address for its requests.
 */
#region Usings

using System;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

#endregion

namespace Melnorel.RenlaZa.MID
{
    /// <summary>
    /// Prove as funcionalidades para comunicar as funcionalidades do Middleware MIDe RenlaZa Client.
    /// </summary>
    public static partial class MIDeClient
    { //SAT
        #region Métodos públicos

        /// <summary>
        /// Cancela a última venda de um SAT.
        /// </summary>
        /// <param name="numeroSessao">Numero da sessao do SAT</param>
        /// <param name="codigoAtivacao">Código de ativação do SAT</param>
        /// <param name="chaveAcessoCFe">Chave de acesso do CF-e a ser cancelado </param>
        /// <param name="dadosCancelamento">String de entrada da função CancelarUltimaVendaSAT.</param>
        /// <returns>String de retorno da função CancelarUltimaVendaSAT.</returns>
        public static string CancelarUltimaVendaSAT(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento)
        {
            var Resposta = string.Empty;

            // The cancellation text is converted before the try, so an exception from this
            // conversion reaches the caller instead of becoming error text.
            var Parametros = xmlCancelamentoSATParaJsonMIDe(dadosCancelamento);

            try
            {
                // Posts the converted parameters to the NFCe/Cancela route under the base address;
                // the reply is typed dynamic, so its fields are read by name.
                var Retorno = HttpRequest.Post<dynamic>(urlMIDeClient + "NFCe/Cancela", Parametros, TiposLog.SAT);
                // The protocol taken from the sent parameters, not from the reply, identifies this
                // cancellation when tratarRespostaSAT builds the returned string.
                Resposta = tratarRespostaSAT((string)Parametros.Protocolo, Retorno, OperacaoMIDe.CancelarUltimoCFe, TiposDocumentoFiscal.SAT);
            }
            catch (Exception e)
            {
                Resposta = tratarExcecao(e, TiposLog.SAT);
            }
            return Resposta;
        }

        /// <summary>
        /// Consulta o número de sessão do SAT.
        /// </summary>
        /// <param name="numeroSessao">Numero da sessao do SAT</param>
        /// <param name="codigoAtivacao">Código de ativação do SAT</param>
        /// <param name="protocoloConsultar">String de entrada da função ConsultarSAT.</param>
        /// <returns>String de retorno da função ConsultarSAT</returns>
        public static string ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, string protocoloConsultar)
        {
            string resposta = string.Empty;
            try
            {
                // The lookup runs inside the try, so its failures come back as text; the caller's
                // protocol string is also the identifier passed on with the result.
                var parametros = consultarProtocoloSAT(protocoloConsultar);
                resposta = tratarRespostaSAT(protocoloConsultar, parametros, OperacaoMIDe.ConsultarNumeroSessao, TiposDocumentoFiscal.SAT);
            }
            catch (Exception e)
            {
                resposta = tratarExcecao(e, TiposLog.SAT);
            }

            return resposta;
        }

        /// <summary>
        /// Consulta o status operacional do SAT.
        /// </summary>
        /// <param name="numeroSessao">Numero da sessao do SAT</param>
        /// <param name="codigoAtivacao">Código de ativação do SAT</param>
        /// <returns>String com o retorno da Consulta</returns>
        public static string ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao)
        {
            var Resultado = string.Empty;
            try
            {
                var Retorno = HttpRequest.Get<dynamic>(urlMIDeClient + "SAT/ConsultarStatus", TiposLog.SAT);

                // A reply without cStat is handled as a normal status answer and passed on with
                // the session number as its identifier; a reply carrying cStat is returned
                // directly as code and message, for example cStat 999 with mensagem "Falha" gives
                // "999 - Falha".
                if (Retorno.cStat == null)
                {
                    Resultado = tratarRespostaSAT(numeroSessao.ToString(), Retorno, OperacaoMIDe.ConsultarStatusOperacional, TiposDocumentoFiscal.SAT);
                }
                else
                {
                    Resultado = string.Format("{0} - {1}", Retorno.cStat, Retorno.mensagem);
                }
            }
            catch (Exception e)
            {
                Resultado = tratarExcecao(e, TiposLog.SAT);
            }

            return Resultado;
        }

        #endregion
    }
}
