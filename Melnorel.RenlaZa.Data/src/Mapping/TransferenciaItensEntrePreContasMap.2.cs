/*
 * Maps TransferenciaItensEntrePreContas onto TRANSF_ITENS_PRE_CONTA with a sequence key, recording
 * the item moved, the origin and destination ficha ids, and the time of the transfer.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class TransferenciaItensEntrePreContasMap : FluentNHibernate.Mapping.ClassMap<TransferenciaItensEntrePreContas>
	{
		public TransferenciaItensEntrePreContasMap()
		{
			this.Table("TRANSF_ITENS_PRE_CONTA");
			this.Id(x => x.Id, "TRANSF_ITENS_PRE_CONTA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_TRANSF_ITENS_PRE_CONTA_ID");
			// The ficha ids are plain values, not references, so no foreign key ties them, and
			// only the item is a reference.
			this.Map(x => x.IdFichaOrigem, "ID_FICHA_ORIGEM");
			this.Map(x => x.IdFichaDestino, "ID_FICHA_DESTINO");
			this.References(x => x.ItemTransferido, "ITEM_PRE_CONTA_ID").ForeignKey("FK_TRANSF_ITENS_PRE_CONTA_IPC");
			this.Map(x => x.DataHoraTransferencia, "DAT_HORA_TRANSF");
		}
	}
}
