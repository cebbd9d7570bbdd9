/*
 * State of a Bloco X file (ARQ_BLOCO_X_PAF.SITUACAO): generated and waiting to be sent, sent and being
 * processed, processed, rejected, transmission error; the spellings of one state share its number.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesArquivoBlocoXPAFECF
    {
        EmProcessamento = Enviado,
        Enviado = 1,
        EnvioPendente = 2,
        ErroTransmissao = 3,
        Gerado = EnvioPendente,
        Processado = 5,
        Rejeitado = 6,
        RetornoDocumentoRejeitado = Rejeitado,
        WaitingForTransmission = EnvioPendente
    }
}
