/*
 * Message button pressed: CANCELAR is 0, and the first and second buttons are 1 and 2.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum VALOR_BOTOES_MENSAGENS
    {
        CANCELAR = 0,
        PRIMEIRO_BOTAO = 1,
        SEGUNDO_BOTAO = 2
    }
}
