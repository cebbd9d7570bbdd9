/*
 * Terminal states with explicit values 0 to 3, starting with Disponivel.
 */
namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public enum StatusTerminal
    {
        Disponivel = 0,
        Ocupado = 1,
        Desconectado = 2,
        NaoInicializado = 3
    }
}
