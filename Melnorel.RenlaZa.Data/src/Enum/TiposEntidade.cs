namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposEntidade
    {
        // The person's class (CLASSE), as ClassesPessoa numbers it.
        Cliente = 1,
        Conveniado = 4
    }
}
