/*
 * Maps an open tab to PRE_CONTA with vehicle, consumer and fiscal-counter columns, two inverse
 * child sets keyed by PRE_CONTA_ID, and many-to-one links to a note, several kinds of customer, an
 * employee and a conference report. The Id strategy is decided inside this constructor from
 * CacheDados.UFAdotaPAFECF, so the value that flag holds when the mapping is built applies to
 * every tab afterwards.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PreContaMap : ClassMap<PreConta>
    {
        public PreContaMap()
        {

            Table("PRE_CONTA");


            // When the flag is true, the caller must set the Id before saving. Otherwise
            // NHibernate draws it from the GEN_PRE_CONTA_ID sequence. In both cases 0 means
            // unsaved.
            if (CacheDados.UFAdotaPAFECF)
                Id(x => x.Id, "PRE_CONTA_ID").UnsavedValue(0).GeneratedBy.Assigned();
            else
                Id(x => x.Id, "PRE_CONTA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PRE_CONTA_ID");

            
            // This column and the next use the same index name, so schema generation builds one
            // composite index over plate and start time.
            Map(x => x.PlacaVeiculo, "PLACA").Length(7).Index("PRE_CONTA_PLACA_DATA_CPU_IDX");
            Map(x => x.DataHoraInicioOperacaoCPU, "DAT_HOR_INICIO_PRE_CONTA_CPU").Index("PRE_CONTA_PLACA_DATA_CPU_IDX");
            Map(x => x.ValorTotalLiquido, "VAL_TOTAL_LIQUIDO");
            Map(x => x.NumeroCRO, "NUM_CRO");
            Map(x => x.NumeroCCF, "NUM_CCF");
            Map(x => x.NumeroCOO, "NUM_COO");
            Map(x => x.CPF_CNPJ_Consumidor, "NUM_CPF_CNPJ").Length(14);
            Map(x => x.NomeConsumidor, "NOME").Length(60);
            Map(x => x.Endereco_Consumidor, "ENDERECO").Length(150);
            Map(x => x.MarcaVeiculo, "MARCA").Length(10);
            Map(x => x.Kilometragem, "KM");
            Map(x => x.Horimetro, "HORIMETRO");
            Map(x => x.Motorista, "MOTORISTA").Length(20);
            Map(x => x.FuncoesLiberadasComSenhaNumerico, "LIBERACOES_COM_SENHA");

            Map(x => x.SituacaoNumerica, "SITUACAO");
            Map(x => x.TextoCartaoFidelidade, "TEXTO_CARTAO_FIDELIDADE").Length(150);
            Map(x => x.TextoConsumoMedioVeiculo, "TEXTO_CONSUMO_VEICULO").Length(100);
            Map(x => x.TextoSaldoCredito, "TEXTO_SALDO_CREDITO").Length(100);
            Map(x => x.ModoIdentificacaoClienteNumerico, "MODO_IDENTIF_CLIENTE");
            Map(x => x.ValorDescontoSubtotal, "VAL_DESC_SUBTOTAL");
            Map(x => x.NumeroPDVOrigem, "PDV_ID_ORIGEM");
            Map(x => x.EmitiuComprovanteRecebimentoNaoFiscalEspecifico, "EMITIU_RNF_RPS");
            Map(x => x.NumeroCONF, "NUM_CONF");
            Map(x => x.IndicadorValesPromocaoImpressosNumerico, "INDICADOR_VALES_IMPRESSOS");
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
            // The StringClob custom type stores the text as a large-object column, and Length(500)
            // is passed along with it.
            Map(x => x.Observacao, "OBSERVACAO")
               .CustomType("StringClob").Length(500);
            Map(x => x.ObservacaoPreConta, "OBSERVACAO_PRE_CONTA").Length(50);
            Map(x => x.IdFichaPreConta, "FICHA_PRE_CONTA_ID");
            Map(x => x.NumeroDocumentoIntegrador, "NUM_DOCUMENTO_INTEGRADOR").Length(50);
            Map(x => x.IntegradorPreContaNumerico, "INTEGRADOR_PRE_CONTA");
            Map(x => x.IdVendaSmart, "ID_VENDA_SMART");
            Map(x => x.IdSmartPos, "ID_SMARTPOS");

            // Both sets are inverse, so each child row holds the PRE_CONTA_ID key. Cascade.None
            // means that saving or deleting a tab leaves its items and payments untouched, and
            // they must be persisted on their own.
            HasMany(x => x.Itens).KeyColumn("PRE_CONTA_ID").Inverse().AsSet().Cascade.None();
            HasMany(x => x.Pagamentos).KeyColumn("PRE_CONTA_ID").Inverse().AsSet().Cascade.None();
            // Each reference adds one foreign-key column and names its constraint for schema
            // generation.
            References(x => x.NotaFiscal, "NF_MODELO1_ID").ForeignKey("FK_PRE_CONTA_NF_MODELO1");
            References(x => x.Cliente, "PESSOA_ID").ForeignKey("FK_PRE_CONTA_PESSOA");
            References(x => x.ClienteAvulso, "CLIENTE_AVULSO_ID").ForeignKey("FK_PRE_CONTA_CLIENTE_AVULSO");
            References(x => x.Conveniado, "CONVENIADO_ID").ForeignKey("FK_PRE_CONTA_CONVENIADO");
            References(x => x.ClientePrecoEspecial, "PESSOA_PRECOESPECIAL_ID").ForeignKey("FK_PRE_CONTA_PRECOESPECIAL");
            References(x => x.FuncionarioResponsavel, "FUNCIONARIO_ID").ForeignKey("FK_PRE_CONTA_FUNCIONARIO");
            References(x => x.RelatorioConferenciaPreConta, "RELAT_CONFERENCIA_PRE_CONTA_ID").ForeignKey("FK_PRE_CONTA_DOCUMENTO_ECF");
            Map(x => x.TipoVendaNumerico, "TIPO_CUPOM");
            Map(x => x.NumCartaoClientePaa, "NUM_CARTAO_CLIENTE_PAA");
        }
    }
}
