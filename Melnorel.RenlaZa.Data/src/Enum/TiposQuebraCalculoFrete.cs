/*
 * Freight calculation break: Kilos 0 (the default) or Quebra 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposQuebraCalculoFrete
    {
        Kilos = 0,
        Quebra = 1
    }
}
