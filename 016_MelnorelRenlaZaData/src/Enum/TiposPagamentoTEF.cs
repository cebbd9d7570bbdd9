namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposPagamentoTEF
    {
        Nenhum = 0,
        AVista = 1,
        AVistaOuPreDatado = 2,
        Cartao = 3,
        CartaoCredito = 4,
        CartaoDebito = 5,
        Cheque = 6,
        ChequeCPF = 7,
        Credito = 8,
        CreditoADebito = 9,
        CREDITO_A_VISTA = 10,
        CREDITO_PARCELADO = 11,
        Debito = 12,
        Desconhecido = 13,
        NaoIdentificado = 14,
        NaoUsadoTEF = 15,
        Outro = 16,
        Outros = 17,
        OutrosTipos = 18,
        Padrao = 19,
        Parcelado = 20,
        SaqueCredito = 21,
        TEF = 22,
        tpCREDIT_CARD_PAYMENT = 23,
        tpDEBIT_CARD_PAYMENT = 24,
        TransacaoCredito = 25,
        TransacaoDebito = 26
    }
}
