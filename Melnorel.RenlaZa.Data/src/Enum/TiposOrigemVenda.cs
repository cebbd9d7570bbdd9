/*
 * Sale origin. PDV, Automacao and EmitidaRenlaZa equal Automatica (2); PedidoAguardandoFinalizacao
 * and TotemAutoAtendimento equal Autoatendimento (0); Prescricao equals Pedido (7); TEF equals
 * PreVendaTEF (14). The numbers 1, 4, 6, 8, 12 and 16 have no name.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposOrigemVenda
    {
        Autoatendimento = 0,
        Automacao = Automatica,
        Automatica = 2,
        ECF = 3,
        EmitidaRenlaZa = Automatica,
        LivreComercio = 5,
        PDV = Automatica,
        Pedido = 7,
        PedidoAguardandoFinalizacao = Autoatendimento,
        PontoDeVenda3G = 9,
        PreConta = 10,
        PreContaExterna = 11,
        Prescricao = Pedido,
        PreVenda = 13,
        PreVendaTEF = 14,
        RPS = 15,
        TEF = PreVendaTEF,
        TotalBalanca = 17,
        TotemAutoAtendimento = Autoatendimento
    }
}
