/*
 * Company kind: FILIAL 0 (the default), MATRIZ 1, UNICA 2.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposEmpresa
    {
        FILIAL = 0,
        MATRIZ = 1,
        UNICA = 2
    }
}
