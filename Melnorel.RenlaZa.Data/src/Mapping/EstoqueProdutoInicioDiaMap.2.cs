/*
 * Maps EstoqueProdutoInicioDia to table ESTOQUE_PROD_INI_DIA: a start-of-day quantity per product,
 * with a replication flag and a PAF-ECF hash.
 */
using FluentNHibernate.Mapping;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class EstoqueProdutoInicioDiaMap : ClassMap<EstoqueProdutoInicioDia>
    {
        public EstoqueProdutoInicioDiaMap()
        {
            Table("ESTOQUE_PROD_INI_DIA");

            // The flag is read when this map is constructed. If it is true, Id must be assigned
            // before saving; otherwise the GEN_ESTOQUE_PROD_INI_DIA_ID sequence fills it. An Id of
            // 0 means unsaved either way.
            if (CacheDados.UFAdotaPAFECF)
                Id(x => x.Id, "ESTOQUE_PROD_INI_DIA_ID").UnsavedValue(0).GeneratedBy.Assigned();
            else
                Id(x => x.Id, "ESTOQUE_PROD_INI_DIA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ESTOQUE_PROD_INI_DIA_ID");

            Map(x => x.DataHoraPrimeiroDocumentoECFEstabelecimento, "DH_PRIMEIRO_DOC_ECF");
            Map(x => x.Quantidade, "QUANTIDADE");
            Map(x => x.ReplicarParaPFWin, "REPLICAR_PFWIN");
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_ESTOQUE_PROD_INI_PROD");
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
        }
    }
}
