namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoPerfil
    {
        Bico = 0,
        Combustivel = 1,
        Generico = 2
    }
}
