/*
 * Maps BandeiraCartao to BANDEIRA_CARTAO: an assigned Id where 0 means unsaved, a description of
 * up to 30 characters, and COD_BANDEIRA_SEFAZ.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class BandeiraCartaoMap : ClassMap<BandeiraCartao>
    {
        public BandeiraCartaoMap()
        {
            this.Table("BANDEIRA_CARTAO");

            this.Id(x => x.Id, "BANDEIRA_CARTAO_ID").UnsavedValue(0).GeneratedBy.Assigned();
            this.Map(x => x.Descricao, "DESCRICAO").Length(30);
            this.Map(x => x.Cod_Bandeira_Sefaz, "COD_BANDEIRA_SEFAZ");
        }
    }
}
