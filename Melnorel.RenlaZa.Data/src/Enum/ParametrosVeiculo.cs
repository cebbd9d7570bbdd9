/*
 * Holds two parameter ids, 1 and 2, and 0 names nothing.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ParametrosVeiculo
    {
        DataLimiteCreditoNotasPrazo = 1,
        VeiculoAutorizadoUsarCredito = 2
    }
}
