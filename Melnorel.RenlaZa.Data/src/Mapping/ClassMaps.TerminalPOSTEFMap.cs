/*
 * Stores TERMINAL_POS_TEF rows as entities keyed by a sequence.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// The entity is named in full because, inside this namespace, a bare TerminalPOSTEF would
    /// resolve to this map class.
    /// </summary>
    public class TerminalPOSTEF : ClassMap<Melnorel.RenlaZa.Data.TerminalPOSTEF>
    {
        public TerminalPOSTEF()
        {
            Table("TERMINAL_POS_TEF");

            Id(x => x.Id, "TERMINAL_POS_TEF_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TERMINAL_POS_TEF_ID");

            Map(x => x.Terminal, "TERMINAL").Length(20);
        }
    }
}
