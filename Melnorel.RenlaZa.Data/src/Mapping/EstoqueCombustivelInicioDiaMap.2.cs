/*
 * Maps EstoqueCombustivelInicioDia to table ESTOQUE_COMB_INI_DIA: a start-of-day quantity per
 * fuel, with a replication flag and a PAF-ECF hash.
 */
using FluentNHibernate.Mapping;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class EstoqueCombustivelInicioDiaMap : ClassMap<EstoqueCombustivelInicioDia>
    {
        public EstoqueCombustivelInicioDiaMap()
        {
            Table("ESTOQUE_COMB_INI_DIA");

            // The flag is read when this map is constructed. If it is true, the caller must assign
            // Id before saving; otherwise the GEN_ESTOQUE_COMB_INI_DIA_ID sequence supplies it. In
            // both cases an Id of 0 marks an unsaved row.
            if (CacheDados.UFAdotaPAFECF)
                Id(x => x.Id, "ESTOQUE_COMB_INI_DIA_ID").UnsavedValue(0).GeneratedBy.Assigned();
            else
                Id(x => x.Id, "ESTOQUE_COMB_INI_DIA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ESTOQUE_COMB_INI_DIA_ID");

            Map(x => x.DataHoraPrimeiroDocumentoECFEstabelecimento, "DH_PRIMEIRO_DOC_ECF");
            Map(x => x.Quantidade, "QUANTIDADE");
            Map(x => x.ReplicarParaPFWin, "REPLICAR_PFWIN");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ESTOQUE_COMB_INI_COMB");
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
        }
    }
}
