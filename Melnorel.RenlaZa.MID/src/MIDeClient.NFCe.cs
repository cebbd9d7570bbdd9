/*
 * Sends fiscal requests to the middleware at the shared base address urlMIDeClient and turns the
 * replies into results. Each public NFC-e method calls a private builder, which posts an anonymous
 * request object carrying the contributor's CNPJ and, for NFC-e, an environment code. The
 * builder's dynamic reply then goes to tratarRespostaMID. An exception anywhere in that path is
 * caught, turned into text by tratarExcecao, and reported through a false return. The SAT update
 * works alone: it issues a GET and always returns a string.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;

namespace Melnorel.RenlaZa.MID
{
    public static partial class MIDeClient
    {
        #region Métodos privados 

        /// <summary>
        /// The activation code travels in the query string of a GET, and the session number is
        /// passed on to tratarRespostaSAT as text. Every outcome, including an exception, ends as
        /// the returned string, so callers never see the request throw.
        /// </summary>
        public static string AtualizarSoftwareSAT(int numeroSessao, string codigoAtivacao)
        {
            string retorno = String.Empty;
            try
            {
                var resultado = HttpRequest.Get<dynamic>($"{urlMIDeClient}SAT/AtualizarSB?codigoDeAtivacao={ Uri.EscapeDataString(codigoAtivacao ?? String.Empty) }", TiposLog.MID_AtualizaSoftSAT);
                // A null cStat sends the whole reply to tratarRespostaSAT. Otherwise cStat and
                // mensagem are joined as "code - message", for example a cStat of 100 gives "100 -
                // " followed by the message.
                if (resultado.cStat == null)
                {
                    retorno = tratarRespostaSAT(numeroSessao.ToString(), resultado, OperacaoMIDe.RecepcaoEvento, TiposDocumentoFiscal.SAT); ;
                }
                else
                {
                    retorno = $"{resultado.cStat} - {resultado.mensagem}";
                }
            }
            catch (Exception ex)
            {
                retorno = tratarExcecao(ex, TiposLog.MID_AtualizaSoftSAT);
            }

            return retorno;
        }

        /// <summary>
        /// Queries by protocol alone, using the SAT contributor's CNPJ, and always asks for the XML
        /// back. It posts to the same NFCe/Consulta path as the NFC-e status checks but logs under
        /// the SAT update log type.
        /// </summary>
        private static Object consultarProtocoloSAT(string protocolo)
        {
            var requestBody = new
            {
                CNPJ = ObterCNPJContribuinteParaMIDe(TiposDocumentoFiscal.SAT),
                DevolveXml = true,
                protocolo = protocolo
            };

            return HttpRequest.Post<Object>(urlMIDeClient + "NFCe/Consulta", requestBody, TiposLog.MID_AtualizaSoftSAT);
        }

        #endregion

        #region Métodos públicos

        /// <summary>
        /// Both out values are set to null first, so they are assigned on every path. After true,
        /// retornoMIDe holds the parsed reply and msgErro is null; after false, it is the reverse.
        /// </summary>
        public static Boolean InutilizarNumeroNFCe(NFCe nfce, String justificativa, out RetornoMIDe retornoMIDe, out String msgErro)
        {
            retornoMIDe = null;
            msgErro = null;

            try
            {
                var resultado = inutilizarNumeroNFCe(nfce, justificativa);

                retornoMIDe = tratarRespostaMID(resultado);

                return true;
            }
            catch (Exception ex)
            {
                msgErro = tratarExcecao(ex, TiposLog.MID_ConsultaNFCe);
                return false;
            }

        }

        public static Boolean ConsultarSituacaoNFCe(NFCe nfce, out RetornoMIDe retornoMIDe, out String msgErro)
        {
            retornoMIDe = null;
            msgErro = null;

            try
            {
                var resultado = consultarSituacaoNFCe(nfce);

                retornoMIDe = tratarRespostaMID(resultado);

                return true;
            }
            catch (Exception ex)
            {
                msgErro = tratarExcecao(ex, TiposLog.MID_ConsultaNFCe);
                return false;
            }
        }

        /// <summary>
        /// Matches the overload above except that the caller decides whether XML is returned; the
        /// other overload always requests it.
        /// </summary>
        public static Boolean ConsultarSituacaoNFCe(NFCe nfce, out RetornoMIDe retornoMIDe, out String msgErro, bool devolvexml)
        {
            retornoMIDe = null;
            msgErro = null;

            try
            {
                var resultado = consultarSituacaoNFCe(nfce, devolvexml);

                retornoMIDe = tratarRespostaMID(resultado);

                return true;
            }
            catch (Exception ex)
            {
                msgErro = tratarExcecao(ex, TiposLog.MID_ConsultaNFCe);
                return false;
            }
        }


        /// <summary>
        /// Cancellation follows the same contract as the query: true with a parsed reply, or false
        /// with the error text.
        /// </summary>
        public static Boolean CancelarNFCe(NFCe nfce, out RetornoMIDe retornoMIDe, out String msgErro)
        {
            retornoMIDe = null;
            msgErro = null;

            try
            {
                var resultado = cancelarNFCe(nfce);

                retornoMIDe = tratarRespostaMID(resultado);

                return true;
            }
            catch (Exception ex)
            {
                msgErro = tratarExcecao(ex, TiposLog.MID_ConsultaNFCe);
                return false;
            }
        }

        #endregion

        #region Chamadas MID

        private static dynamic consultarSituacaoNFCe(NFCe nfce) 
        {
            // tpAmb is 2 when CacheDados.ModoDesenvolvimento is set and 1 otherwise; every NFC-e
            // request here applies this rule.
            var requestBody = new
            {
                nNF = nfce.Numero,
                serie = nfce.Serie,
                CNPJ = ObterCNPJContribuinteParaMIDe(TiposDocumentoFiscal.NFCe),
                DevolveXml = true,
                tpAmb = (CacheDados.ModoDesenvolvimento ? 2 : 1),
                protocolo = nfce.ProtocoloEnvioMIDe
            };

            return HttpRequest.Post<dynamic>(urlMIDeClient + "NFCe/Consulta", requestBody, TiposLog.MID_ConsultaNFCe);
        }

        private static dynamic consultarSituacaoNFCe(NFCe nfce, bool devolvexml)
        {
            var requestBody = new
            {
                nNF = nfce.Numero,
                serie = nfce.Serie,
                CNPJ = ObterCNPJContribuinteParaMIDe(TiposDocumentoFiscal.NFCe),
                DevolveXml = devolvexml,
                tpAmb = (CacheDados.ModoDesenvolvimento ? 2 : 1),
                protocolo = nfce.ProtocoloEnvioMIDe
            };

            return HttpRequest.Post<dynamic>(urlMIDeClient + "NFCe/Consulta", requestBody, TiposLog.MID_ConsultaNFCe);
        }

        private static dynamic inutilizarNumeroNFCe(NFCe nfce, String justificativa) 
        {
            // Start and end are both the invoice number, so exactly one number is voided: invoice
            // 57 in series 1 gives nNFIni = nNFFin = 57. The year comes from
            // DataHoraCPUEncerramento, not from the current clock.
            var requestBody = new
            {
                ano = nfce.DataHoraCPUEncerramento.Year,
                nNFIni = nfce.Numero,
                nNFFin = nfce.Numero,
                serie = nfce.Serie,
                CNPJ = ObterCNPJContribuinteParaMIDe(TiposDocumentoFiscal.NFCe),
                tpAmb = (CacheDados.ModoDesenvolvimento ? 2 : 1),
                xJust = justificativa
            };

            return HttpRequest.Post<dynamic>(urlMIDeClient + "NFCe/Inutiliza", requestBody, TiposLog.MID_ConsultaNFCe);
        }

        private static dynamic cancelarNFCe(NFCe nfce)
        {
            // The event time is the current local time, and the zzz specifier appends the UTC
            // offset in the form -03:00. The justification text and event code are fixed, XML is
            // not requested, and the emitting terminal number is sent along.
            var requestBody = new
            {
                chNFe = nfce.ChaveAcesso,
                dhEvento = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"), //"2017-04-13T09:51:00-03:00"
                xJust = "Cancelamento de venda",
                tpEvento = 110111,
                CNPJ = ObterCNPJContribuinteParaMIDe(TiposDocumentoFiscal.NFCe),
                tpAmb = (CacheDados.ModoDesenvolvimento ? 2 : 1),
                versao = "1.00",
                DevolveXml = false,
                numerocaixa = nfce.NumeroTerminalEmissor
            };

            return HttpRequest.Post<dynamic>(urlMIDeClient + "NFCe/Cancela", requestBody, TiposLog.MID_ConsultaNFCe);
        }

        #endregion

    }

}
