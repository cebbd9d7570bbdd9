/*
 * Sends one sale's fiscal document as JSON to an authorization endpoint and turns the reply into
 * either a SAT-format string or a RetornoMIDe object, depending on the document type. Inicializar
 * must run first, because the endpoint's base URL is static state shared by every call. If the
 * service cannot be reached, the call returns true with enviada false and the sale is left for the
 * unsent queue. Any other failure returns false and fills msgErro.
 */
using System;
using System.Runtime.CompilerServices;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;


namespace Melnorel.RenlaZa.MID
{
    public static partial class MIDeClient
    {
        public static bool Inicializar(string _urlMIDeClient)
        {
            urlMIDeClient = _urlMIDeClient;

            return true;
        }

        #region Auxiliar

        /// <summary>
        /// Método para gerar o protocolo no formato PDV00 seguido de data, hora e milisegundos
        /// </summary>
        /// <param name="numeroPDV">Número do PDV</param>
        /// <returns>O protocolo gerado - Tamanho = 22</returns>
        public static string GerarProtocolo(int numeroPDV)
        {
            // "PDV" (3 characters) plus the two-digit PDV number plus a 17-digit timestamp gives
            // 22 characters; for example, PDV 7 becomes "PDV07..." and a PDV number of 100 or more
            // makes the result longer than 22.
            return String.Format("PDV{0}{1}", numeroPDV.ToString("00"), DateTime.Now.ToString("yyyyMMddHHmmssfff"));
        }

        #endregion

        public static bool SolicitarAutorizacaoDocumentoFiscal(out RetornoMIDe retornoMIDe, out String retornoParaSAT, out String msgErro, String dadosVenda, TiposDocumentoFiscal tipoDocumento)
        {
            // Discards enviada, so a caller of this overload cannot tell a successful send from a
            // sale that was left for the queue.
            return SolicitarAutorizacaoDocumentoFiscal(out retornoMIDe, out retornoParaSAT, out msgErro, dadosVenda, tipoDocumento, out _);
        }

        public static bool SolicitarAutorizacaoDocumentoFiscal(out RetornoMIDe retornoMIDe, out String retornoParaSAT, out String msgErro, String dadosVenda, TiposDocumentoFiscal tipoDocumento, out bool enviada)
        {
            retornoMIDe = null;
            retornoParaSAT = String.Empty;
            msgErro = null;
            enviada = false;
            // Document types other than SAT and NFCe are logged under Sistema.
            TiposLog tipoLog = TiposLog.Sistema;

            if (tipoDocumento == TiposDocumentoFiscal.SAT)
                tipoLog = TiposLog.MIDeCFe;
            else if (tipoDocumento == TiposDocumentoFiscal.NFCe)
                tipoLog = TiposLog.MIDeNFCE;

            // Convertendo o XML para o Objeto usado no MID-e Client.
            dynamic objVenda;
            // SAT data arrives as JSON only when EmitirCFeSATPeloMIDe is set; otherwise SAT data
            // is XML and is converted. This parsing runs outside the try, so bad input throws to
            // the caller instead of returning false.
            if (tipoDocumento == TiposDocumentoFiscal.SAT && CacheDados.EmitirCFeSATPeloMIDe)
                objVenda = Util.ToObjectFromJson<object>(dadosVenda);
            else
                objVenda = tipoDocumento == TiposDocumentoFiscal.SAT ? xmlVendaSATParaJsonMIDe(dadosVenda) : Util.ToObjectFromJson<object>(dadosVenda);


            // Enviando o JSON para o MID-e e obtendo o retorno.
            try
            {
                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.gravaLogSmartPos("Enviando dados e aguardando a resposta do MIDe");

                Util.GerarLog(tipoLog, string.Format("Json enviado: {0}", (object)objVenda));

                // Envia o json ao endpoint da MIDeClient
                dynamic resultado;
                try
                {
                    // Only this call's failure is treated as a communication error: it returns
                    // true with enviada false, and the other outputs keep their initial values.
                    resultado = HttpRequest.Post<dynamic>(urlMIDeClient + "NFCe/Autoriza", objVenda, tipoLog);
                }
                catch (Exception ex)
                {
                    enviada = false;
                    Util.GerarLog(tipoLog, string.Format("Erro: {0}", ex.Message));
                    Util.GerarLog(tipoLog, string.Format("Erro na comunicação com o MID-e Client e a NFC-e vai entrar na fila de notas não enviadas com sucesso"));
                    return true;
                }



                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                {
                    CacheDados.gravaLogSmartPos("Respostas do MIDe");
                    CacheDados.gravaLogSmartPos("Response MIDe: " + resultado);
                    CacheDados.gravaLogSmartPos("Dados Json: : " + objVenda);
                    CacheDados.gravaLogSmartPos("Dados Venda: " + dadosVenda);
                }


                // Efetua o tratamento de erro e salva o retorno.
                if (tipoDocumento == TiposDocumentoFiscal.SAT)
                {
                    // The SAT reply is matched to the protocol field of the JSON that was sent.
                    retornoParaSAT = tratarRespostaSAT((string)objVenda.Protocolo, resultado, OperacaoMIDe.AutorizacaoUso, tipoDocumento);
                }
                else if (tipoDocumento == TiposDocumentoFiscal.NFCe)
                {
                    retornoMIDe = tratarRespostaMID(resultado);
                }
                // For document types other than SAT and NFCe, this still reports success while
                // retornoMIDe stays null and retornoParaSAT stays empty.
                enviada = true;
                return true;
            }
            catch (Exception e)
            {
                // Reached when logging or reply handling fails; enviada is still false here.
                msgErro = tratarExcecao(e, tipoLog);
                return false;
            }
        }
    }
}
