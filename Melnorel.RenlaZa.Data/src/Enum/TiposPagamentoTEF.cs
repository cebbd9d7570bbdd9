/*
 * Kind of a card payment (DetalhePagamentoCartao.TipoPagamentoTEF): the card identification, the
 * shift closing, the fiscal documents and the queue publisher tell only credit, debit and the rest
 * (wallets, vouchers, unknown), while each TEF reader (CliSiTef, D-TEF, TEF discado, Auttar, POS
 * Wi-Fi, SmartPOS, QR Beltaro, iFood) writes its own names for them. The names of one kind share its
 * number; Nenhum is a payment without TEF data.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposPagamentoTEF
    {
        Nenhum = 0,
        AVista = Desconhecido,
        AVistaOuPreDatado = Credito,
        Cartao = Credito,
        CartaoCredito = Credito,
        CartaoDebito = Debito,
        Cheque = Desconhecido,
        ChequeCPF = Debito,
        Credito = 8,
        CreditoADebito = Desconhecido,
        CREDITO_A_VISTA = Credito,
        CREDITO_PARCELADO = Credito,
        Debito = 12,
        Desconhecido = 13,
        NaoIdentificado = Desconhecido,
        NaoUsadoTEF = Nenhum,
        Outro = Desconhecido,
        Outros = Desconhecido,
        OutrosTipos = Desconhecido,
        Padrao = Desconhecido,
        Parcelado = Credito,
        SaqueCredito = Desconhecido,
        TEF = Debito,
        tpCREDIT_CARD_PAYMENT = Credito,
        tpDEBIT_CARD_PAYMENT = Debito,
        TransacaoCredito = Credito,
        TransacaoDebito = Debito
    }
}
