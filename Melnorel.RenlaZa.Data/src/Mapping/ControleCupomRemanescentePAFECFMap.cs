/*
 * Maps ControleCupomRemanescentePAFECF to CONTR_CUPOM_REMAN_PAF. For each nozzle it stores a
 * totalizer reading and its timestamp, along with the last ids recorded for several kinds of sale
 * and nozzle events.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ControleCupomRemanescentePAFECFMap : ClassMap<ControleCupomRemanescentePAFECF>
    {
        public ControleCupomRemanescentePAFECFMap()
        {

            Table("CONTR_CUPOM_REMAN_PAF");

            Id(x => x.Id, "CONTR_CUPOM_REMAN_PAF_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_CONTR_CUPOM_REMAN_PAF_ID");

            // The nozzle is a many-to-one reference, so more than one row may point to the same
            // Bico.
            References(x => x.Bico, "BICO_ID").ForeignKey("FK_CONTR_CUPOM_REMAN_PAF_BICO");
            Map(x => x.Encerrante, "ENCERRANTE");
            Map(x => x.DataHoraEncerrante, "DAT_HORA_AUTOM_ENCERRANTE");
            // The Id* properties are plain numeric columns, not References, so NHibernate adds no
            // foreign key and loads no entity for them; callers resolve those ids themselves.
            Map(x => x.IdUltimaVendaCupomFiscal, "ULT_VENDA_CUPOM_FISCAL_ID");
            Map(x => x.IdUltimaVendaLancamentoManual, "ULT_VENDA_LANC_MANUAL_ID");
            Map(x => x.IdUltimaAfericao, "ULT_AFERICAO_ID");
            Map(x => x.IdUltimaManutencaoBico, "ULT_MANUT_BICO_ID");
            Map(x => x.IdUltimoAbastecimentoRecebidoAutomacao, "ULT_ABAST_PENDENTE_ID");
            Map(x => x.IdVendaSaldoRemanescente, "VENDA_SALDO_REMANESC_ID");

        }
    }
}
