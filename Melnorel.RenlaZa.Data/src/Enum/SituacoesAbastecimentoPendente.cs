/*
 * Uses three values: AguardandoAbertura 0, Trancado 1 and Consumido 2. Every other name aliases
 * one of them (Reservado and EmPAA are 1, Vendido and Encerrado are 2), so an unset value is
 * AguardandoAbertura, a switch takes one name per value, and ToString may print any alias.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesAbastecimentoPendente
    {
        Aberto = AguardandoAbertura,
        ADESCARREGAR = AguardandoAbertura,
        Aguardando = AguardandoAbertura,
        AguardandoAbertura = 0,
        AguardandoBaixa = AguardandoAbertura,
        BaixadoOuRetirado = Consumido,
        Consumido = 2,
        Efetivado = Consumido,
        EmPAA = Trancado,
        Encerrado = Consumido,
        ExclusivoTerminal = Trancado,
        Finalizado = Consumido,
        Liberado = AguardandoAbertura,
        Livre = AguardandoAbertura,
        NaoSelecionado = AguardandoAbertura,
        Normal = AguardandoAbertura,
        Pendente = AguardandoAbertura,
        PendenteEmVenda = Trancado,
        PendenteVenda = AguardandoAbertura,
        Reservado = Trancado,
        ReservadoParaVenda = Trancado,
        Selecionado = Trancado,
        Trancado = 1,
        Utilizado = Consumido,
        Valido = AguardandoAbertura,
        VendaRegistrada = Consumido,
        Vendido = Consumido,
        EfetivadoEmVenda = Consumido
    }
}
