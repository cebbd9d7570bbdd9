/*
 * Maps ServicoNivel1 to SERVICO_NIVEL1 with a caller-assigned key, a required description of up to
 * 20 characters and an optional credit account id.
 */
using System;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate da classe ServicoNivel1
    /// </summary>
    public class ServicoNivel1Map : ClassMap<ServicoNivel1>
    {
        /// <summary>
        /// Construtor do Mapping
        /// </summary> 
        public ServicoNivel1Map()
        {
            Table("SERVICO_NIVEL1");
            // No generator supplies the id, so the caller sets it; an id of 0 marks the object as
            // not yet saved.
            Id(x => x.Id, "SERVICO_NIVEL1_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.Descricao, "DESCRICAO").Length(20).Not.Nullable();
            Map(x => x.IdContaContabilCredito, "CONTA_ID_CREDITO");
        }
    }
}
