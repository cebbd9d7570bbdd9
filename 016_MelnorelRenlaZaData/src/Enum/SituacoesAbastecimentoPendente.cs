namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesAbastecimentoPendente
    {
        Aberto = 0,
        ADESCARREGAR = 1,
        Aguardando = 2,
        AguardandoAbertura = 3,
        AguardandoBaixa = 4,
        BaixadoOuRetirado = 5,
        Consumido = 6,
        Efetivado = 7,
        EmPAA = 8,
        Encerrado = 9,
        ExclusivoTerminal = 10,
        Finalizado = 11,
        Liberado = 12,
        Livre = 13,
        NaoSelecionado = 14,
        Normal = 15,
        Pendente = 16,
        PendenteEmVenda = 17,
        PendenteVenda = 18,
        Reservado = 19,
        ReservadoParaVenda = 20,
        Selecionado = 21,
        Trancado = 22,
        Utilizado = 23,
        Valido = 24,
        VendaRegistrada = 25,
        Vendido = 26,
        EfetivadoEmVenda = 27
    }
}
