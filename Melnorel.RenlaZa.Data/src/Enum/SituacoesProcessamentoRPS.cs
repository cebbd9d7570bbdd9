/*
 * Processing state of an RPS (NFS-e); the spellings of the generated NFS-e, of the RPS waiting to
 * be sent, of the one waiting for the city's answer and of the rejected one share one number each.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesProcessamentoRPS
    {
        AguardandoProcessamento = 0,
        AguardandoRetornoNFSe = AguardandoProcessamento,
        AguardandoTransmissao = NaoEmitido,
        Cancelada = 3,
        EmProcessamentoPelaPrefeitura = 4,
        Erro = 5,
        NaoEmitido = 6,
        NaoProcessado = 7,
        NFSeGerada = EmProcessamentoPelaPrefeitura,
        Processado = EmProcessamentoPelaPrefeitura,
        Registrado = 10,
        RegistradoComErros = 11,
        Rejeitado = Erro
    }
}
