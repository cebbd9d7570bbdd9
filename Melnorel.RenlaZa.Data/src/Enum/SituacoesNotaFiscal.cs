/*
 * State of a model 1/NF-e invoice (NF_MODELO1.SITUACAO); the spellings of one state in the
 * versions of the replication, the NF-e issue and the screens share its number (open, settled,
 * deleted, issued, denied, cancelled).
 */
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
        Contabilizada = Quitada,
        Deletada = Excluida,
        Denegada = 9,
        EmAberto = Aberta,
        Emitida = 11,
        Excluida = 12,
        Inutilizada = 13,
        InutilizadaHeadOffice = 14,
        Negada = Denegada,
        NFeCancelada = Cancelada,
        Normal = Aberta,
        Paga = Quitada,
        Quitada = 19,
        Regular = 20,
        SalvaPermitePosteriorEmissao = 21,
        SalvaSemEmissao = 22,
        Transmitida = 23,
        Valida = Emitida
    }
}
