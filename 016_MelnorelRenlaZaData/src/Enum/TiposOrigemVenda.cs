namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposOrigemVenda
    {
        Autoatendimento = 0,
        Automacao = 1,
        Automatica = 2,
        ECF = 3,
        EmitidaRenlaZa = 4,
        LivreComercio = 5,
        PDV = 6,
        Pedido = 7,
        PedidoAguardandoFinalizacao = 8,
        PontoDeVenda3G = 9,
        PreConta = 10,
        PreContaExterna = 11,
        Prescricao = 12,
        PreVenda = 13,
        PreVendaTEF = 14,
        RPS = 15,
        TEF = 16,
        TotalBalanca = 17,
        TotemAutoAtendimento = 18
    }
}
