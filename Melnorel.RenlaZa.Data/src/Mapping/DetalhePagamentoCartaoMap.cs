/*
 * Maps the card and electronic payment details of a Pagamento to DETALHE_PGTO_CARTAO. Each row
 * holds transaction identifiers, installments and withdrawal amount, MFE and QR fields, and the
 * receipt texts. It also references the payment, the card, an optional TEF pre-sale and the card
 * machine. An Id of 0 marks a new row, which takes its key from the GEN_DETALHE_PGTO_CARTAO_ID
 * sequence.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DetalhePagamentoCartaoMap : ClassMap<DetalhePagamentoCartao>
    {

        public DetalhePagamentoCartaoMap()
        {
            Table("DETALHE_PGTO_CARTAO");

            Id(x => x.Id, "DETALHE_PGTO_CARTAO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_DETALHE_PGTO_CARTAO_ID");

            // When the schema is generated from this map, BIN_CARTAO gets the IDX_BIN_CARTAO
            // index, so queries that filter on BinCartao can use it.
            Map(x => x.BinCartao, "BIN_CARTAO").Index("IDX_BIN_CARTAO");

            // COD_AUTORIZACAO allows 140 characters, which is much wider than the separate
            // 64-character AUTHORIZATION_CODE column further down.
            Map(x => x.CodigoAutorizacao, "COD_AUTORIZACAO").Length(140);

            Map(x => x.CodigoBandeira, "COD_BANDEIRA");

            Map(x => x.CodigoRede, "COD_REDE");

            Map(x => x.CondicaoPagamentoTEFNumerica, "COND_PAGTO");

            Map(x => x.NSUHost, "NSU_HOST").Length(64);

            Map(x => x.NSUSistemaTEF, "NSU_SITEF").Length(64);

            Map(x => x.ValorSaque, "VALOR_SAQUE");

            Map(x => x.TipoPagamentoTEFNumerico, "TIPO_PGTO");

            Map(x => x.TipoTEFNumerico, "TIPO_TEF");

            Map(x => x.NumeroParcelas, "NUMERO_PARCELAS");

            Map(x => x.NomeCartao, "NOME_CARTAO").Length(20);

            Map(x => x.NomeRede, "NOME_REDE").Length(20);

            // StringClob with length 1073741823 (2^30 - 1) maps the receipt text to a large text
            // column instead of a bounded string, and both receipt copies below use the same
            // setting.
            Map(x => x.TextoComprovanteTEF, "TEXTO_COMPROV_TEF").CustomType("StringClob").Length(1073741823);

            Map(x => x.GerenciadorId, "GERENCIADOR_ID");

            Map(x => x.DataHoraTransacao, "DAT_HORA_TRANS");

            Map(x => x.TransacaoTEFDesfeita, "TRANS_TEF_DESFEITA");

            Map(x => x.CartaoDefinitivoIdentificado, "CARTAO_IDENTIFICADO");

            Map(x => x.DadosParaConfirmacao, "DADOS_CONFIRMACAO").Length(100);

            Map(x => x.FuncaoEspecificaTEFNumerica, "FUNCAO_TEF");
            
            Map(x => x.NomePortadorCartao, "NOME_PORTADOR_CARTAO").Length(40);
            
            Map(x => x.ValidadeCartao, "VALIDADE_CARTAO").Length(4);

            // The column holds only four characters, so at most the last four card digits can be
            // stored here.
            Map(x => x.UltimosQuatroDigitosCartao, "ULTIMOS_QUATRO_DIGITOS_CARTAO").Length(4);

            Map(x => x.TipoBandeiraMFE, "TIPO_BANDEIRA_MFE").Length(30);

             // Length 14 fits a CNPJ written as digits only, with no punctuation.
             Map(x => x.CNPJRedeAdquirente, "CNPJ_REDE_ADQUIRENTE").Length(14);
           
            Map(x => x.IDReferenciaClientMIDe, "ID_REFERENCIA_CLIENT_MID_E").Length(20);
            
            Map(x => x.IDReferenciaClientMIDe2, "ID_REFERENCIA_CLIENT_MID_E_2").Length(20);

            Map(x => x.IDPagamentoSefazMFE, "ID_PAGAMENTO_SEFAZ_MFE").Length(20);
            
            Map(x => x.IDFilaSefazMFE, "ID_FILA_SEFAZ_MFE").Length(20);
            
            Map(x => x.RespostaFiscalMFE, "RESPOSTA_FISCAL_MFE").Length(20);

            Map(x => x.NumeroTerminal, "NUMERO_TERMINAL");

            // This column holds the date and time of the next MFE reconciliation attempt, so code
            // that retries reconciliation reads and updates it on this row.
            Map(x => x.DataHoraProximaTentativaConciliacaoMFE, "DH_PROXIMA_TENTATIVA_CONC_MFE");

            Map(x => x.Comprovante1Via, "COMPROVANTE_1VIA").CustomType("StringClob").Length(1073741823);

            Map(x => x.Comprovante2Via, "COMPROVANTE_2VIA").CustomType("StringClob").Length(1073741823);

            Map(x => x.Placa, "PLACA").Length(20);

            Map(x => x.TransactionId, "TRANSACTION_ID").Length(64);

            Map(x => x.AuthorizationCode, "AUTHORIZATION_CODE").Length(64);

            Map(x => x.SituacaoPgtoQRBeltaro, "SITUACAO_PGTO_QRLINX");

            Map(x => x.CodigoAdquirenteTransacao, "COD_ADQUIRENTE_TRANSACAO").Length(64);

            Map(x => x.IdEndToEnd, "ID_END_TO_END").Length(64);
            
            // None of the four references is marked Not.Nullable, so a row can be saved without a
            // card, a pre-sale or a machine. PAGAMENTO_ID is the column that ties the detail to
            // its payment.
            References(x => x.Pagamento, "PAGAMENTO_ID").ForeignKey("FK_DETALHE_CARTAO_PGTO");

            References(x => x.Cartao, "CARTAO_ID").ForeignKey("FK_DETALHE_CARTAO_CARTAO");

            References(d => d.PreVendaTEF, "PRE_VENDA_TEF_ID").ForeignKey("FK_DETALHE_CARTAO_PRE_VENDA_TEF");

            References(d => d.MaquinaCartao, "MAQUINA_CARTAO_ID").ForeignKey("FK_DETALHE_CARTAO_MAQ_CARTAO");

        }

    }
}
