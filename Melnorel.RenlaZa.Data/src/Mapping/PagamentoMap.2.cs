/*
 * Maps Pagamento to the PAGAMENTO table. It holds the amount, change and condition columns,
 * references to Venda, Receita, Quitacao, FormaPagamento and TrocaFormasPagamento, and four
 * one-to-one detail records that are saved and deleted together with it.
 */
using FluentNHibernate.Mapping;


namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PagamentoMap : ClassMap<Pagamento>
    {
        public PagamentoMap()
        {
            Table("PAGAMENTO");
            // The value of CacheDados.UFAdotaPAFECF when this constructor runs picks the key
            // strategy. When true, the application must set Id before saving; otherwise NHibernate
            // takes the next value from GEN_PAGAMENTO_ID on insert. In both cases an Id of 0 marks
            // a row not yet saved.
            if (CacheDados.UFAdotaPAFECF)
                Id(x => x.Id, "PAGAMENTO_ID")
                    .UnsavedValue("0")
                    .GeneratedBy
                    .Assigned();
            else
                Id(x => x.Id, "PAGAMENTO_ID")
                    .UnsavedValue("0")
                    .GeneratedBy
                    .Sequence("GEN_PAGAMENTO_ID");

            Map(x => x.Valor, "VALOR");
            Map(x => x.ValorTroco, "VALOR_TROCO");
            Map(x => x.IdCondicaoPagamento, "CONDICAO_PAGAMENTO_ID");
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");

            References(x => x.Venda, "VENDA_ID").ForeignKey("FK_PAGAMENTO_VENDA");
            References(x => x.Receita, "RECEITA_ID").ForeignKey("FK_PAGAMENTO_RECEITA");
            References(x => x.Quitacao, "QUITACAO_ID").ForeignKey("FK_PAGAMENTO_QUITACAO");
            References(x => x.FormaPagamento, "FORMA_PAGAMENTO_ID").ForeignKey("FK_PAGAMENTO_FORMA_PGTO");
            References(x => x.TrocaFormasPagamento, "TROCA_FORMAS_PGTO_ID").ForeignKey("FK_TROCA_FORMAS_PGTO");
            // Each detail keeps the foreign key in its own Pagamento many-to-one, which
            // PropertyRef names. Cascade.All carries save, update and delete from this Pagamento
            // to the detail.
            HasOne(x => x.DetalhePgtoCheques).PropertyRef(y => y.Pagamento).Cascade.All();
            HasOne(x => x.DetalhePgtoCartao).PropertyRef(y => y.Pagamento).Cascade.All();
            HasOne(x => x.DetalhePgtoNotaPrazo).PropertyRef(y => y.Pagamento).Cascade.All();
            HasOne(x => x.DetalhePgtoCartasFrete).PropertyRef(y => y.Pagamento).Cascade.All();
        }
    }
}
