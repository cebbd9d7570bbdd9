/*
 * Maps Telefone to TELEFONE with a sequence-generated key, a required type and number, an optional
 * note, PFWIN_ID, a replicate flag, and a link to the owning person.
 */
using System;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class TelefoneMap : ClassMap<Telefone>
    {
        public TelefoneMap()
        {
            Table("TELEFONE");
            Id(x => x.Id, "TELEFONE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TELEFONE_ID");
            Map(x => x.TipoTelefone, "TIPO_TELEFONE").Not.Nullable();
            Map(x => x.NumeroTelefone, "NUM_TELEFONE").Length(15).Not.Nullable();
            Map(x => x.Observacao, "OBSERVACAO").Length(20);
            Map(x => x.PFWinId, "PFWIN_ID");
            Map(x => x.Replicar, "SN_REPLICAR");

            // With cascade none, saving a phone never saves its person; the person must be
            // persisted first or the flush fails on a transient reference.
            References(x => x.Pessoa, "PESSOA_ID")
                .ForeignKey("FK_TELEFONE_PESSOA")
                .Cascade.None();
        }
    }
}
