/*
 * Both names share 0: Valor is another name for Moeda.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoSangria
    {
        Moeda = 0,
        Valor = Moeda
    }
}
