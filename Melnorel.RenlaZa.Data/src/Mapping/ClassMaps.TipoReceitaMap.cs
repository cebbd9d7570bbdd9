/*
 * Stores TipoReceita in TIPO_RECEITA with a caller-assigned key and a required description, plus
 * columns for operating results, accounting integration, cash-register entry and a numeric
 * subtype.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Maps database records between <see cref="TipoReceita"/> objects and
    /// their corresponding representation in the table 'TIPO_RECEITA'.
    /// </summary>
    /// <remarks>
    /// <seealso cref="FluentNHibernate.Mapping.ClassMap{TNHibernateEntity}"/>
    /// </remarks>
    public class TipoReceitaMap : ClassMap<TipoReceita>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TipoReceitaMap"/> class.
        /// </summary>
        public TipoReceitaMap()
        {
            Table("TIPO_RECEITA");

            // With Assigned, NHibernate never generates the key: callers set Id, and an Id of 0 is
            // treated as an unsaved record.
            Id(x => x.Id, "TIPO_RECEITA_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.Descricao, "DESCRICAO").Length(25).Not.Nullable();
            Map(x => x.GerarResultadoOperacional, "GERAR_RESULTADO_OPERACIONAL").Length(1);
            Map(x => x.IntegracaoContabil, "SN_INTEGRACAO_CONTABIL");
            Map(x => x.PermitirLancamentoNoCaixa, "PERMITIR_LANC_CAIXA");
            Map(x => x.SubtipoNumerico, "SUB_TIPO");
        }
    }
}
