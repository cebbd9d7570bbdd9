/*
 * Profile kinds: Generico is 1, Combustivel is 2 and Bico is 3; 0 has no name.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoPerfil
    {
        Bico = 3,
        Combustivel = 2,
        Generico = 1
    }
}
