/*
 * Maps ValorParametroAutoatendimento, the counterpart of the smart-POS parameter values: a value
 * of up to 15 characters that ties a ParametroAtributoLogico to an Empresa rather than to a
 * machine.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ValorParametroAutoatendimentoMap : ClassMap<ValorParametroAutoatendimento>
    {
        public ValorParametroAutoatendimentoMap()
        {
            Table("PRM_ATR_LOGICO_PAA");

            // Unlike the smart-POS values, this Id is assigned by the caller instead of being
            // drawn from a sequence.
            Id(x => x.Id, "PRM_ATR_LOGICO_PAA_ID").UnsavedValue(0).GeneratedBy.Assigned();

            Map(x => x.Valor, "VALOR").Length(15);

            References(x => x.Empresa).Column("EMPRESA_ID").ForeignKey("FK_PRM_PAA_EMPRESA_ID").Cascade.None().Nullable();

            References(x => x.ParametroAtributoLogico).Column("PRM_ATR_LOGICO_ID").ForeignKey("FK_PRM_ATR_LOGICO_PAA_PRM").Cascade.None().Nullable();
        }
    }
}
