/*
 * Maps RedeAdministradoraCartao to REDE_ADMINISTRADORA_CARTAO with a key the application assigns
 * in REDE_ADMINISTRADORA_ID. It also holds a description of at most 30 characters.
 */
namespace Melnorel.RenlaZa.Data.Mapping
{
    using FluentNHibernate.Mapping;

    public class RedeAdministradoraCartaoMap : ClassMap<RedeAdministradoraCartao>
    {
        public RedeAdministradoraCartaoMap()
        {
            Table("REDE_ADMINISTRADORA_CARTAO");
            Id(x => x.Id, "REDE_ADMINISTRADORA_ID")
                .UnsavedValue("0")
                .GeneratedBy
                .Assigned();
            Map(x => x.Descricao, "DESCRICAO").Length(30);
        }
    }
}
