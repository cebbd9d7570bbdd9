namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposControleAlteracaoDados
    {
        Exclusao = 0,
        Inclusao = 1,
        Insercao = 2
    }
}
