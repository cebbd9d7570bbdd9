/*
 * Numbers five sections 0 to 4, and Empresa is the default.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SecaoRegistro
    {
        Empresa = 0,
        Geral = 1,
        Ignorada = 2,
        Impressoras = 3,
        SoftwareHouse = 4
    }
}
