/*
 * Revenue subtype with only Casa at 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposSubtipoReceita
    {
        Casa = 0
    }
}
