/*
 * Uses six values: Livre 0, ConsumoAberto 1, EmEdicaoNoPDA 2, EmProcessoBaixaNoPDV 3, Iniciada 4
 * and Processando 5. Every other name aliases one of the first four (Vazia and OK are 0,
 * sfcOcupada and EmUso 1, Editando 2, Baixando 3), so an unset value reads as Livre and a switch
 * may list one name per value.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesFichaPreConta
    {
        Aberta = ConsumoAberto,
        AbertaComPreConta = ConsumoAberto,
        Aberta_Disponivel = Livre,
        Aberta_Em_Edicao = EmEdicaoNoPDA,
        Aberta_Selecionada = ConsumoAberto,
        Ativa = ConsumoAberto,
        BaixadaTemporariamente = EmProcessoBaixaNoPDV,
        Baixando = EmProcessoBaixaNoPDV,
        Cadastrada = Livre,
        ConsumoAberto = 1,
        Disponivel = Livre,
        Editando = EmEdicaoNoPDA,
        EditandoPDV = EmEdicaoNoPDA,
        Efetivada = EmProcessoBaixaNoPDV,
        EmAberto = ConsumoAberto,
        EmAndamento = EmProcessoBaixaNoPDV,
        EMBAIXAPDV = EmProcessoBaixaNoPDV,
        EmEdicaoNoPDA = 2,
        EMEDICAOPDA = EmEdicaoNoPDA,
        EmProcessoBaixaNoPDV = 3,
        EmUso = ConsumoAberto,
        FECHADA_COM_PRE_CONTA = ConsumoAberto,
        Finalizando = EmProcessoBaixaNoPDV,
        Iniciada = 4,
        Liberada = ConsumoAberto,
        Livre = 0,
        OK = Livre,
        sfcOcupada = ConsumoAberto,
        Vazia = Livre,
        Normal = ConsumoAberto,
        Processando = 5
    }
}
