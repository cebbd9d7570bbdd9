/*
 * Maps a card network to REDE_ADMINISTRADORA_CARTAO, with an application-assigned key and a
 * description of at most 30 characters.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class RedeAdministradoraCartaoMap : ClassMap<RedeAdministradoraCartao>
    {
        public RedeAdministradoraCartaoMap()
        {
            Table("REDE_ADMINISTRADORA_CARTAO");

            Id(x => x.Id, "REDE_ADMINISTRADORA_ID")
                .UnsavedValue(0)
                .GeneratedBy.Assigned();

            Map(x => x.Descricao, "DESCRICAO").Length(30);
        }
    }
}
