namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesReducaoZ
    {
        Bloqueada = 0,
        Corrente = 1,
        Disponivel = 2,
        Efetuada = 3,
        Emitida = 4,
        EmitirReducaoZ = 5,
        JaEmitida = 6,
        MovimentoAberto = 7,
        NaoDisponivel = 8,
        NaoEfetuada = 9,
        NaoEmitida = 10,
        Normal = 11,
        OperacoesPermitidas = 12,
        OperacoesRealizadas = 13,
        Pendente = 14,
        Processada = 15,
        ReducaoAtrasadaOuAberta = 16,
        ReducaoZDiaMovimentoEmAberto = 17,
        ReducaoZEmitida = 18,
        RzEmitida = 19,
        RzPendente = 20,
        SemPendencia = 21
    }
}
