/*
 * Maps CRMBonus to CRM_BONUS, one record per sale that went through the loyalty bonus: the
 * service's user, campaign, bonus, order and sale ids, the used/cancelled flags, and the bonus
 * value, phone, bonus SKUs and items in their encoded forms.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data.Mapping.Conventions;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class CRMBonusMap : ClassMap<CRMBonus>
    {
        public CRMBonusMap()
        {
            Table("CRM_BONUS");
            Id(x => x.Id, "CRM_BONUS_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_CRM_BONUS_ID");
            Map(x => x.IdUsuario, "ID_USUARIO").Length(Domains.CRMBONUS_IDENTIFICADOR);
            Map(x => x.IdCampanha, "ID_CAMPANHA").Length(Domains.CRMBONUS_CAMPANHA_ID);
            Map(x => x.UsouBonus, "USOU_BONUS");
            Map(x => x.PinMaster, "PIN_MASTER");
            Map(x => x.IdBonus, "ID_BONUS").Length(Domains.CRMBONUS_IDENTIFICADOR);
            Map(x => x.IdPedido, "ID_PEDIDO").Length(Domains.CRMBONUS_IDENTIFICADOR);
            Map(x => x.IdVendaCRMBonus, "ID_VENDA_CRM_BONUS").Length(Domains.CRMBONUS_VENDA_ID);
            Map(x => x.Cancelado, "CANCELADO");
            Map(x => x.ValorBonusCriptografado, "VALOR_BONUS").Length(Domains.BASE64);
            Map(x => x.NumeroTelefoneCriptografado, "NUMERO_TELEFONE").Length(Domains.BASE64);
            Map(x => x.SkuBonusCompactado, "SKU_BONUS").CustomType("BinaryBlob");
            Map(x => x.ItensCompactado, "ITENS").CustomType("BinaryBlob");
            References(x => x.Venda, "VENDA_ID").ForeignKey("FK_CRM_BONUS_VENDA");
        }
    }
}
