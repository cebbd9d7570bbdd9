/*
 * Maps payment methods with caller-assigned ids, a required class and description, optional ECF
 * and fiscal descriptions, an ordering value and a hash column.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class FormaPagamentoMap : ClassMap<FormaPagamento>
    {
        public FormaPagamentoMap()
        {
            this.Table("FORMA_PAGAMENTO");
            Id(x => x.Id, "FORMA_PAGAMENTO_ID").UnsavedValue(0).GeneratedBy.Assigned();
            // CLASSE and DESCRICAO are declared NOT NULL, so saving a row without them is
            // rejected.
            this.Map(x => x.ClasseNumerica, "CLASSE").Not.Nullable();
            this.Map(x => x.Descricao, "DESCRICAO").Length(20).Not.Nullable();
            this.Map(x => x.DescricaoECF, "DESCRICAO_ECF").Length(20);
            this.Map(x => x.DescricaoFiscal, "DESCRICAO_FISCAL").Length(30);
            this.Map(x => x.Ordem, "ORDEM");
            this.Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
        }
    }
}
