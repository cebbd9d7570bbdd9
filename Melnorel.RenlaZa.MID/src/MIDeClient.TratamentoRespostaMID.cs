/*
 * Turns a dynamic authorization reply into a RetornoMIDe and, as a side effect, overwrites two
 * static class-wide flags for central contingency and required customer identification, so each
 * handled reply replaces the previous values.
 */
using Melnorel.RenlaZa.Data;
using System;
using System.Dynamic;

namespace Melnorel.RenlaZa.MID
{
    /// <summary>
    /// Métodos de comunicação com MID 
    /// </summary>
    public static partial class MIDeClient
    {
        #region TRATA RESPOSTAS SEFAZ AUTORIZADOR/CANCELAR

        /// <summary>
        /// Trata, interpreta e armazena as respostas das solicitações enviadas para o SEFAZ
        /// </summary>
        /// <param name="responseMIDe">Resposta obitida do serviço web do MIDe</param>
        private static RetornoMIDe tratarRespostaMID(dynamic responseMIDe)
        {
            // The members of responseMIDe are resolved at runtime, so a missing or mistyped member
            // fails only when this runs.
            RetornoMIDe retornoMIDe = new RetornoMIDe();
            retornoMIDe.chNFe = responseMIDe.chNFe;
            retornoMIDe.cStat = responseMIDe.cStat;
            // A null timestamp becomes DateTime.MinValue, which callers can treat as no return
            // time.
            retornoMIDe.dhRetorno = (responseMIDe.dhRetorno != null) ? responseMIDe.dhRetorno : DateTime.MinValue;
            retornoMIDe.nProt = responseMIDe.nProt;
            retornoMIDe.xMotivo = responseMIDe.xMotivo;
            // The cast binds the descompactar call to its string parameter, so the compressed
            // payload must be a string at runtime.
            retornoMIDe.Xml = descompactar((string)responseMIDe.XmlCompactado);

            //verificar se faz parte da contingência da Central
            midCentralContingencia = (responseMIDe != null && responseMIDe.Central_Contingencia != null) ? responseMIDe.Central_Contingencia : false;
            //verificar se exige identificação do consumidor para emissão NFC-e na contingência
            ufExigeIdentificacaoConsumidorEmissaoNFCeContingencia = (responseMIDe != null && responseMIDe.ExigeIdentificacaoDestinatarioContingencia != null) ? responseMIDe.ExigeIdentificacaoDestinatarioContingencia : false;

            // The contingency flags have already been updated by this point.
            return retornoMIDe;
        }
        #endregion
    }
}
