/*
 * Self-service screen, from MenuPrincipal 0 (the default) to TelaPagamento 5, one number each.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposTelaAutoatendimento
    {
        MenuPrincipal = 0,
        TelaAguardarProgresso = 1,
        TelaApresentarMensagem = 2,
        TelaCapturaCpfNota = 3,
        TelaFinalizacaoPagamento = 4,
        TelaPagamento = 5
    }
}
