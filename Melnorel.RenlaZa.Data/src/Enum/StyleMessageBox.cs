/*
 * Four message box styles numbered 0 to 3, in alphabetical order.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum StyleMessageBox
    {
        Advertencia = 0,
        Aviso = 1,
        Pergunta = 2,
        Problema = 3
    }
}
