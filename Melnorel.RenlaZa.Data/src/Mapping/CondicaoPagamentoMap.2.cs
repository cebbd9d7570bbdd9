/*
 * Maps CondicaoPagamento to CONDICAO_PAGAMENTO with keys from GEN_CONDICAO_PAGAMENTO_ID and six
 * plain value columns, with no references or collections.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class CondicaoPagamentoMap : ClassMap<CondicaoPagamento>
    {
        public CondicaoPagamentoMap()
        {
            Table("CONDICAO_PAGAMENTO");
            Id(x => x.Id                       ,"CONDICAO_PAGAMENTO_ID"  ).UnsavedValue(0).GeneratedBy.Sequence("GEN_CONDICAO_PAGAMENTO_ID");
            Map(x => x.Descricao               ,"DESCRICAO"              ).Length(20);
            Map(x => x.DiasPreDatado           ,"DIAS_PRE_DATADO"        );
            Map(x => x.NumeroParcelas          ,"NUMERO_PARCELAS"        );
            Map(x => x.IntervaloDiasEntreParcelas ,"DIAS_ENTRE_PARCELAS");
            Map(x => x.PrimeiraParcelaAVista   ,"PRIMEIRA_PARC_A_VISTA"  );
            // None of these columns is declared Not.Nullable, and only DESCRICAO has a length, 20.
            // TIPO_CONDICAO is filled from the property named TipoCondicaoPagamentoNumerico as it
            // stands.
            Map(x => x.TipoCondicaoPagamentoNumerico, "TIPO_CONDICAO"                           );
        }
    }
}
