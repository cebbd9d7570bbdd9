/*
 * Maps NaturezaOperacao onto NATUREZA_OPERACAO with a caller-assigned key, two length-limited
 * descriptions, a numeric type column and several flag columns.
 */
#region using

using FluentNHibernate.Mapping;

#endregion using

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Entidade NATUREZA_OPERACAO, Mapeado na tabela: NATUREZA_OPERACAO
    /// </summary>
    public class NaturezaOperacaoMap : ClassMap<NaturezaOperacao>
    {
        public NaturezaOperacaoMap()
        {
            Table("NATUREZA_OPERACAO");

            // The caller must set Id before saving, because NHibernate generates no value here; an
            // Id of 0 marks an unsaved instance.
            Id(x => x.Id, "NATUREZA_OPERACAO_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.Descricao, "DESCRICAO").Length(40);
            Map(x => x.DescricaoImpressao, "DESCRICAO_IMPRESSAO").Length(30);
            Map(x => x.TipoMovimentoNaturezaOperacaoNumerica, "TIPO");
            // These flag columns have no type override, so how they are stored follows
            // NHibernate's default for each property's type.
            Map(x => x.NotaAvulsa, "SN_NOTA_AVULSA");
            Map(x => x.Ativo, "SN_ATIVO");
            Map(x => x.ProcessaDescontoAcrescimo, "PROC_DESC_ACR");
            Map(x => x.GeraCreditoEntrada, "GERA_CREDITO_ENTRADA");
            Map(x => x.Devolucao, "DEVOLUCAO");
        }
    }
}
