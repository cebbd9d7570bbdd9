/*
 * Maps a combo promotion to TB_COMBO_MIX: an assigned key, description, promotion start and end
 * dates, a custom combo total, mix code, mix description and transaction text, a one-character
 * status and the change date, owning its ComboGrupo rows.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ComboMixMap : ClassMap<ComboMix>
    {
        public ComboMixMap()
        {
            Table("TB_COMBO_MIX");

            Id(x => x.Id, "ID_COMBO_MIX").GeneratedBy.Assigned();
                Map(x => x.Descricao, "DESC_COMBO_MIX").Length(100).Not.Nullable();
                // Start and end dates carry no Not.Nullable, so a promotion may have neither.
                Map(x => x.DataInicioPromocao, "DTINICIO_PROMO");
                Map(x => x.DataFinalPromocao, "DTFIM_PROMO");
                Map(x => x.ValorTotalComboCustomizado, "VL_TOTAL_COMBO_CUSTOMIZADO").Not.Nullable();
                Map(x => x.CodigoMix, "CD_MIX").Length(20);
                Map(x => x.DescricaoMix, "DESC_MIX").Length(80);
                Map(x => x.TransacaoMix, "TRS_MIX").Length(60);
                Map(x => x.Status, "STATUS").Length(1).Not.Nullable();
                Map(x => x.DataAlteracao, "DT_ALTERACAO").Not.Nullable();

            // Cascade.All carries saves and deletes to each ComboGrupo and, through that map, on
            // to their items; not inverse, so the groups' ID_COMBO_MIX is also set from here.
            HasMany<ComboGrupo>(x => x.Grupos).Cascade.All().KeyColumn("ID_COMBO_MIX").AsSet();
        }
    }
}
