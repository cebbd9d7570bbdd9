/*
 * Maps payment terms to PRAZO with an assigned id, up to three day values, closing settings and an
 * optional subtype link.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PrazoMap : ClassMap<Prazo>
    {
        public PrazoMap()
        {
            Table("PRAZO");

            // Unlike the other maps, no unsaved value is given for this assigned id.
            Id(x => x.Id, "PRAZO_ID").GeneratedBy.Assigned();
            Map(x => x.Descricao, "DESCRICAO").Length(25).Not.Nullable();
            Map(x => x.TipoFechamento, "TIPO_FECHAMENTO");
            Map(x => x.Dia1, "DIA_1");
            Map(x => x.Dia2, "DIA_2");
            Map(x => x.Dia3, "DIA_3");
            Map(x => x.Fechamento, "SN_FECHAMENTO").Not.Nullable();
            Map(x => x.TipoPreco, "TIPO_PRECO").Length(1);
            References(x => x.SubtipoPrazo, "SUB_TIPO_PRAZO_ID").Nullable().ForeignKey("FK_PRAZO_SUB_TIPO_PRAZO");
        }
    }
}
