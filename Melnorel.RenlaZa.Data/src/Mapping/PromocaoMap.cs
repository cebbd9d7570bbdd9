/*
 * Maps a loyalty promotion to PROMOCAO with a sequence-generated Id, its calculation, printing and
 * eligibility settings as plain columns, and its items as a child set keyed by PROMOCAO_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PromocaoMap : ClassMap<Promocao>
    {
        public PromocaoMap()
        {
            Table("PROMOCAO");
            Id(x => x.Id, "PROMOCAO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PROMOCAO_ID");            
            Map(x => x.TipoPromocaoNumerico, "TIPO_PROMOCAO");            
            Map(x => x.Ativo, "SN_ATIVO");            
            // The lengths here set the column sizes used by schema generation. For example, a
            // voucher title holds at most 24 characters, each print message 600, and the points
            // format 12.
            Map(x => x.TituloValeImpresso, "TITULO_VALE_IMPRESSO").Length(24);            
            Map(x => x.DiasValidade, "DIAS_VALIDADE");            
            Map(x => x.TipoBaseCalculoNumerico, "TIPO_BASE_CALCULO");            
            Map(x => x.PercentualCalculo, "PERCENTUAL_CALCULO");            
            Map(x => x.DescricaoPontuacao, "DESCRICAO_PONTUACAO").Length(50);            
            Map(x => x.MensagemImpressao1, "MENSAGEM_IMPRESSAO1").Length(600);            
            Map(x => x.MensagemImpressao2, "MENSAGEM_IMPRESSAO2").Length(600);            
            Map(x => x.FormatoImpressaoPontos, "FORMATO_IMPRESSAO_PONTOS").Length(12);            
            Map(x => x.ImprimirQtdTotalCombustivelCupomFiscal, "SN_IMPRIMIR_QTD_COMB");            
            Map(x => x.EmitirViasDistintas, "SN_EMITIR_VIAS_DISTINTAS");            
            Map(x => x.QtdMinimaAbastecimentoVeiculosLeves, "QTD_MIN_ABASTEC_VEIC_LEVES");            
            Map(x => x.QtdMinimaAbastecimentoVeiculosPesados, "QTD_MIN_ABASTEC_VEIC_PESADOS");
            Map(x => x.ApenasClientesCadastrados, "APENAS_CLIENTES_CADASTRADOS");

            // The set is inverse with no cascade, so promotion items hold the foreign key and are
            // saved or deleted on their own, never along with the promotion.
            HasMany(x => x.ItensPromocao).KeyColumn("PROMOCAO_ID").Inverse().AsSet().Cascade.None();
        }
    }
}
