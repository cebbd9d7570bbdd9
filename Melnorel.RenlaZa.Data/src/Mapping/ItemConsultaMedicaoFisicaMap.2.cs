/*
 * Maps ItemConsultaMedicaoFisica to IT_CONSULTA_MED_FIS, with ids from a sequence. Each row is one
 * tank reading (volume, complementary volume, read time) linked to its Tanque, Combustivel and
 * parent ConsultaMedicaoFisica.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemConsultaMedicaoFisicaMap : ClassMap<ItemConsultaMedicaoFisica>
    {
        public ItemConsultaMedicaoFisicaMap()
        {
            Table("IT_CONSULTA_MED_FIS");
            Id(x => x.Id).Column("IT_CONSULTA_MED_FIS_ID").UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_IT_CONSULTA_MED_FIS_ID");
            Map(x => x.Volume).Column("VOLUME");
            Map(x => x.CodigoAutomacao).Column("CODIGO_AUTOMACAO").Length(2);
            Map(x => x.VolumeComplementar).Column("VOLUME_COMPLEMENTAR");
            Map(x => x.DataHoraLeitura).Column("DAT_HOR_LEITURA");
            References<Tanque>(x => x.Tanque).Column("TANQUE_ID").ForeignKey("FK_CONSULTA_MED_FIS_TANQUE");
            References<Combustivel>(x => x.Combustivel).Column("COMBUSTIVEL_ID").ForeignKey("FK_CONSULTA_MED_FIS_COMB");
            // Many items point to one ConsultaMedicaoFisica through CONSULTA_MED_FIS_ID, and this
            // map defines the link only from the item side.
            References<ConsultaMedicaoFisica>(x => x.ConsultaMedicaoFisica).Column("CONSULTA_MED_FIS_ID").ForeignKey("FK_IT_CONSULTA_MED_FIS_CONS");
        }
    }
}
