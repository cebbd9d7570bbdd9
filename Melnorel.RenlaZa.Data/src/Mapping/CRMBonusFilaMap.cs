/*
 * Maps CRMBonusFila to CRM_BONUS_FILA, the queue of CRM Bonus operations to retry: type,
 * situation, attempts, inclusion and last attempt times and the CRMBonus record it acts on.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class CRMBonusFilaMap : ClassMap<CRMBonusFila>
    {
        public CRMBonusFilaMap()
        {
            Table("CRM_BONUS_FILA");
            Id(x => x.Id, "CRM_BONUS_FILA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_CRM_BONUS_FILA_ID");
            Map(x => x.TipoNumerico, "TIPO");
            Map(x => x.SituacaoNumerico, "SITUACAO");
            Map(x => x.Tentativas, "TENTATIVAS");
            Map(x => x.DataInclusao, "DATA_INCLUSAO");
            Map(x => x.DataHoraUltimaTentativa, "DATA_HORA_ULTIMA_TENTATIVA");
            References(x => x.CRMBonus, "CRM_BONUS_ID").ForeignKey("FK_CRM_BONUS_FILA_CRM_BONUS");
        }
    }
}
