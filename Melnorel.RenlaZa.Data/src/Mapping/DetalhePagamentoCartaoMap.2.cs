/*
 * Maps DetalhePagamentoCartao to DETALHE_PGTO_CARTAO with keys from GEN_DETALHE_PGTO_CARTAO_ID.
 * Most mappings are plain value columns: codes, NSU strings, counts, names, times, a large text
 * column and many strings with set lengths. Four many-to-one links tie each row to Pagamento,
 * Cartao, PreVendaTEF and MaquinaCartao. None of the columns or links is declared Not.Nullable, so
 * all of them may be left empty.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DetalhePagamentoCartaoMap : ClassMap<DetalhePagamentoCartao>
    {
        public DetalhePagamentoCartaoMap()
        {
            Table("DETALHE_PGTO_CARTAO");
            Id(x => x.Id   , "DETALHE_PGTO_CARTAO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_DETALHE_PGTO_CARTAO_ID");
            // Index names IDX_BIN_CARTAO for schema generation, so queries filtering on BIN_CARTAO
            // can use that index.
            Map(x => x.BinCartao , "BIN_CARTAO"               ).Index("IDX_BIN_CARTAO");
            Map(x => x.CodigoAutorizacao , "COD_AUTORIZACAO"  ).Length(20);
            Map(x => x.CodigoBandeira , "COD_BANDEIRA" );
            Map(x => x.CodigoRede , "COD_REDE"                );
            // The properties named with Numerica or Numerico are mapped to COND_PAGTO, TIPO_PGTO,
            // TIPO_TEF and FUNCAO_TEF directly. The mapping adds no conversion of its own.
            Map(x => x.CondicaoPagamentoTEFNumerica ,"COND_PAGTO"  );
            Map(x => x.NSUHost , "NSU_HOST"                   ).Length(20);
            Map(x => x.NSUSistemaTEF , "NSU_SITEF"            ).Length(20);
            Map(x => x.ValorSaque , "VALOR_SAQUE"             );
            Map(x => x.TipoPagamentoTEFNumerico , "TIPO_PGTO" );
            Map(x => x.TipoTEFNumerico , "TIPO_TEF"           );
            Map(x => x.NumeroParcelas , "NUMERO_PARCELAS"     );
            Map(x => x.NomeCartao , "NOME_CARTAO"             ).Length(20);
            Map(x => x.NomeRede , "NOME_REDE"                 ).Length(20);
            // StringClob with this very large length makes TEXTO_COMPROV_TEF a large text column,
            // so TextoComprovanteTEF is not held to an ordinary string column size.
            Map(x => x.TextoComprovanteTEF , "TEXTO_COMPROV_TEF").CustomType("StringClob").Length(1073741823);
            Map(x => x.GerenciadorId , "GERENCIADOR_ID");
            Map(x => x.DataHoraTransacao , "DAT_HORA_TRANS"); 
            Map(x => x.TransacaoTEFDesfeita , "TRANS_TEF_DESFEITA");
            Map(x => x.CartaoDefinitivoIdentificado , "CARTAO_IDENTIFICADO");
            Map(x => x.DadosParaConfirmacao , "DADOS_CONFIRMACAO").Length(100);
            Map(x => x.FuncaoEspecificaTEFNumerica , "FUNCAO_TEF");
            Map(x => x.NomePortadorCartao , "NOME_PORTADOR_CARTAO").Length(40);
            // VALIDADE_CARTAO and ULTIMOS_QUATRO_DIGITOS_CARTAO are each limited to four
            // characters.
            Map(x => x.ValidadeCartao , "VALIDADE_CARTAO").Length(4);
            Map(x => x.UltimosQuatroDigitosCartao , "ULTIMOS_QUATRO_DIGITOS_CARTAO").Length(4);
            Map(x => x.TipoBandeiraMFE , "TIPO_BANDEIRA_MFE").Length(30);
            Map(x => x.CNPJRedeAdquirente , "CNPJ_REDE_ADQUIRENTE").Length(14);
            // These five MFE-related columns are each 20 characters wide.
            Map(x => x.IDReferenciaClientMIDe , "ID_REFERENCIA_CLIENT_MID_E").Length(20);
            Map(x => x.IDReferenciaClientMIDe2 , "ID_REFERENCIA_CLIENT_MID_E_2").Length(20);
            Map(x => x.IDPagamentoSefazMFE , "ID_PAGAMENTO_SEFAZ_MFE").Length(20);
            Map(x => x.IDFilaSefazMFE , "ID_FILA_SEFAZ_MFE").Length(20);
            Map(x => x.RespostaFiscalMFE , "RESPOSTA_FISCAL_MFE").Length(20);
            Map(x => x.NumeroTerminal , "NUMERO_TERMINAL");
            Map(x => x.DataHoraProximaTentativaConciliacaoMFE , "DH_PROXIMA_TENTATIVA_CONC_MFE");
            // None of these four references declares a cascade. A linked object that is still
            // transient must be saved on its own before the session flushes.
            References(x => x.Pagamento , "PAGAMENTO_ID"    ).ForeignKey("FK_DETALHE_CARTAO_PGTO");
            References(x => x.Cartao , "CARTAO_ID"          ).ForeignKey("FK_DETALHE_CARTAO_CARTAO");
            References(x => x.PreVendaTEF , "PRE_VENDA_TEF_ID").ForeignKey("FK_DETALHE_CARTAO_PRE_VENDA_TEF");
            References(x => x.MaquinaCartao, "MAQUINA_CARTAO_ID").ForeignKey("FK_DETALHE_CARTAO_MAQ_CARTAO");
        }
    }
}
