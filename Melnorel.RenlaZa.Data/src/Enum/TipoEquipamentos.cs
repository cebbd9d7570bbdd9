/*
 * Equipment kinds with a single member, ECFIF, at 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoEquipamentos
    {
        ECFIF = 0
    }
}
