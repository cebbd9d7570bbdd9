/*
 * Maps BandeiraCartao to table BANDEIRA_CARTAO, with a caller-assigned key and a description of at
 * most 30 characters.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class BandeiraCartaoMap : ClassMap<BandeiraCartao>
    {
        public BandeiraCartaoMap()
        {
            Table("BANDEIRA_CARTAO");
            // UnsavedValue(0) makes NHibernate treat an Id of 0 as a new row, so a real key must
            // be set first.
            Id(bandeiraCartao => bandeiraCartao.Id).Column("BANDEIRA_CARTAO_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(bandeiraCartao => bandeiraCartao.Descricao).Column("DESCRICAO").Length(30);
        }
}
}
