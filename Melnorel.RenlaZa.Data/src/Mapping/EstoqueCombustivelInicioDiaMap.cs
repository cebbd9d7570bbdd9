/*
 * Maps EstoqueCombustivelInicioDia to ESTOQUE_COMB_INI_DIA, which holds a fuel's stock quantity at
 * the start of the day, the time of the first ECF document, a replication flag and a stored hash.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class EstoqueCombustivelInicioDiaMap : ClassMap<EstoqueCombustivelInicioDia>
    {
        public EstoqueCombustivelInicioDiaMap()
        {
            Table("ESTOQUE_COMB_INI_DIA");


            // CacheDados.UFAdotaPAFECF is read when this map is constructed. Its value at that
            // moment fixes, for every mapping built from it, whether ids are assigned by the
            // caller or drawn from GEN_ESTOQUE_COMB_INI_DIA_ID.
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
