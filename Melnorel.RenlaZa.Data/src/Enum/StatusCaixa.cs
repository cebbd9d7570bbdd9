/*
 * Two till states: Aberto is 0, the default, and Encerrado is 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum StatusCaixa
    {
        Aberto = 0,
        Encerrado = 1
    }
}
