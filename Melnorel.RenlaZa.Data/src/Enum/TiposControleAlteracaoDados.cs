namespace Melnorel.RenlaZa.Data.Enum
{
    // DAO records inclusions as Inclusao, Fiscal tests them as Insercao: one value.
    public enum TiposControleAlteracaoDados
    {
        Exclusao = 0,
        Inclusao = 1,
        Insercao = Inclusao
    }
}
