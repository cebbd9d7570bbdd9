/*
 * Maps ControleEncerrantesPAF to CONTR_ENCERRANTES_PAF. For each nozzle it pairs the totalizer
 * reading and fueling id at the last RZ with the most recent ones, plus the total quantity fueled
 * in the period.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ControleEncerrantesPAFMap : ClassMap<ControleEncerrantesPAF>
    {
        public ControleEncerrantesPAFMap()
        {

            Table("CONTR_ENCERRANTES_PAF");

            Id(x => x.Id, "CONTR_ENCERRANTES_PAF_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_CONTR_ENCERRANTES_PAF_ID");

            References(x => x.Bico, "BICO_ID").ForeignKey("FK_CONTR_ENCERRANTES_PAF_BICO");
            // The fueling ids here are stored as plain numbers, not references, so no foreign key
            // ties them to a fueling table.
            Map(x => x.IdUltimoAbastecimentoUltimaRZ, "ID_ULTIMO_ABASTEC_ULTIMA_RZ");
            Map(x => x.EncerranteUltimaRZ, "ENCERRANTE_ULTIMA_RZ");
            Map(x => x.IdUltimoAbastecimentoAtual, "ID_ABASTEC_MAIS_RECENTE");
            Map(x => x.EncerranteAtual, "ENCERRANTE_MAIS_RECENTE");
            Map(x => x.QuantidadeTotalAbastecidaPeriodo, "QTD_TOTAL_ABASTEC_PERIODO");
            Map(x => x.IdUltimoAbastecimentoPendente, "ULTIMO_ABAST_PENDENTE_ID");

        }
    }
}
