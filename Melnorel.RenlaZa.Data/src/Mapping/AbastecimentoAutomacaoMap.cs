/*
 * Maps AbastecimentoAutomacao, a fueling record with its times, initial and final ENCERRANTE
 * readings, quantity, unit price and total, card numbers, discount or surcharge, integrated
 * payment data, and links to fuel, nozzle, employee and product. Most column names match
 * AbastecimentoPendenteMap, so the same fields fit both tables. The key strategy is fixed at the
 * moment this map is built.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class AbastecimentoAutomacaoMap : ClassMap<AbastecimentoAutomacao>
    {
        public AbastecimentoAutomacaoMap()
        {
            Table("ABASTECIMENTO_AUTOMACAO");

            // CacheDados.UFAdotaPAFECF is read only when FluentNHibernate creates this map while
            // building the configuration. If the flag is true, the caller supplies Id; otherwise
            // GEN_ABASTECIMENTO_AUTOMACAO_ID does. Changing the flag later does not affect a
            // session factory that is already built.
            if (CacheDados.UFAdotaPAFECF)
                Id(x => x.Id, "ABASTECIMENTO_AUTOMACAO_ID").UnsavedValue(0).GeneratedBy.Assigned();
            else
                Id(x => x.Id, "ABASTECIMENTO_AUTOMACAO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ABASTECIMENTO_AUTOMACAO_ID");
            Map(x => x.DataHora, "DAT_HORA");

            Map(x => x.DataHoraAutomacao, "DAT_HORA_AUTOMACAO");

            Map(x => x.EncerranteInicial, "ENCERRANTE_INICIAL");

            Map(x => x.EncerranteFinal, "ENCERRANTE");

            Map(x => x.Quantidade, "QTDE");

            Map(x => x.PrecoUnitario, "PRC_UNITARIO");

            Map(x => x.ValorTotal, "VAL_TOTAL");

            // This is stored as a plain value, not a reference, so no foreign key is created and
            // no AbastecimentoPendente is loaded; AbastecimentoPendenteMap links back with a real
            // reference through ABAST_AUTOMACAO_ID.
            Map(x => x.IdAbastecimentoPendente, "ABAST_PENDENTE_ID");

            Map(x => x.NumeroDocumentoFiscal, "NUM_DOC_FISCAL");

            Map(x => x.SituacaoNumerica, "SITUACAO");

            Map(x => x.NumeroCartaoClienteConveniado, "NUM_CARTAO_CLIENTE").Length(20);

            Map(x => x.NumeroCartaoAtendente, "NUM_CARTAO_FUNCIONARIO").Length(20);

            Map(x => x.NumeroCartaoDescontoAcrescimo, "NUM_CARTAO_DESC_ACRES").Length(20);

            Map(x => x.PercentualDescontoAcrescimo, "PER_DESC_ACRES").Length(20);

            // ABASTECIMENTO_ID is a separate column from the key column
            // ABASTECIMENTO_AUTOMACAO_ID.
            Map(x => x.IdAbastecimentoNaAutomacao, "ABASTECIMENTO_ID");

            Map(x => x.ValorDescontoAcrescimo, "VAL_DESC_ACRES");

            // CLIENTE_ID is a plain id here, whereas AbastecimentoPendenteMap maps the same column
            // as a ClienteConveniado reference with a foreign key.
            Map(x => x.ClienteConveniadoId, "CLIENTE_ID");

            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");

            Map(x => x.CodigoSistemaPagamentoIntegrado, "COD_INTEGRADOR");

            Map(x => x.NSUTransacaoSistemaIntegrado, "NSU").Length(20);

            Map(x => x.CPF_CNPJ_ClienteTransacaoSistemaIntegrado, "CPF_CNPJ").Length(14);

            Map(x => x.FinalidadeNumerica, "FINALIDADE");

            Map(x => x.NumeroCartaoClientePAA, "NUM_CARTAO_CLIENTE_PAA").Length(20);

            References(x => x.Combustivel).Column("COMBUSTIVEL_ID").ForeignKey("FK_ABASTECIMENTO_AUTOMACAO_COMB");

            References(x => x.Bico).Column("BICO_ID").ForeignKey("FK_ABASTECIMENTO_AUTOMACAO_BICO");

            References(x => x.Funcionario).Column("FUNCIONARIO_ID").ForeignKey("FK_ABASTECIMENTO_AUTOMACAO_FUNC");

            References(x => x.Produto).Column("PRODUTO_ID").ForeignKey("FK_ABASTECIMENTO_AUTOMACAO_PROD");
        }
    }
}
