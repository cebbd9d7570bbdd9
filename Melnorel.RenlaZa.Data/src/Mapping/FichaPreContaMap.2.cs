/*
 * Maps FichaPreConta to table FICHA_PRE_CONTA with an assigned key, a barcode, a status, the
 * editing terminal, an active flag with its reason, and a link to its PreConta.
 */
using FluentNHibernate.Mapping;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class FichaPreContaMap : ClassMap<FichaPreConta>
    {
        public FichaPreContaMap()
        {
            Table("FICHA_PRE_CONTA");
            Id(x => x.Id, "FICHA_PRE_CONTA_ID").UnsavedValue(0).GeneratedBy.Assigned();
            // IDX_FICHA_COD_BARRAS speeds lookups by barcode. It is not declared unique, so two
            // rows can hold the same code.
            Map(x => x.CodigoBarras, "CODIGO_BARRAS").Length(20).Index("IDX_FICHA_COD_BARRAS");
            Map(x => x.SituacaoNumerica, "SITUACAO");
            Map(x => x.NumeroTerminalEditando, "NUM_TERM_EDICAO");
            Map(x => x.Ativa, "SN_ATIVA");
            Map(x => x.MotivoInativacao, "MOTIVO_INATIVACAO").Length(50);
            Map(x => x.ReservadaParaSaldoRemanescente, "RESERVADA_SALDO_REMANESC");
            References(x => x.PreConta, "PRE_CONTA_ID").ForeignKey("FK_FICHA_PRE_CONTA_PRE_CONTA");
        }
    }
}
