/*
 * CodigoInterno of dial-up TEF managers (GerenciadorTEFDiscado), the codes TEFDiscado.Funcoes
 * tests: Ticket Car 6, the manager that keeps earlier pending transactions (Convenios SO31) 15 and
 * the one without a sales summary (Sem Parar) 10. CarSiTef is the manager whose use is restricted
 * to one item paid in full, named Repetidor in TEFDiscado.CodigoGerenciadorCliTEF (19).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum GerenciadoresTEFDiscado
    {
        CarSiTef = 19,
        ConveniosSO31 = 15,
        SEMPARAR = 10,
        TicketCar = 6
    }
}
