/*
 * Maps FichaPreConta to FICHA_PRE_CONTA. Each ticket is found by an indexed barcode and carries a
 * numeric situation, the terminal editing it, active and reservation flags, and a PreConta
 * reference.
 */
using System;
using System.Linq;

using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class FichaPreContaMap : ClassMap<FichaPreConta>
    {
        public FichaPreContaMap()
        {
            this.Table("FICHA_PRE_CONTA");

            // The key is assigned, so the caller sets Id before saving. Because 0 is read as
            // unsaved, 0 cannot serve as a real key.
            this.Id(x => x.Id, "FICHA_PRE_CONTA_ID").UnsavedValue(0).GeneratedBy.Assigned();
            this.Map(x => x.CodigoBarras, "CODIGO_BARRAS").Length(20).Index("IDX_FICHA_COD_BARRAS");
            this.Map(x => x.SituacaoNumerica, "SITUACAO");
            this.Map(x => x.NumeroTerminalEditando, "NUM_TERM_EDICAO");
            this.Map(x => x.Ativa, "SN_ATIVA");
            this.Map(x => x.MotivoInativacao, "MOTIVO_INATIVACAO").Length(50);
            this.Map(x => x.ReservadaParaSaldoRemanescente, "RESERVADA_SALDO_REMANESC");
            this.References(x => x.PreConta, "PRE_CONTA_ID").ForeignKey("FK_FICHA_PRE_CONTA_PRE_CONTA");
            this.Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
            this.Map(x => x.ReservadaParaIntegradorExterno, "RESERVADA_INTEGR_EXTERNO");
        }
    }
}
