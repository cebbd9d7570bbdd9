/*
 * Maps ValorParametroMaquinaSmartPOS, a value of up to 15 characters that ties a
 * ParametroAtributoLogico to a MaquinaSmartPOS, with keys drawn from GEN_PRM_ATR_LOGICO_MSPOS_ID.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ValorParametroMaquinaSmartPOSMap : ClassMap<ValorParametroMaquinaSmartPOS>
    {
        public ValorParametroMaquinaSmartPOSMap()
        {
            Table("PRM_ATR_LOGICO_MAQ_SMART_POS");

            Id(x => x.Id, "PRM_ATR_LOGICO_MSPOS_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PRM_ATR_LOGICO_MSPOS_ID");

            Map(x => x.Valor, "VALOR").Length(15);

            // Both references are nullable and never cascade, so a value can be saved without a
            // machine or a parameter, and anything it points to must already be stored.
            References(x => x.MaquinaSmartPOS).Column("MAQUINA_SMART_POS_ID").ForeignKey("FK_PRM_ATR_LOGICO_MSP").Cascade.None().Nullable();

            References(x => x.ParametroAtributoLogico).Column("PRM_ATR_LOGICO_ID").ForeignKey("FK_PRM_ATR_LOGICO_MSP_PRM").Cascade.None().Nullable();
        }
    }
}
