/*
 * Maps issued cheques to CHEQUE_EMITIDO: movement date, shift and PDV, cheque number, deposit and
 * clearing dates, type, pending, cancelled and printed flags, payee, notes, total, inclusion date,
 * CFWIN and PFWIN values, and links to a current account and a change-operation item.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Mapeamento NHibernate para a entidade ChequeEmitido
    /// </summary>
    public class ChequeEmitidoMap : ClassMap<ChequeEmitido>
    {
        /// <summary>
        /// Construtor com o mapeamento
        /// </summary>
        public ChequeEmitidoMap()
        {
            Table("CHEQUE_EMITIDO");

            Id(x => x.Id, "CHEQUE_EMITIDO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_CHEQUE_EMITIDO_ID");

            Map(x => x.DataMovimento, "DAT_MOVIMENTO");
            // Turno and NumeroPDV are plain values, not references, even though their columns end
            // in _ID, so nothing is loaded through them.
            Map(x => x.Turno, "TURNO_ID");
            Map(x => x.NumeroPDV, "PDV_ID");

            Map(x => x.NumeroCheque, "NUMERO_CHEQUE").Length(8);
            Map(x => x.DataDeposito, "DAT_DEPOSITO");
            Map(x => x.DataCompensado, "DAT_COMPENSADO");
            // TIPO holds a single character.
            Map(x => x.Tipo, "TIPO").Length(1);
            Map(x => x.Pendente, "SN_PENDENTE");
            Map(x => x.Cancelado, "SN_CANCELADO");
            Map(x => x.Impresso, "SN_IMPRESSO");
            Map(x => x.Nominal, "NOMINAL").Length(40);
            Map(x => x.Observacao, "OBSERVACAO").Length(100);
            Map(x => x.ValorTotal, "VAL_TOTAL");
            Map(x => x.DataInclusao, "DAT_INCLUSAO");
            Map(x => x.PreenchidoCFWIN, "SN_PREENCHIDO_CFWIN");
            Map(x => x.PFWinId, "PFWIN_ID");

            References(x => x.ContaCorrente, "CONTA_CORRENTE_ID").ForeignKey("FK_CHQ_EMIT_CONTA_CORRENTE");
            // Linked through ITEM_TROCO_OPERACAO_ID; with no Not.Nullable, the column may be
            // empty.
            References(x => x.ItemTrocoOperacao, "ITEM_TROCO_OPERACAO_ID").ForeignKey("FK_CHQ_EMIT_IT_TROCO_OP");
        }
    }
}
