/*
 * Till status. Aberto and EmAndamento are 0; Finalizado, Terminado and TurnoFechado equal Fechado
 * (1).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposStatusCaixa
    {
        Aberto = 0,
        EmAndamento = Aberto,
        Fechado = 1,
        Finalizado = Fechado,
        Terminado = Fechado,
        TurnoFechado = Fechado
    }
}
