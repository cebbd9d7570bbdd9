/*
 * Maps ChequeEmitido to table CHEQUE_EMITIDO with a sequence key, date, status-flag and amount
 * columns, and many-to-one links to ContaCorrente and ItemTrocoOperacao.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	#region ChequeEmitidoMap
	public class ChequeEmitidoMap : ClassMap<ChequeEmitido>
	{
		public ChequeEmitidoMap()
		{
            Table("CHEQUE_EMITIDO");
            
            Id(x => x.Id, "CHEQUE_EMITIDO_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_CHEQUE_EMITIDO_ID");
            Map(x => x.DataMovimento, "DAT_MOVIMENTO");
            // Turno and NumeroPDV map to plain TURNO_ID and PDV_ID columns rather than references,
            // so no entity is loaded and no foreign key is declared for them.
            Map(x => x.Turno, "TURNO_ID");
            Map(x => x.NumeroPDV, "PDV_ID");
            // The declared lengths bound the columns in schema generation: 8 for NUMERO_CHEQUE, 1
            // for TIPO, 40 for NOMINAL and 100 for OBSERVACAO.
            Map(x => x.NumeroCheque,"NUMERO_CHEQUE").Length(8);
            Map(x => x.DataDeposito,"DAT_DEPOSITO");
            Map(x => x.DataCompensado,"DAT_COMPENSADO");
            Map(x => x.Tipo,"TIPO").Length(1);
            Map(x => x.Pendente,"SN_PENDENTE");
            Map(x => x.Cancelado,"SN_CANCELADO");
            Map(x => x.Impresso,"SN_IMPRESSO");
            Map(x => x.Nominal,"NOMINAL").Length(40);
            Map(x => x.Observacao,"OBSERVACAO").Length(100);
            Map(x => x.ValorTotal,"VAL_TOTAL");
            Map(x => x.DataInclusao,"DAT_INCLUSAO");
            Map(x => x.PreenchidoCFWIN,"SN_PREENCHIDO_CFWIN");
            Map(x => x.PFWinId,"PFWIN_ID");
            
            References(x => x.ContaCorrente, "CONTA_CORRENTE_ID").ForeignKey("FK_CHQ_EMIT_CONTA_CORRENTE");            
            References(x => x.ItemTrocoOperacao, "ITEM_TROCO_OPERACAO_ID").ForeignKey("FK_CHQ_EMIT_IT_TROCO_OP");
        }
	}
	#endregion ChequeEmitido

}
