/*
 * Entrada equals EntradaNaPrateleira (1). The default 0 has no name.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposOperacaoTransferenciaLocalEstoque
    {
        Entrada = EntradaNaPrateleira,
        EntradaNaPrateleira = 1,
        SaidaDaPrateleira = 2
    }
}
