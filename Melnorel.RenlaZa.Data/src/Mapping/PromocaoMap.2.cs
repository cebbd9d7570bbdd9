/*
 * Maps promotion definitions to PROMOCAO, keyed from GEN_PROMOCAO_ID. Each row holds the
 * calculation and eligibility settings together with the texts printed on promotion vouchers.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PromocaoMap : ClassMap<Promocao>
    {
        public PromocaoMap()
            : base()
        {
            Table("PROMOCAO");

            Id(x => x.Id, "PROMOCAO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PROMOCAO_ID");
            Map(x => x.TipoPromocaoNumerico, "TIPO_PROMOCAO");
            Map(x => x.Ativo, "SN_ATIVO");
            Map(x => x.TituloValeImpresso, "TITULO_VALE_IMPRESSO").Length(24);
            Map(x => x.DiasValidade, "DIAS_VALIDADE");
            Map(x => x.TipoBaseCalculoNumerico, "TIPO_BASE_CALCULO");
            Map(x => x.PercentualCalculo, "PERCENTUAL_CALCULO");
            Map(x => x.DescricaoPontuacao, "DESCRICAO_PONTUACAO").Length(50);
            // Each print message allows up to 600 characters, far more than the 24-character
            // voucher title or the 12-character points format.
            Map(x => x.MensagemImpressao1, "MENSAGEM_IMPRESSAO1").Length(600);
            Map(x => x.MensagemImpressao2, "MENSAGEM_IMPRESSAO2").Length(600);
            Map(x => x.FormatoImpressaoPontos, "FORMATO_IMPRESSAO_PONTOS").Length(12);
            Map(x => x.ImprimirQtdTotalCombustivelCupomFiscal, "SN_IMPRIMIR_QTD_COMB");
            Map(x => x.EmitirViasDistintas, "SN_EMITIR_VIAS_DISTINTAS");
            Map(x => x.QtdMinimaAbastecimentoVeiculosLeves, "QTD_MIN_ABASTEC_VEIC_LEVES");
            Map(x => x.QtdMinimaAbastecimentoVeiculosPesados, "QTD_MIN_ABASTEC_VEIC_PESADOS");
            Map(x => x.ApenasClientesCadastrados, "APENAS_CLIENTES_CADASTRADOS");
            // Promotion items are only read through this collection. Inverse leaves the
            // PROMOCAO_ID column to each item's own mapping, and Cascade.None means items are
            // saved and deleted separately.
            HasMany(x => x.ItensPromocao).KeyColumn("PROMOCAO_ID").Inverse().AsSet().Cascade.None();
        }
    }
}
