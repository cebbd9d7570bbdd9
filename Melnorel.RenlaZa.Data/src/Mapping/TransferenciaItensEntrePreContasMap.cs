/*
 * Maps TransferenciaItensEntrePreContas to TRANSF_ITENS_PRE_CONTA, recording the source and
 * destination ficha ids, the moved item and the transfer time.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class TransferenciaItensEntrePreContasMap : ClassMap<TransferenciaItensEntrePreContas>

    {
        public TransferenciaItensEntrePreContasMap()
        {
            Table("TRANSF_ITENS_PRE_CONTA");

            Id(x => x.Id, "TRANSF_ITENS_PRE_CONTA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TRANSF_ITENS_PRE_CONTA_ID");
            // Origin and destination are plain id values rather than references, so no foreign key
            // is declared for them and loading a row does not load either ficha.
            Map(x => x.IdFichaOrigem, "ID_FICHA_ORIGEM");
            Map(x => x.IdFichaDestino, "ID_FICHA_DESTINO");                        

            References(x => x.ItemTransferido, "ITEM_PRE_CONTA_ID").ForeignKey("FK_TRANSF_ITENS_PRE_CONTA_IPC");
            Map(x => x.DataHoraTransferencia, "DAT_HORA_TRANSF");

        }
    }
}
