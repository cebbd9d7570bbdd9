/*
 * Alignment values; DireitaCentro, at 0, is also the enum's default value.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum Alinhamentos
    {
        DireitaCentro = 0
    }
}
