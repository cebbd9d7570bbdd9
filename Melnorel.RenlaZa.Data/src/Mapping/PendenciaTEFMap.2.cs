/*
 * Maps PendenciaTEF to PENDENCIA_TEF with keys drawn from GEN_PENDENCIA_TEF_ID. It records an
 * operation's identification, time, PDV number, TEF system, NSU and function. It also holds flags
 * for Receita, Quitacao and TrocaFormasPgto payments and the CORBAN operation type and completion.
 * Optional links point to the Venda, Receita, Quitacao or TrocaFormasPgto involved.
 */
namespace Melnorel.RenlaZa.Data.Mapping
{
    using FluentNHibernate.Mapping;

    public class PendenciaTEFMap : ClassMap<PendenciaTEF>
    {
        public PendenciaTEFMap()
        {
            Table("PENDENCIA_TEF");
            Id(x => x.Id, "PENDENCIA_TEF_ID")
                .UnsavedValue("0")
                .GeneratedBy
                .Sequence("GEN_PENDENCIA_TEF_ID");

            Map(x => x.IdentificacaoOperacao, "CUPOM_OPERACAO");
            Map(x => x.DataHoraOperacao, "DATAHORA_OPERACAO");
            // PDV_ID is stored as a plain value, not a reference, so no foreign key ties it to the
            // PDV table.
            Map(x => x.IdPDV, "PDV_ID");
            Map(x => x.PagamentoReceita, "SN_PAGAMENTO_RECEITA");
            Map(x => x.PagamentoQuitacao, "SN_PAGAMENTO_QUITACAO");
            Map(x => x.PagamentoTrocaFormasPgto, "SN_PAGAMENTO_TROCA_FP");
            Map(x => x.TipoOperacaoCorrespondenteBancarioNumerico, "TIPO_OPERACAO_CORBAN");
            Map(x => x.OperacaoCorrespondenteBancarioConcluida, "OPERACAO_CORBAN_CONCLUIDO");
            Map(x => x.SistemaTEFNumerico, "SISTEMA_TEF");
            Map(x => x.NSUSistemaTEF, "NSU_TRANSACAO").Length(20);
            Map(x => x.FuncaoEspecificaTEFNumerica, "FUNCAO_TEF");
            References(x => x.Venda, "VENDA_ID").ForeignKey("FK_PENDENCIA_TEF_VENDA");
            References(x => x.Receita, "RECEITA_ID").ForeignKey("FK_PENDENCIA_TEF_RECEITA");
            References(x => x.Quitacao, "QUITACAO_ID").ForeignKey("FK_PENDENCIA_TEF_QUITACAO");
            References(x => x.TrocaFormasPgto, "TROCA_FORMAS_PGTO_ID").ForeignKey("FK_PENDENCIA_TEF_TROCA_FP");
        }
    }
}
