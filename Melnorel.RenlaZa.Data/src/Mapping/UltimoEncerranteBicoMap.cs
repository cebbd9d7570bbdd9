/*
 * Maps UltimoEncerranteBico to ULT_ENCERRANTE_BICO. Each row holds a closing reading, the id of
 * the last fueling received from automation and its time, linked to a Bico through BICO_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate da classe UltimoEncerranteBico
    /// </summary>
    public class UltimoEncerranteBicoMap : ClassMap<UltimoEncerranteBico>
    {
        /// <summary>
        /// Construtor do Mapping
        /// </summary> 
        public UltimoEncerranteBicoMap()
        {
            Table("ULT_ENCERRANTE_BICO");

            // Ids come from GEN_ULT_ENCERRANTE_BICO_ID; 0 marks a row not yet saved.
            Id(x => x.Id, "ULT_ENCERRANTE_BICO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ULT_ENCERRANTE_BICO_ID");
            Map(x => x.UltimoEncerrante, "ENCERRANTE");
            Map(x => x.IdUltimoAbastecimentoRecebidoAutomacao, "ULT_ABAST_RECEBIDO_ID");
            Map(x => x.DataHoraUltimoEncerrante, "DATA_HORA_ULTIMO_ENCERRANTE");

            // The reference has no cascade and no uniqueness constraint, so the mapping by itself
            // allows several rows per Bico.
            References(x => x.Bico, "BICO_ID").ForeignKey("FK_ULT_ENC_BICO_BICO");
        }
    }
}
