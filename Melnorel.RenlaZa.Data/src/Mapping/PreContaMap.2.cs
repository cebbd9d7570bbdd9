/*
 * Maps the PreConta entity to table PRE_CONTA and picks its key strategy when the map is built:
 * when CacheDados.UFAdotaPAFECF is true the caller assigns the key, otherwise it comes from
 * sequence GEN_PRE_CONTA_ID. Scalar columns hold vehicle and consumer data, printed-document
 * counters and printed texts. The items collection and several many-to-one references link the row
 * to customers, staff, an invoice and a conference report. The items collection neither cascades
 * nor owns its key, so saving a PreConta never writes its items.
 */
using System;
using System.Linq;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PreContaMap : ClassMap<PreConta>
    {
        public PreContaMap()
            : base()
        {
            Table("PRE_CONTA");

            // The flag is read only once, when this constructor runs, so the key strategy stays
            // fixed for any configuration built from this map. With Assigned the caller must set
            // Id before saving, and an Id of 0 still marks the object as new.
            if (CacheDados.UFAdotaPAFECF)
            {
                Id(x => x.Id, "PRE_CONTA_ID").UnsavedValue(0).GeneratedBy.Assigned();
            }
            else
            {
                Id(x => x.Id, "PRE_CONTA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PRE_CONTA_ID");
            }

            // PLACA and the start timestamp name the same index, so schema generation builds one
            // composite index over both columns.
            Map(x => x.PlacaVeiculo, "PLACA").Length(7).Index("PRE_CONTA_PLACA_DATA_CPU_IDX");
            Map(x => x.DataHoraInicioOperacaoCPU, "DAT_HOR_INICIO_PRE_CONTA_CPU").Index("PRE_CONTA_PLACA_DATA_CPU_IDX");
            Map(x => x.ValorTotalLiquido, "VAL_TOTAL_LIQUIDO");
            Map(x => x.NumeroCRO, "NUM_CRO");
            Map(x => x.NumeroCCF, "NUM_CCF");
            Map(x => x.NumeroCOO, "NUM_COO");
            Map(x => x.CPF_CNPJ_Consumidor, "NUM_CPF_CNPJ").Length(14);
            Map(x => x.NomeConsumidor, "NOME").Length(40);
            Map(x => x.Endereco_Consumidor, "ENDERECO").Length(80);
            Map(x => x.MarcaVeiculo, "MARCA").Length(10);
            Map(x => x.Kilometragem, "KM");
            Map(x => x.Motorista, "MOTORISTA").Length(20);
            Map(x => x.FuncoesLiberadasComSenhaNumerico, "LIBERACOES_COM_SENHA");
            Map(x => x.SituacaoNumerica, "SITUACAO");

            Map(x => x.TextoCartaoFidelidade, "TEXTO_CARTAO_FIDELIDADE").Length(100);
            Map(x => x.TextoConsumoMedioVeiculo, "TEXTO_CONSUMO_VEICULO").Length(100);
            Map(x => x.TextoSaldoCredito, "TEXTO_SALDO_CREDITO").Length(100);
            Map(x => x.ModoIdentificacaoClienteNumerico, "MODO_IDENTIF_CLIENTE");
            Map(x => x.ValorDescontoSubtotal, "VAL_DESC_SUBTOTAL");
            Map(x => x.NumeroPDVOrigem, "PDV_ID_ORIGEM");
            Map(x => x.EmitiuComprovanteRecebimentoNaoFiscalEspecifico, "EMITIU_RNF_RPS");

            Map(x => x.NumeroCONF, "NUM_CONF");
            Map(x => x.IndicadorValesPromocaoImpressosNumerico, "INDICADOR_VALES_IMPRESSOS");
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");

            // This column goes through the StringClob custom type instead of a plain string
            // column, unlike OBSERVACAO_PRE_CONTA below.
            Map(x => x.Observacao, "OBSERVACAO").CustomType("StringClob").Length(500);
            Map(x => x.ObservacaoPreConta, "OBSERVACAO_PRE_CONTA").Length(50);

            Map(x => x.IdFichaPreConta, "FICHA_PRE_CONTA_ID");


            // Because the collection is Inverse, each item's own PRE_CONTA_ID reference writes the
            // key column. Items must therefore point back to this PreConta and be saved
            // themselves, since Cascade.None skips them.
            HasMany(x => x.Itens)
                .KeyColumn("PRE_CONTA_ID")
                .Inverse()
                .AsSet()
                .Cascade.None();


            References(x => x.NotaFiscal, "NF_MODELO1_ID")
                .ForeignKey("FK_PRE_CONTA_NF_MODELO1");

            References(x => x.Cliente, "PESSOA_ID")
                .ForeignKey("FK_PRE_CONTA_PESSOA");

            References(x => x.ClienteAvulso, "CLIENTE_AVULSO_ID")
                .ForeignKey("FK_PRE_CONTA_CLIENTE_AVULSO");

            References(x => x.Conveniado, "CONVENIADO_ID")
                .ForeignKey("FK_PRE_CONTA_CONVENIADO");

            References(x => x.ClientePrecoEspecial, "PESSOA_PRECOESPECIAL_ID")
                .ForeignKey("FK_PRE_CONTA_PRECOESPECIAL");

            References(x => x.FuncionarioResponsavel, "FUNCIONARIO_ID")
                .ForeignKey("FK_PRE_CONTA_FUNCIONARIO");

            References(x => x.RelatorioConferenciaPreConta, "RELAT_CONFERENCIA_PRE_CONTA_ID")
                .ForeignKey("FK_PRE_CONTA_DOCUMENTO_ECF");

            Map(x => x.TipoVendaNumerico, "TIPO_CUPOM");

        }
    }
}
