/*
 * Two password encryption kinds: Legado is 0, the default, and PFWin is 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoCriptografiaSenha
    {
        Legado = 0,
        PFWin = 1
    }
}
