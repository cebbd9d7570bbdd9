namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposRegistroManutencaoBico
    {
        APENAS_PENDENCIA = 0,
        Bloqueio = 1,
        COMPLETO = 2,
        Manutencao = 3,
        OutraManutencao = 4,
        SugestaoRestricaoFiscal = 5,
        VALOR_INCOMPLETO = 6
    }
}
