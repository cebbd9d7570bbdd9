/*
 * Stores SAT entities in the SAT table as plain columns, with ids from GEN_SAT_ID and width limits
 * on the string columns.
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

            // The property value is written as it is; this mapping applies no conversion to it.
            Map(x => x.CodigoAtivacaoCriptografado, "CODIGO_ATIVACAO").Length(200);

            Map(x => x.PDV, "PDV");

            Map(x => x.AssociadoBeltaro, "ASSOCIADO_BELTARO");

            Map(x => x.CodigoVinculacaoACSAT, "CODIGO_VINCULACAO_AC_SAT").Length(344);

            Map(x => x.Origem, "ORIGEM").Length(1);
        }
    }
}
