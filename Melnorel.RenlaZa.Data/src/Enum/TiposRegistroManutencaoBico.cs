/*
 * SugestaoRestricaoFiscal is APENAS_PENDENCIA (0), Manutencao and OutraManutencao are COMPLETO
 * (2), and Bloqueio is VALOR_INCOMPLETO (6).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposRegistroManutencaoBico
    {
        APENAS_PENDENCIA = 0,
        Bloqueio = VALOR_INCOMPLETO,
        COMPLETO = 2,
        Manutencao = COMPLETO,
        OutraManutencao = COMPLETO,
        SugestaoRestricaoFiscal = APENAS_PENDENCIA,
        VALOR_INCOMPLETO = 6
    }
}
