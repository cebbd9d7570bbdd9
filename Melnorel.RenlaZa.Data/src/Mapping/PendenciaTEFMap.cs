/*
 * Maps a pending card-payment operation to PENDENCIA_TEF with a sequence key. It records the
 * operation's identification, time, till, TEF system, NSU, function, value and action, plus
 * correspondent-banking type and completion. Flags and optional references show whether it belongs
 * to a sale, receita, settlement or exchange of payment methods.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PendenciaTEFMap : ClassMap<PendenciaTEF>
    {
        public PendenciaTEFMap()
        {
            Table("PENDENCIA_TEF");

            Id(x => x.Id, "PENDENCIA_TEF_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_PENDENCIA_TEF_ID");

            Map(x => x.IdentificacaoOperacao, "CUPOM_OPERACAO");
            Map(x => x.DataHoraOperacao, "DATAHORA_OPERACAO");
            // PDV_ID is a plain number rather than a reference to PDVMap's entity, so no foreign
            // key to PDV is generated for it.
            Map(x => x.IdPDV, "PDV_ID");
            Map(x => x.PagamentoReceita, "SN_PAGAMENTO_RECEITA");
            Map(x => x.PagamentoQuitacao, "SN_PAGAMENTO_QUITACAO");
            Map(x => x.PagamentoTrocaFormasPgto, "SN_PAGAMENTO_TROCA_FP");
            // These numeric columns store enum-like values as integers, so reordering the values
            // that feed them would change how existing rows read back.
            Map(x => x.TipoOperacaoCorrespondenteBancarioNumerico, "TIPO_OPERACAO_CORBAN");
            Map(x => x.OperacaoCorrespondenteBancarioConcluida, "OPERACAO_CORBAN_CONCLUIDO");
            Map(x => x.SistemaTEFNumerico, "SISTEMA_TEF");
            Map(x => x.NSUSistemaTEF, "NSU_TRANSACAO").Length(36);
            Map(x => x.FuncaoEspecificaTEFNumerica, "FUNCAO_TEF");
            Map(x => x.Valor, "VALOR");
            Map(x => x.AcaoNumerico, "ACAO");

            References(x => x.Venda, "VENDA_ID").ForeignKey("FK_PENDENCIA_TEF_VENDA");
            References(x => x.Receita, "RECEITA_ID").ForeignKey("FK_PENDENCIA_TEF_RECEITA");
            References(x => x.Quitacao, "QUITACAO_ID").ForeignKey("FK_PENDENCIA_TEF_QUITACAO");
            References(x => x.TrocaFormasPgto, "TROCA_FORMAS_PGTO_ID").ForeignKey("FK_PENDENCIA_TEF_TROCA_FP");
        }
    }
}
