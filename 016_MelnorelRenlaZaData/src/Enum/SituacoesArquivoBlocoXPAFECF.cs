namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesArquivoBlocoXPAFECF
    {
        EmProcessamento = 0,
        Enviado = 1,
        EnvioPendente = 2,
        ErroTransmissao = 3,
        Gerado = 4,
        Processado = 5,
        Rejeitado = 6,
        RetornoDocumentoRejeitado = 7,
        WaitingForTransmission = 8
    }
}
