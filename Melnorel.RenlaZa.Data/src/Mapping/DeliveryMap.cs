/*
 * Maps Delivery to DELIVERY, storing a store id, client credentials and a user login under an id
 * the caller assigns.
 */
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// ClassMap is fully qualified because this file does not import FluentNHibernate.Mapping.
    /// </summary>
    public class DeliveryMap : FluentNHibernate.Mapping.ClassMap<Delivery>
    {
        public DeliveryMap()
        {
            Table("DELIVERY");

            // Id maps to PRE_CONTA_ID and must be set before saving, since Assigned generates
            // nothing.
            Id(x => x.Id, "PRE_CONTA_ID")
              .UnsavedValue(0)
              .GeneratedBy.Assigned();

            Map(x => x.IdLoja, "ID_LOJA").Length(255);
            Map(x => x.ClientId, "CLIENT_ID").Length(255);
            Map(x => x.ClientSecret, "CLIENT_SECRET").Length(255);
            Map(x => x.Usuario, "USUARIO").Length(255);
            Map(x => x.Senha, "SENHA").Length(255);
        }
    }
}
