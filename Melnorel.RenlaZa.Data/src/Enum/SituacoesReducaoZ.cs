/*
 * Z reading state the ECF drivers report and ComunicacaoECF tests: pending (the Z must be issued),
 * issued today, or nothing pending. Each driver's spelling of these shares their number.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesReducaoZ
    {
        Bloqueada = Pendente,
        Corrente = NaoEmitida,
        Disponivel = NaoEmitida,
        Efetuada = Emitida,
        Emitida = 4,
        EmitirReducaoZ = Pendente,
        JaEmitida = Emitida,
        MovimentoAberto = NaoEmitida,
        NaoDisponivel = 8,
        NaoEfetuada = NaoEmitida,
        NaoEmitida = 10,
        Normal = NaoEmitida,
        OperacoesPermitidas = NaoEmitida,
        OperacoesRealizadas = Emitida,
        Pendente = 14,
        Processada = Emitida,
        ReducaoAtrasadaOuAberta = Pendente,
        ReducaoZDiaMovimentoEmAberto = NaoEmitida,
        ReducaoZEmitida = Emitida,
        RzEmitida = Emitida,
        RzPendente = Pendente,
        SemPendencia = NaoEmitida
    }
}
