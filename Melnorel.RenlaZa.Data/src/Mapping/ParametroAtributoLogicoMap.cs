/*
 * Maps a logical-attribute parameter definition to PRM_ATR_LOGICO, with an assigned key,
 * description, entity and person-class types, a one-character data type, a default value of up to
 * 15 characters, and an order.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ParametroAtributoLogicoMap : ClassMap<ParametroAtributoLogico>
    {
        public ParametroAtributoLogicoMap()
        {
            Table("PRM_ATR_LOGICO");

            Id(x => x.Id, "PRM_ATR_LOGICO_ID")
                .UnsavedValue(0)
                .GeneratedBy.Assigned();

            // Not.Nullable makes these four columns NOT NULL in the generated schema, and
            // NHibernate rejects saving the entity while any of them is null.
            Map(x => x.Descricao, "DESCRICAO").Length(120).Not.Nullable();
            Map(x => x.TipoEntidade, "TIPO_ENTIDADE").Not.Nullable();
            Map(x => x.TipoClassePessoa, "TIPO_CLASSE_PESSOA").Not.Nullable();
            Map(x => x.TipoDado, "TIPO_DADO").Length(1).Not.Nullable();
            Map(x => x.ValorPadrao, "VALOR_PADRAO").Length(15);
            Map(x => x.Ordem, "ORDEM");
        }
    }
}
