/*
 * Maps a combo group to TB_COMBO_GRUPO: a group within a required ComboMix, with assigned key,
 * description, value, item quantity and variable flag, owning its ComboGrupoItem rows.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ComboGrupoMap : ClassMap<ComboGrupo>
    {
        public ComboGrupoMap()
        {
            Table("TB_COMBO_GRUPO");

            References(x => x.ComboMix, "ID_COMBO_MIX").ForeignKey("FK_COMBO_MIX").Index("IDX_COMBO_GRUPO_COMBO_MIX").Not.Nullable();
            Id(x => x.Id, "ID_GRUPO_MIX").GeneratedBy.Assigned();
            Map(x => x.Descricao, "DESC_GRUPO_MIX").Length(100).Not.Nullable();
            Map(x => x.Valor, "VL_COMBO_GRUPO");
            Map(x => x.Quantidade, "QTDE_ITENS").Not.Nullable();
            Map(x => x.GrupoVariavel, "GRUPO_VARIAVEL").Not.Nullable();

            // Not inverse, so NHibernate also sets the items' ID_GRUPO_MIX from this side;
            // Cascade.All saves and deletes the items with the group.
            HasMany<ComboGrupoItem>(x => x.Itens).Cascade.All().KeyColumn("ID_GRUPO_MIX").AsSet();
        }
    }
}
