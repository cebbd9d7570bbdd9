/*
 * Holds one parameter id, PrazoDiasCliente = 1, and 0 names nothing.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ParametrosConsumidor
    {
        PrazoDiasCliente = 1
    }
}
