/*
 * Maps CBSIBS onto ALIQUOTA_CBS_IBS_UF, with caller-assigned ids. Each row holds CBS, state IBS
 * and municipal IBS percentages alongside a state, a CST and a tax classification, and links to a
 * product and a fuel record. CBSIBSDiferidoMap mirrors this layout and adds deferral and reduction
 * columns.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class CBSIBSMap : ClassMap<CBSIBS>
    {
        public CBSIBSMap()
        {
            Table("ALIQUOTA_CBS_IBS_UF");
            Id(x => x.Id, "ALIQUOTA_CBS_IBS_UF_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.UF, "UF").Length(2);
            Map(x => x.CST, "CST").Length(5);
            Map(x => x.ClassificacaoTributaria, "CLASS_TRIB").Length(20);
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_ALIQUOTA_CBS_IBS_UF_PROD");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ALIQUOTA_CBS_IBS_UF_COMB");
            Map(x => x.PerCBS, "P_CBS");
            Map(x => x.PerIBSEstadual, "P_IBS_ESTADUAL");
            Map(x => x.PerIBSMunicipal, "P_IBS_MUNICIPAL");
        }
    }
}
