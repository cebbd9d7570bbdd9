/*
 * Maps the Venda entity to the VENDA table through FluentNHibernate. Scalar properties go to
 * columns with fixed lengths, references become foreign keys with explicit constraint names, and
 * three child collections are keyed by VENDA_ID. The identifier strategy is chosen once, when this
 * map is constructed, from Data.CacheDados.UFAdotaPAFECF, so that flag must already hold its final
 * value before NHibernate builds its configuration. Situation, sale type and origin are stored
 * through the numeric properties SituacaoNumerica, TipoVendaNumerico and TipoOrigemVendaNumerico.
 */
using System;
using System.Linq;

using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class VendaMap : ClassMap<Venda>
    {
        public VendaMap()
        {
            Table("VENDA");

            // With the flag set, ids are Assigned: NHibernate never generates them, so the caller
            // must set Id before saving. UnsavedValue(0) makes an entity with Id 0 count as new.
            // Otherwise the GEN_VENDA_ID sequence supplies the id on insert.
            if (Data.CacheDados.UFAdotaPAFECF)
            {
                this.Id(x => x.Id, "VENDA_ID").UnsavedValue(0).GeneratedBy.Assigned();
            }
            else
            {
                this.Id(x => x.Id, "VENDA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_VENDA_ID");
            }

            Map(x => x.DataHoraInicioOperacaoECF, "DAT_HOR_INICIO_VENDA_ECF");
            // PLACA and DAT_HOR_INICIO_VENDA_CPU share the index name VENDA_PLACA_DATA_CPU_IDX, so
            // schema generation builds one composite index over both columns rather than two.
            // Renaming either side splits it.
            Map(x => x.PlacaVeiculo, "PLACA").Length(7).Index("VENDA_PLACA_DATA_CPU_IDX");
            Map(x => x.DataHoraInicioOperacaoCPU, "DAT_HOR_INICIO_VENDA_CPU").Index("VENDA_PLACA_DATA_CPU_IDX");
            Map(x => x.ValorTotalLiquido, "VAL_TOTAL_LIQUIDO");
            Map(x => x.NumeroCRO, "NUM_CRO");
            Map(x => x.NumeroCCF, "NUM_CCF");
            Map(x => x.NumeroCOO, "NUM_COO");
            Map(x => x.DataMovimentoECF, "DAT_MOVIMENTO_ECF");
            Map(x => x.CPF_CNPJ_Consumidor, "NUM_CPF_CNPJ").Length(14);
            Map(x => x.NomeConsumidor, "NOME").Length(40);
            Map(x => x.Endereco_Consumidor, "ENDERECO").Length(80);
            Map(x => x.MarcaVeiculo, "MARCA").Length(10);
            Map(x => x.Kilometragem, "KM");
            Map(x => x.Motorista, "MOTORISTA").Length(20);
            Map(x => x.FuncoesLiberadasComSenhaNumerico, "LIBERACOES_COM_SENHA");
            Map(x => x.BloquearPagamentoCreditoPrazo, "IMPEDIR_PGTO_PRAZO");
            Map(x => x.BloquearPagamentoCreditoCheque, "IMPEDIR_PGTO_CHEQUE");

            this.References(x => x.ECF, "ECF_ID").ForeignKey("FK_VENDA_ECF");
            this.References(x => x.Caixa, "CAIXA_ID").ForeignKey("FK_VENDA_CAIXA");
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
            Map(x => x.DadosNFManualVinculada, "DADOS_NF_MANUAL_VINCULADA").Length(15);
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");

            // Each collection is Inverse with Cascade.None. The child rows own the VENDA_ID
            // column, and saving or deleting a Venda neither writes nor removes its items,
            // payments or change items, so these must be persisted on their own.
            this.HasMany(x => x.Itens).AsSet().Cascade.None().KeyColumn("VENDA_ID").Inverse();
            this.HasMany(x => x.Pagamentos).AsSet().Cascade.None().KeyColumn("VENDA_ID").Inverse();
            this.HasMany(x => x.ItensTroco).AsSet().Cascade.None().KeyColumn("VENDA_ID").Inverse();

            this.References(x => x.NotaFiscal, "NF_MODELO1_ID").ForeignKey("FK_VENDA_NF_MODELO1");
            this.References(x => x.Cliente, "PESSOA_ID").ForeignKey("FK_VENDA_PESSOA");
            this.References(x => x.ClienteAvulso, "CLIENTE_AVULSO_ID").ForeignKey("FK_VENDA_CLIENTE_AVULSO");
            this.References(x => x.Conveniado, "CONVENIADO_ID").ForeignKey("FK_VENDA_CONVENIADO");
            this.References(x => x.ClientePrecoEspecial, "PESSOA_PRECOESPECIAL_ID").ForeignKey("FK_VENDA_PRECOESPECIAL");
            this.References(x => x.FuncionarioResponsavel, "FUNCIONARIO_ID").ForeignKey("FK_VENDA_FUNCIONARIO");

            Map(x => x.TipoVendaNumerico, "TIPO_CUPOM");
            Map(x => x.TipoOrigemVendaNumerico, "ORIGEM");

            this.References(x => x.DocumentoFiscal, "DOCUMENTO_FISCAL_ID").ForeignKey("FK_VENDA_DOCUMENTO_FISCAL");

            Map(x => x.Guid, "GUID");

        }
    }
}
