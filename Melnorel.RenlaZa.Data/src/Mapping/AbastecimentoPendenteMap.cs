/*
 * Maps AbastecimentoPendente, which has the same reading, value, card and payment columns as
 * AbastecimentoAutomacaoMap plus the PDV, the sale id, and maintenance, divergence and no-update
 * flags. Unlike that map, the customer and the automation record are real references with foreign
 * keys, and the caller always supplies the Id.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class AbastecimentoPendenteMap : ClassMap<AbastecimentoPendente>
    {
        public AbastecimentoPendenteMap()
        {
            Table("ABASTECIMENTO_PENDENTE");

            // The Id has no generator and, unlike the other maps here, no UnsavedValue, so the
            // caller must set it before saving.
            Id(x => x.Id, "ABASTECIMENTO_PENDENTE_ID").GeneratedBy.Assigned();

            // The database default fills DAT_HORA_CPU only for inserts that leave the column out;
            // NHibernate includes DataHora in its own inserts, so a null property is written as
            // null.
            Map(x => x.DataHora, "DAT_HORA_CPU")
                .Default("CURRENT_TIMESTAMP");

            Map(x => x.DataHoraAutomacao, "DAT_HORA_AUTOMACAO");

            Map(x => x.EncerranteInicial, "ENCERRANTE_INICIAL");

            Map(x => x.EncerranteFinal, "ENCERRANTE");

            Map(x => x.Quantidade, "QTDE");

            Map(x => x.PrecoUnitario, "PRC_UNITARIO");

            Map(x => x.ValorTotal, "VAL_TOTAL");

            Map(x => x.NumeroPDV, "PDV_ID");

            Map(x => x.SituacaoNumerica, "SITUACAO");

            Map(x => x.IdVenda, "VENDA_ID");

            Map(x => x.NumeroCartaoClienteConveniado, "NUM_CARTAO_CLIENTE").Length(20);

            Map(x => x.NumeroCartaoAtendente, "NUM_CARTAO_FUNCIONARIO").Length(20);

            Map(x => x.NumeroCartaoDescontoAcrescimo, "NUM_CARTAO_DESC_ACRES").Length(20);

            Map(x => x.PercentualDescontoAcrescimo, "PER_DESC_ACRES").Length(20);

            Map(x => x.IdAbastecimentoNaAutomacao, "ABASTECIMENTO_ID");

            Map(x => x.ValorDescontoAcrescimo, "VAL_DESC_ACRES");

            Map(x => x.ManutencaoBicoDetectadaNumerico, "MANUTENCAO_DETECTADA");

            Map(x => x.DivergenciaEncerranteDetectada, "ENCERRANTE_DIVERGENTE");

            Map(x => x.NaoAtualizarUltimoEncerrante, "NAO_ATUALIZAR_ULT_ENC");

            Map(x => x.CodigoSistemaPagamentoIntegrado, "COD_INTEGRADOR");

            Map(x => x.NSUTransacaoSistemaIntegrado, "NSU").Length(20);

            Map(x => x.CPF_CNPJ_ClienteTransacaoSistemaIntegrado, "CPF_CNPJ").Length(14);

            Map(x => x.FinalidadeNumerica, "FINALIDADE");

            Map(x => x.NumeroCartaoClientePAA, "NUM_CARTAO_CLIENTE_PAA").Length(20);

            // With Cascade.None, saving a pending fueling never saves its AbastecimentoAutomacao,
            // which must already exist. AbastecimentoAutomacaoMap keeps the reverse link only as
            // the plain ABAST_PENDENTE_ID value, so NHibernate does not keep the two sides in
            // step.
            References(x => x.AbastecimentoAutomacao).Column("ABAST_AUTOMACAO_ID").ForeignKey("FK_ABASTECIMENTO_PENDENTE_AUT").Cascade.None();

            References(x => x.Bico).Column("BICO_ID").ForeignKey("FK_ABASTECIMENTO_PENDENTE_BICO");

            References(x => x.Combustivel).Column("COMBUSTIVEL_ID").ForeignKey("FK_ABASTECIMENTO_PENDENTE_COMB");

            // CLIENTE_ID is a reference here, and FK_ABASTECIMENTO_PENDENTE_CLI requires it to be
            // null or to match a stored customer; AbastecimentoAutomacaoMap keeps the same column
            // as a plain id with no constraint.
            References(x => x.ClienteConveniado).Column("CLIENTE_ID").ForeignKey("FK_ABASTECIMENTO_PENDENTE_CLI");

            References(x => x.Funcionario).Column("FUNCIONARIO_ID").ForeignKey("FK_ABASTECIMENTO_PENDENTE_FUNC");

            References(x => x.Produto).Column("PRODUTO_ID").ForeignKey("FK_ABASTECIMENTO_PENDENTE_PROD");
        }
    }
}
