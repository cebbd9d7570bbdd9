/*
 * Whether a saved PAF-ECF XML file was transmitted; the spellings of pending and of transmitted
 * share one number each.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacaoTransmissaoArquivoXmlPAF
    {
        ArquivoXMLPendente = Pendente,
        ArquivoXMLTransmitido = Transmitido,
        NaoTransmitido = Pendente,
        Pendente = 3,
        Transmitido = 4,
        WaitingForTransmission = Pendente
    }
}
