/*
 * Maps payment terms to CONDICAO_PAGAMENTO: a short description, the post-dated days, the number
 * of installments, the day interval between installments, whether the first installment is paid at
 * once, and a type column.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class CondicaoPagamentoMap : ClassMap<CondicaoPagamento>
    {

        public CondicaoPagamentoMap()
        {
            Table("CONDICAO_PAGAMENTO");

            // When Id is 0 the condition is saved as a new row, and its key is drawn from the
            // GEN_CONDICAO_PAGAMENTO_ID sequence.
            Id(x => x.Id, "CONDICAO_PAGAMENTO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_CONDICAO_PAGAMENTO_ID");

            Map(x => x.Descricao, "DESCRICAO").Length(20);

            Map(x => x.DiasPreDatado, "DIAS_PRE_DATADO");
            
            Map(x => x.NumeroParcelas, "NUMERO_PARCELAS");

            Map(x => x.IntervaloDiasEntreParcelas, "DIAS_ENTRE_PARCELAS");

            Map(x => x.PrimeiraParcelaAVista, "PRIMEIRA_PARC_A_VISTA");

            Map(x => x.TipoCondicaoPagamentoNumerico, "TIPO_CONDICAO");
        
        }

    }
}
