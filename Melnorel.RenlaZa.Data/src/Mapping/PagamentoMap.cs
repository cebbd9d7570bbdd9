/*
 * Maps a payment to PAGAMENTO and links it to its payment method and to whichever sale, receita,
 * settlement, exchange of payment methods or pre-account it belongs to. As in QuitacaoMap,
 * CacheDados.UFAdotaPAFECF fixes the id strategy when the map is constructed. Four optional detail
 * records hang off the payment one-to-one and are saved and deleted with it.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PagamentoMap : ClassMap<Pagamento>
    {
        public PagamentoMap()
        {
            Table("PAGAMENTO");

            if (CacheDados.UFAdotaPAFECF)
                Id(x => x.Id, "PAGAMENTO_ID")
                .UnsavedValue(0)
                .GeneratedBy.Assigned();
            else
                Id(x => x.Id, "PAGAMENTO_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_PAGAMENTO_ID");

            Map(x => x.Valor, "VALOR");
            Map(x => x.ValorTroco, "VALOR_TROCO");
            Map(x => x.IdCondicaoPagamento, "CONDICAO_PAGAMENTO_ID");
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");

            References(x => x.Venda, "VENDA_ID").ForeignKey("FK_PAGAMENTO_VENDA");
            References(x => x.Receita, "RECEITA_ID").ForeignKey("FK_PAGAMENTO_RECEITA");
            // This column is the owning side of QuitacaoMap's inverse Pagamentos set, so setting
            // Quitacao here is what ties the payment to its settlement.
            References(x => x.Quitacao, "QUITACAO_ID").ForeignKey("FK_PAGAMENTO_QUITACAO");
            References(x => x.FormaPagamento, "FORMA_PAGAMENTO_ID").ForeignKey("FK_PAGAMENTO_FORMA_PGTO");
            References(x => x.TrocaFormasPagamento, "TROCA_FORMAS_PGTO_ID").ForeignKey("FK_TROCA_FORMAS_PGTO");
            References(x => x.PreConta, "PRE_CONTA_ID").ForeignKey("FK_PAGAMENTO_PRE_CONTA");

            // PropertyRef joins on each detail entity's Pagamento reference rather than on a
            // shared primary key, and Cascade.All carries save, update and delete from the payment
            // to the detail.
            HasOne(x => x.DetalhePgtoCheques).PropertyRef(y => y.Pagamento).Cascade.All();
            HasOne(x => x.DetalhePgtoCartao).PropertyRef(y => y.Pagamento).Cascade.All();
            HasOne(x => x.DetalhePgtoNotaPrazo).PropertyRef(y => y.Pagamento).Cascade.All();
            HasOne(x => x.DetalhePgtoCartasFrete).PropertyRef(y => y.Pagamento).Cascade.All();
        }
    }
}
