/*
 * Maps ParametroAtributoLogico to PRM_ATR_LOGICO with a key the application assigns. Four columns
 * are declared NOT NULL: Descricao (up to 120 characters), TipoEntidade, TipoClassePessoa and a
 * one-character TipoDado. It also maps a VALOR_PADRAO of at most 15 characters and an ORDEM
 * column, and no relations.
 */
namespace Melnorel.RenlaZa.Data.Mapping
{
    using FluentNHibernate.Mapping;

    public class ParametroAtributoLogicoMap : ClassMap<ParametroAtributoLogico>
    {
        public ParametroAtributoLogicoMap()
        {
            Table("PRM_ATR_LOGICO");
            Id(x => x.Id, "PRM_ATR_LOGICO_ID")
                .UnsavedValue("0")
                .GeneratedBy.Assigned();

            Map(x => x.Descricao, "DESCRICAO").Length(120).Not.Nullable();
            Map(x => x.TipoEntidade, "TIPO_ENTIDADE").Not.Nullable();
            Map(x => x.TipoClassePessoa, "TIPO_CLASSE_PESSOA").Not.Nullable();
            Map(x => x.TipoDado, "TIPO_DADO").Length(1).Not.Nullable();
            Map(x => x.ValorPadrao, "VALOR_PADRAO").Length(15);
            Map(x => x.Ordem, "ORDEM");
        }
    }
}
