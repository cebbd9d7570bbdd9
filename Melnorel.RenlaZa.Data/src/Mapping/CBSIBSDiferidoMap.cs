/*
 * Maps CBSIBSDiferido onto ALIQUOTA_CBS_IBS_UF_DIF. Each row has a state, a CST and a tax
 * classification, links to a product and a fuel record, and stores deferral and reduction
 * percentages for CBS, state IBS and municipal IBS.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class CBSIBSDiferidoMap : ClassMap<CBSIBSDiferido>
    {
        public CBSIBSDiferidoMap()
        {
            Table("ALIQUOTA_CBS_IBS_UF_DIF");
            // Ids are assigned, not generated, so callers set Id before saving; 0 still marks the
            // row as unsaved.
            Id(x => x.Id, "ALIQUOTA_CBS_IBS_UF_DIF_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.UF, "UF").Length(2);
            Map(x => x.CST, "CST").Length(5);
            Map(x => x.ClassificacaoTributaria, "CLASS_TRIB").Length(20);
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_ALIQ_CBS_IBS_UF_DIF_PROD");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ALIQ_CBS_IBS_UF_DIF_COMB");
            Map(x => x.PerCBSDif, "P_CBS_DIF");
            Map(x => x.PerIBSEstadualDif, "P_IBS_ESTADUAL_DIF");
            Map(x => x.PerIBSMunicipalDif, "P_IBS_MUNICIPAL_DIF");
            Map(x => x.PerCBSRed, "P_CBS_RED");
            Map(x => x.PerIBSEstadualRed, "P_IBS_ESTADUAL_RED");
            Map(x => x.PerIBSMunicipalRed, "P_IBS_MUNICIPAL_RED");
        }
    }
}
