/*
 * Maps EstoqueProdutoInicioDia to ESTOQUE_PROD_INI_DIA, choosing its key strategy from
 * CacheDados.UFAdotaPAFECF when the map is built.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class EstoqueProdutoInicioDiaMap : ClassMap<EstoqueProdutoInicioDia>
    {
        public EstoqueProdutoInicioDiaMap()
        {
            this.Table("ESTOQUE_PROD_INI_DIA");
            // The flag is read once, when the session factory is configured. When it is true, the
            // caller must set Id before saving; otherwise the GEN_ESTOQUE_PROD_INI_DIA_ID sequence
            // supplies it.
            if(CacheDados.UFAdotaPAFECF)
                this.Id(x => x.Id, "ESTOQUE_PROD_INI_DIA_ID").UnsavedValue(0).GeneratedBy.Assigned();                     
            else
                this.Id(x => x.Id, "ESTOQUE_PROD_INI_DIA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ESTOQUE_PROD_INI_DIA_ID");
            this.Map(x => x.DataHoraPrimeiroDocumentoECFEstabelecimento, "DH_PRIMEIRO_DOC_ECF");
            this.Map(x => x.Quantidade, "QUANTIDADE");
            this.Map(x => x.ReplicarParaPFWin, "REPLICAR_PFWIN");
            this.References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_ESTOQUE_PROD_INI_PROD");
            this.Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
        }
    }
}
