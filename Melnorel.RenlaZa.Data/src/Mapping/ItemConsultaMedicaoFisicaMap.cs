/*
 * Maps one tank reading within a physical measurement consultation to IT_CONSULTA_MED_FIS. Each
 * row has a sequence key, volumes, an automation code and a reading time, and is linked to its
 * tank, fuel and parent consultation.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemConsultaMedicaoFisicaMap : ClassMap<ItemConsultaMedicaoFisica>
    {
        public ItemConsultaMedicaoFisicaMap()
        {
            Table("IT_CONSULTA_MED_FIS");

            Id(x => x.Id, "IT_CONSULTA_MED_FIS_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_IT_CONSULTA_MED_FIS_ID");
            Map(x => x.Volume, "VOLUME");
            Map(x => x.CodigoAutomacao, "CODIGO_AUTOMACAO").Length(2);
            Map(x => x.VolumeComplementar, "VOLUME_COMPLEMENTAR");
            Map(x => x.DataHoraLeitura, "DAT_HOR_LEITURA");

            References(x => x.Tanque, "TANQUE_ID").ForeignKey("FK_CONSULTA_MED_FIS_TANQUE");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_CONSULTA_MED_FIS_COMB");
            // Readings are tied to their consultation only through CONSULTA_MED_FIS_ID.
            References(x => x.ConsultaMedicaoFisica, "CONSULTA_MED_FIS_ID").ForeignKey("FK_IT_CONSULTA_MED_FIS_CONS");
        }
    }
}
