/*
 * Maps Banco to BANCO with an assigned Id and a required name of up to 50 characters.
 */
using System;

using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class BancoMap : ClassMap<Banco>
    {
        public BancoMap()
        {
            this.Table("BANCO");

            this.Id(x => x.Id, "BANCO_ID").GeneratedBy.Assigned();
            // Not.Nullable gives a NOT NULL column, and NHibernate rejects a null name before the
            // insert.
            this.Map(x => x.NomeBanco, "NOM_BANCO").Length(50).Not.Nullable();
        }
    }
}
