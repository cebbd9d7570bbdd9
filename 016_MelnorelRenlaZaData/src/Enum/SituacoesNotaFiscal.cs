namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesNotaFiscal
    {
        Aberta = 0,
        Autorizada = 1,
        Cancelada = 2,
        CanceladaForaPrazo = 3,
        CanceladaIPI = 4,
        CanceladaSemUsoPosterior = 5,
        Concluida = 6,
        Contabilizada = 7,
        Deletada = 8,
        Denegada = 9,
        EmAberto = 10,
        Emitida = 11,
        Excluida = 12,
        Inutilizada = 13,
        InutilizadaHeadOffice = 14,
        Negada = 15,
        NFeCancelada = 16,
        Normal = 17,
        Paga = 18,
        Quitada = 19,
        Regular = 20,
        SalvaPermitePosteriorEmissao = 21,
        SalvaSemEmissao = 22,
        Transmitida = 23,
        Valida = 24
    }
}
