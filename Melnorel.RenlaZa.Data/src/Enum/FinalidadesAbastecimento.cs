/*
 * Fueling record purposes: 0 is ordinary, 1 and 2 are a remaining PAF-ECF balance in progress or
 * concluded, and 3 is a manual entry.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum FinalidadesAbastecimento
    {
        Comum = 0,
        SaldoRemanescentePAFECF_ProcessoEmAndamento = 1,
        SaldoRemanescentePAFECF_ProcessoConcluido = 2,
        AbastecimentoInformadoManualmente = 3,
        Afericao = 4,
        Completa = 5,
        Consumidor = 6,
        FluxoTesteCalibracao = 7,
        Identificada = 8,
        Normal = Comum,
        FechamentoTurno = 10
    }
}
