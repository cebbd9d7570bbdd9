namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesProcessamentoRPS
    {
        AguardandoProcessamento = 0,
        AguardandoRetornoNFSe = 1,
        AguardandoTransmissao = 2,
        Cancelada = 3,
        EmProcessamentoPelaPrefeitura = 4,
        Erro = 5,
        NaoEmitido = 6,
        NaoProcessado = 7,
        NFSeGerada = 8,
        Processado = 9,
        Registrado = 10,
        RegistradoComErros = 11,
        Rejeitado = 12
    }
}
