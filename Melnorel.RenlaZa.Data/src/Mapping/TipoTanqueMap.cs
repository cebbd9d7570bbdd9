/*
 * Maps TipoTanque to TIPO_TANQUE with a caller-assigned key, a required description of up to 20
 * characters and an optional capacity.
 */
using System;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate da classe TipoTanque
    /// </summary>
    public class TipoTanqueMap : ClassMap<TipoTanque>
    {
        /// <summary>
        /// Construtor do Mapping
        /// </summary> 
        public TipoTanqueMap()
        {
            Table("TIPO_TANQUE");
            // Id 0 means unsaved; any other id is set by the caller.
            Id(x => x.Id, "TIPO_TANQUE_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.Descricao, "DESCRICAO").Length(20).Not.Nullable();
            Map(x => x.Capacidade, "CAPACIDADE");
        }
    }
}
