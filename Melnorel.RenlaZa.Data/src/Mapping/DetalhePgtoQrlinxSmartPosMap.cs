/*
 * Maps DetalhePgtoQrlinxSmartPos to DETALHE_PGTO_QRLINX_SMARTPOS. Each row holds one QR or
 * smart-POS payment: its ids, authorizations, terminal and establishment codes, payer document,
 * amount, status and TEF function, the sale and cancellation receipts, and links to the card and
 * sale.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DetalhePgtoQrlinxSmartPosMap : ClassMap<DetalhePgtoQrlinxSmartPos>
    {
        public DetalhePgtoQrlinxSmartPosMap()
        {

            Table("DETALHE_PGTO_QRLINX_SMARTPOS");

            // The sequence name does not follow the table name, so it must match the generator
            // exactly as it exists in the database.
            Id(x => x.Id, "DETALHE_PGTO_QRLINX_SMARTPOS_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_DETALHE_PGTO_QRLINX_SMART");

            Map(x => x.PosId, "POS_ID").Length(64);
            Map(x => x.PaymentId, "PAYMENT_ID").Length(64);
            Map(x => x.DataHora, "DATA_HORA");
            Map(x => x.FormaPagamento, "FORMA_PAGAMENTO").Length(10);
            Map(x => x.WalletAuth, "WALLET_AUTH").Length(64);
            Map(x => x.Auth, "AUTH").Length(140);
            Map(x => x.CodigoTerminal, "CODIGO_TERMINAL").Length(16);
            // CODIGO_ESTABELECIMENTO and CPF are sized at 14 characters, room for a CNPJ's 14
            // digits or a CPF's 11.
            Map(x => x.CodigoEstabelecimento, "CODIGO_ESTABELECIMENTO").Length(14);
            Map(x => x.Doc, "DOC").Length(64);
            Map(x => x.Cpf, "CPF").Length(14);
            Map(x => x.Modalidade, "MODALIDADE").Length(16);
            Map(x => x.Valor, "VALOR");
            Map(x => x.EndToEndId, "END_TO_END_ID").Length(64);
            // StringClob stores the receipt as large text. The length of 1073741823 keeps schema
            // generation from declaring a short column that would cut off long receipts.
            Map(x => x.ComprovanteVenda, "COMPROVANTE_VENDA").CustomType("StringClob").Length(1073741823);
            Map(x => x.NumeroTerminal, "NUMERO_TERMINAL");
            Map(x => x.Situacao, "SITUACAO");
            Map(x => x.FuncaoTefUsadaNumerica, "FUNCAO_TEF");
            Map(x => x.ComprovanteCancelamento, "COMPROVANTE_CANCELAMENTO").CustomType("StringClob").Length(1073741823);
            // Card and sale are both many-to-one references, each with its own named foreign key.
            References(x => x.Cartao, "CARTAO_ID").ForeignKey("FK_DETALHE_PGTO_QRLINX_CARTAO");
            References(x => x.Venda, "VENDA_ID").ForeignKey("FK_DETALHE_PGTO_QRLINX_VENDA");
        }
    }
}
