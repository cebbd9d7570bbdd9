/*
 * Banking-correspondent operation of a SiTef transaction, of its pending record (PendenciaTEF) and of
 * a bill payment (PagamentoConta). The pending record is opened as CreditoDebitoEmConta (PagamentoBoleto
 * in the older copy) or None/ConsultaBoleto when it is no such operation, and is then given the type
 * SiTef returns (Pagamento or Estorno); the recovery, the receipt link and the shift closing test the
 * same operations as Nenhuma, Cancelamento, Receita, Debito/RECEBIMENTO and ConsultaPagamento, so the
 * spellings of one operation share its number.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoOperacaoCorrespondenteBancario
    {
        Nenhuma = 0,
        Cancelamento = Estorno,
        ConsultaBoleto = Nenhuma,
        ConsultaPagamento = Pagamento,
        CreditoDebitoEmConta = 4,
        Debito = Pagamento,
        Estorno = 6,
        None = Nenhuma,
        Pagamento = 8,
        PagamentoBoleto = CreditoDebitoEmConta,
        RECEBIMENTO = Pagamento,
        Receita = Pagamento,
        Saque = 12,
        TransacaoCartao = Saque
    }
}
