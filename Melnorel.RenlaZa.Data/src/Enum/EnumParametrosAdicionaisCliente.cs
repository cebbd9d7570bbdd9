/*
 * Additional client parameters; the only member is Cliente_Tipo_Faturamento, 1, and 0 names
 * nothing.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum EnumParametrosAdicionaisCliente
    {
        Cliente_Tipo_Faturamento = 1
    }
}
