/*
 * Stores the details of one QR or wallet payment taken on a smart POS: identifiers,
 * authorisations, merchant and terminal codes, payer document, amount and receipts. It also links
 * the payment to the sale, payment, card detail and card. There is no Equals override, so records
 * compare by reference.
 */
using System;

namespace Melnorel.RenlaZa.Data
{
    public class DetalhePgtoQrlinxSmartPos
    {
        public virtual Int32 Id { get; set; }
        public virtual String PosId { get; set; }
        public virtual String PaymentId { get; set; }
        public virtual DateTime DataHora { get; set; }
        public virtual String FormaPagamento { get; set; }
        public virtual String WalletAuth { get; set; }
        public virtual String Auth { get; set; }
        public virtual String CodigoTerminal { get; set; }
        public virtual String CodigoEstabelecimento { get; set; }
        public virtual String Doc { get; set; }
        public virtual String Cpf { get; set; }
        public virtual String Modalidade { get; set; }
        public virtual Double Valor { get; set; }
        public virtual String EndToEndId { get; set; }
        public virtual Venda Venda { get; set; }
        public virtual Pagamento Pagamento { get; set; }
        public virtual DetalhePagamentoCartao DetalhePgtoCartao { get; set; }
        public virtual Cartao Cartao { get; set; }
        public virtual String TipoPagamentoTef { get; set; }
        public virtual String ComprovanteVenda { get; set; }
        public virtual String ComprovanteCancelamento { get; set; }
        public virtual Int32 NumeroTerminal { get; set; }
        /// <summary>
        /// Situacao, StatusImpressao and FuncaoTefUsadaNumerica are plain Int32 values with no enum
        /// conversion here.
        /// </summary>
        public virtual Int32 Situacao { get; set; }
        public virtual Int32 StatusImpressao { get; set; }
        public virtual Int32 FuncaoTefUsadaNumerica { get; set; }
    }
}
