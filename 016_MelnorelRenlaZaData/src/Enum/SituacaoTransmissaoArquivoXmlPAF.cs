namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacaoTransmissaoArquivoXmlPAF
    {
        ArquivoXMLPendente = 0,
        ArquivoXMLTransmitido = 1,
        NaoTransmitido = 2,
        Pendente = 3,
        Transmitido = 4,
        WaitingForTransmission = 5
    }
}
