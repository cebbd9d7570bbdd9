namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesFichaPreConta
    {
        Aberta = 0,
        AbertaComPreConta = 1,
        Aberta_Disponivel = 2,
        Aberta_Em_Edicao = 3,
        Aberta_Selecionada = 4,
        Ativa = 5,
        BaixadaTemporariamente = 6,
        Baixando = 7,
        Cadastrada = 8,
        ConsumoAberto = 9,
        Disponivel = 10,
        Editando = 11,
        EditandoPDV = 12,
        Efetivada = 13,
        EmAberto = 14,
        EmAndamento = 15,
        EMBAIXAPDV = 16,
        EmEdicaoNoPDA = 17,
        EMEDICAOPDA = 18,
        EmProcessoBaixaNoPDV = 19,
        EmUso = 20,
        FECHADA_COM_PRE_CONTA = 21,
        Finalizando = 22,
        Iniciada = 23,
        Liberada = 24,
        Livre = 25,
        OK = 26,
        sfcOcupada = 27,
        Vazia = 28,
        Normal = 29,
        Processando = 30
    }
}
