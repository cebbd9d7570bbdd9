/*
 * Maps ControleNumeroSequencial to CONTROLE_NUM_SEQ, which holds the next number for each pair of
 * sequence type and reference. This mapping only stores the number and adds no increment logic.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ControleNumeroSequencialMap : ClassMap<ControleNumeroSequencial>
    {
        public ControleNumeroSequencialMap()
        {
            Table("CONTROLE_NUM_SEQ");

            // Ids come from GEN_CONTROLE_NUM_SEQ_ID, and 0 marks an unsaved row.
            Id(x => x.Id, "CONTROLE_NUM_SEQ_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_CONTROLE_NUM_SEQ_ID");

            Map(x => x.TipoNumeroSequencialNumerico, "TIPO_NUMERO");
            Map(x => x.Referencia, "REFERENCIA");
            Map(x => x.ProximoNumero, "PROXIMO_NUMERO");
        }
    }
}
