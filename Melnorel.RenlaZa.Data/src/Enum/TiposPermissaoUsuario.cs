/*
 * User permission level: Supervisor 2, Responsavel 3. The numbers 0 and 1 have no name.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposPermissaoUsuario
    {
        Responsavel = 3,
        Supervisor = 2
    }
}
