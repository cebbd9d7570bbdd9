namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoOperacaoCorrespondenteBancario
    {
        Nenhuma = 0,
        Cancelamento = 1,
        ConsultaBoleto = 2,
        ConsultaPagamento = 3,
        CreditoDebitoEmConta = 4,
        Debito = 5,
        Estorno = 6,
        None = 7,
        Pagamento = 8,
        PagamentoBoleto = 9,
        RECEBIMENTO = 10,
        Receita = 11,
        Saque = 12,
        TransacaoCartao = 13
    }
}
