/*
 * Maps ControleNumeroSequencial to table CONTROLE_NUM_SEQ, storing TIPO_NUMERO, REFERENCIA and
 * PROXIMO_NUMERO in each row under a sequence key.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
    #region ControleNumeroSequencialMap 
    public class ControleNumeroSequencialMap : ClassMap<ControleNumeroSequencial>
    {
        public ControleNumeroSequencialMap()
        {
            Table("CONTROLE_NUM_SEQ");

            Id(x => x.Id, "CONTROLE_NUM_SEQ_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_CONTROLE_NUM_SEQ_ID");
            Map(x => x.TipoNumeroSequencialNumerico, "TIPO_NUMERO");
            Map(x => x.Referencia, "REFERENCIA");
            // PROXIMO_NUMERO is an ordinary mapped column with no generator, so its value changes
            // only when a loaded entity is updated and flushed.
            Map(x => x.ProximoNumero, "PROXIMO_NUMERO");                        
        }
    }
    #endregion ControleNumeroSequencialMap 
}
