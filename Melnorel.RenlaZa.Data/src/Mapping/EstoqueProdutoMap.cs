/*
 * Maps stock per Produto, with total and reserved quantities, a last-change timestamp and a hash
 * column, using the same flag-driven id choice as ECF and DocumentoECF.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class EstoqueProdutoMap : ClassMap<EstoqueProduto>
    {
        public EstoqueProdutoMap()
        {
            this.Table("ESTOQUE_PRODUTO");

            if (CacheDados.UFAdotaPAFECF)
            {
                Id(x => x.Id, "ESTOQUE_PRODUTO_ID").UnsavedValue(0).GeneratedBy.Assigned();
            }
            else
            {
                Id(x => x.Id, "ESTOQUE_PRODUTO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ESTOQUE_PRODUTO_ID");
            }
            
            this.Map(x => x.Quantidade, "QUANTIDADE");
            this.Map(x => x.QuantidadeReservada, "QUANTIDADE_RESERVADA");
            // Default only sets the column default in a schema generated from this mapping. On
            // insert, NHibernate still sends the property's own value.
            this.Map(x => x.DataHoraUltimaAlteracao, "DAT_HORA_ULT_ALTERACAO").Default("CURRENT_TIMESTAMP");
            this.Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");

            this.References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_ESTOQUE_PRODUTO_PRODUTO");
        }
    }
}
