/*
 * Maps Produto to PRODUTO. The column names are the ones the till's own SQL reads
 * (Produto.RecuperarDadosProdutosConsulta: DESCRICAO_ABREVIADA, PER_ICMS, PER_REDUCAO_ICMS,
 * QTD_COMPONENTES, REPLICAR_CAIXA, ...); the replication fills the fields from the back office's
 * columns. The key is assigned, as products come from the back office with their ids. Derived and
 * cached properties (IAT, IPPT, siglas, ListaComponentes, ...) are not mapped.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ProdutoMap : ClassMap<Produto>
    {
        public ProdutoMap()
        {
            Table("PRODUTO");
            // UnsavedValue(0) lets SaveOrUpdate treat a product whose Id is still 0 as new and any
            // other Id as existing, so a product must carry its id before it is saved.
            Id(x => x.Id, "PRODUTO_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.Descricao, "DESCRICAO").Length(100);
            Map(x => x.DescricaoAbreviada, "DESCRICAO_ABREVIADA").Length(40);
            Map(x => x.UnidadeVenda, "UND_VENDA");
            Map(x => x.UnidadeMedida, "UND_MEDIDA");
            Map(x => x.QuantidadeEmbalagem, "QTD_EMBALAGEM");
            Map(x => x.QuantidadeCaixa, "QTD_CAIXA");
            Map(x => x.CT, "CT");
            Map(x => x.CTO, "CTO");
            Map(x => x.PercentualICMS, "PER_ICMS");
            Map(x => x.PercentualReducaoICMS, "PER_REDUCAO_ICMS");
            // Several of these columns are named differently from their properties, for example
            // PercentualReducaoICMSEfetivo goes to PER_REDUCAO_BASE_CALCULO, so a rename on either
            // side must keep each pairing.
            Map(x => x.PercentualICMSFCP, "PER_ALIQUOTA_FCP_DESTINO");
            Map(x => x.PercentualICMSEfetivo, "PER_ALIQUOTA_EFETIVA");
            Map(x => x.PercentualReducaoICMSEfetivo, "PER_REDUCAO_BASE_CALCULO");
            Map(x => x.PercentualICMSDesonerado, "PER_ICMS_DESONERADO");
            Map(x => x.PercentualFCPDesonerado, "PER_FCP_DESONERADO");
            Map(x => x.PercentualReducaoBaseICMSDesoneradoProprio, "PER_REDUCAO_BASE_ICMS_PROPRIO");
            // No cascade is set on this or the other references, so the referenced rows are saved
            // and deleted on their own.
            References(x => x.MotivoDesoneracaoICMS, "MOTIVO_DESONERACAO_ICMS_ID").ForeignKey("FK_PRODUTO_MOTIVO_DESON_ICMS");
            // BinaryBlob stores the photo bytes as a binary large object, so no Length is given.
            Map(x => x.Foto, "FOTO").CustomType("BinaryBlob");
            Map(x => x.Observacao, "OBSERVACAO").Length(500);
            Map(x => x.ValorComissao, "VAL_COMISSAO");
            Map(x => x.PercentualComissao, "PER_COMISSAO");
            Map(x => x.PrecoCusto, "PRC_CUSTO");
            Map(x => x.PrecoCustoInicial, "PRC_CUSTO_INICIAL");
            Map(x => x.PrecoVendaVista, "PRC_VEN_VISTA");
            Map(x => x.PrecoVendaPrazo, "PRC_VEN_PRAZO");
            Map(x => x.PrecoVendaPromocional, "PRC_VEN_PROMOCAO");
            Map(x => x.QuantidadeMinima, "QTD_MINIMA");
            Map(x => x.Markup, "MARKUP");
            Map(x => x.PontuacaoPromocional, "PONTUACAO_PROMOCIONAL");
            Map(x => x.Ativo, "SN_ATIVO");
            Map(x => x.Componente, "SN_COMPONENTE");
            Map(x => x.QuantidadeFracionada, "SN_QUANTIDADE_FRACIONARIA");
            Map(x => x.ConcederDescontoVenda, "SN_CONCEDER_DESCONTO_VENDA");
            Map(x => x.VerificarEstoqueInsuficiente, "SN_VERIF_ESTOQUE_INSUFICIENTE");
            Map(x => x.PermitirVenda, "SN_PERMITIR_VENDA");
            Map(x => x.MaterialConsumo, "SN_MATERIAL_CONSUMO");
            Map(x => x.MostrarRelatorioEstoque, "SN_MOSTRAR_RELATORIO_ESTOQUE");
            Map(x => x.MostrarRelatorioPlanilhaDiaria, "SN_MOSTRAR_RELAT_PLAN_DIARIA");
            // The two grouping levels are separate references, and the mapping does not check that
            // the level 2 row belongs to the level 1 row.
            References(x => x.ProdutoNivel2, "PRODUTO_NIVEL2_ID").ForeignKey("FK_PRODUTO_PROD_NIVEL2");
            References(x => x.ProdutoNivel1, "PRODUTO_NIVEL1_ID").ForeignKey("FK_PRODUTO_PROD_NIVEL1");
            // Inverse with Cascade.None means each barcode row writes its own PRODUTO_ID and is
            // saved separately, so saving a Produto never inserts or deletes its barcodes.
            HasMany(x => x.CodigosBarras).KeyColumn("PRODUTO_ID").Inverse().AsSet().Cascade.None();
            // Length 8 fits an unformatted NCM code, as 9 and 7 below fit ANP and CEST codes.
            Map(x => x.CodigoNCM, "CODIGO_NCM").Length(8);
            Map(x => x.TipoKitProdutosNumerico, "TIPO_KIT");
            Map(x => x.CSTPisCofinsNumerica, "CST_PIS_COFINS");
            Map(x => x.CodigoANP, "CODIGO_ANP").Length(9);
            Map(x => x.CodigoCEST, "CODIGO_CEST").Length(7);
            Map(x => x.ClassificacaoNumerica, "CLASSIFICACAO");
            Map(x => x.ReplicarParaCaixa, "REPLICAR_CAIXA");
            Map(x => x.QuantidadeComponentes, "QTD_COMPONENTES");
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
            References(x => x.FilaImpressao, "FILA_IMPRESSAO_ID").ForeignKey("FK_PRODUTO_FILA_IMPRESSAO");
            // The suffixes pair off as pGLP with PER_GLP, pGNn with PER_GLGNN and pGNi with
            // PER_GLGNI.
            Map(x => x.PercentualGLP_pGLP, "PER_GLP");
            Map(x => x.PercentualGLP_pGNn, "PER_GLGNN");
            Map(x => x.PercentualGLP_pGNi, "PER_GLGNI");
            Map(x => x.UnidadeMedidaTributariaVenda, "UND_TRIB_VENDA");
            Map(x => x.QuantidadeTributariaVenda, "QTDE_TRIB_VENDA");
            // EscalaNaoRelevante is stored in INDICADOR_REL, another case where the column name
            // gives no hint of the property.
            Map(x => x.EscalaNaoRelevante, "INDICADOR_REL");
            References(x => x.Fabricante, "FABRICANTE_ID").ForeignKey("FK_PRODUTO_FABRICANTE");
            // The mapped column length caps this code at 10 characters.
            Map(x => x.CodigoBeneficioFiscal, "CODIGO_BENEFICIO").Length(10);
        }
    }
}
