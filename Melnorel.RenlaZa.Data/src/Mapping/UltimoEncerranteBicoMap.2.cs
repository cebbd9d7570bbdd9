/*
 * Maps the last encerrante reading recorded for each Bico to ULT_ENCERRANTE_BICO, together with
 * its timestamp. It also keeps the id of the last abastecimento received from the automation as a
 * plain number rather than a reference.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class UltimoEncerranteBicoMap : ClassMap<UltimoEncerranteBico>
    {
        public UltimoEncerranteBicoMap()
        {
            Table("ULT_ENCERRANTE_BICO");

            Id(x => x.Id, "ULT_ENCERRANTE_BICO_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_ULT_ENCERRANTE_BICO_ID");

            Map(x => x.UltimoEncerrante, "ENCERRANTE");

            Map(x => x.IdUltimoAbastecimentoRecebidoAutomacao, "ULT_ABAST_RECEBIDO_ID");

            Map(x => x.DataHoraUltimoEncerrante, "DATA_HORA_ULTIMO_ENCERRANTE");

            References(x => x.Bico, "BICO_ID")
                .ForeignKey("FK_ULT_ENC_BICO_BICO");
        }
    }
}
