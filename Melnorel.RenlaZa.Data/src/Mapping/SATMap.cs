/*
 * Maps SAT to the SAT table with NumeroSerie, CodigoAtivacaoCriptografado, PDV, AssociadoBeltaro
 * and CodigoVinculacaoACSAT columns, and ids come from GEN_SAT_ID. CFeSAT rows point to these rows
 * through SAT_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class SATMap : ClassMap<SAT>
    {
        public SATMap()
        {
            Table("SAT");
            Id(x => x.Id, "SAT_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_SAT_ID");
            Map(x => x.NumeroSerie, "NUMERO_SERIE").Length(9);
            Map(x => x.CodigoAtivacaoCriptografado, "CODIGO_ATIVACAO").Length(200);
            Map(x => x.PDV, "PDV");
            Map(x => x.AssociadoBeltaro, "ASSOCIADO_BELTARO");
            Map(x => x.CodigoVinculacaoACSAT, "CODIGO_VINCULACAO_AC_SAT").Length(344);
        }
    }
}
