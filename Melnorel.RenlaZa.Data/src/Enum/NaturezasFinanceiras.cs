/*
 * Lists seven financial natures, 0 to 6. Credito is 0, so it is the default.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum NaturezasFinanceiras
    {
        Credito = 0,
        Debito = 1,
        CARTACREDITO = 2,
        Moeda = 3,
        Troco = 4,
        Entrada = 5,
        Saida = 6
    }
}
