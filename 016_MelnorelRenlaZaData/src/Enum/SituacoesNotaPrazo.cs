namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesNotaPrazo
    {
        Aberta = 0,
        Baixada = 1,
        Cancelada = 2,
        Cancelado_Abatido = 3,
        EmAberto = 4,
        Excluida = 5,
        Liberada = 6,
        Liquidada = 7,
        Paga = 8,
        Pendente = 9,
        Quitado = 10,
        RECEBIDA = 11
    }
}
